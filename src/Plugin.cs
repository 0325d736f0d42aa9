/*
 * Entry point of the plugin: binds its settings, installs its Harmony patches and adds the
 * Installer object. Load starts the live settings watcher, patches the list spawner and the
 * newspaper hook, binds every setting, registers LorradexApp with the IL2CPP runtime, then patches
 * desktop icon setup and the computer's print call. OwnCruncherFix hands the apartments it removes
 * from its Prefix to its Finalizer through Harmony's __state, and DesktopWatch gathers icons and
 * desktops into internal static lists.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime;
using System.Collections.Generic;

namespace SoDLorradexslist;

[BepInPlugin("alnotra.sod.lorradexslist", "Lorradexslist", VER)]
public sealed class Plugin : BasePlugin
{
    public const string VER = "1.3.7";
    internal static ManualLogSource L;
    internal static ConfigEntry<float> SellShare;
    internal static ConfigEntry<JobMode> Jobs;
    internal static ConfigEntry<bool> ShowNotPosted, ShowEnded;
    internal static ConfigEntry<float> PrintTilt, SaleTilt, RemoveAfter;
    internal static ConfigEntry<bool> FitIcons;
    internal static ConfigEntry<Theme.Colour> Colours;

    /// <summary>See <see cref="JobMode"/>: Auto uses Convenient when No More Sidejob Hassle is present.</summary>
    internal static bool Convenient => Jobs.Value == JobMode.Convenient ||
        (Jobs.Value == JobMode.Auto && IL2CPPChainloader.Instance.Plugins.ContainsKey("alnotra.sod.nomoresidejobhassle"));
    public override void Load()
    {
        // Start takes Config and Log from the plugin itself, so it does not depend on L, which is
        // set further down.
        ConfigWatch.Start(this);
        var harmony = new Harmony("alnotra.sod.lorradexslist");
        harmony.PatchAll(typeof(OwnCruncherFix));
        harmony.PatchAll(typeof(HeraldEditionHook));
        L = Log;
        // Each entry's Value is read where it is used, so a live reload changes behaviour without
        // binding again.
        SellShare = Config.Bind("Apartments", "SellShare", 0.8f,
            "Share of the price you get when you sell one of your apartments (0.8 = 80%).");
        FitIcons = Config.Bind("Desktop", "FitIcons", true,
            "Shrink the cruncher desktop icons when added apps need a third row, so every name stays on screen.");
        Colours = Config.Bind("Look", "Colours", Theme.Colour.Game,
            "Colour of the app screen, so it stands apart from the other apps: Game (unchanged), Red, Amber, Violet, Blue or White. Text never gets darker than the game's own.");
        PrintTilt = Config.Bind("Print", "TiltDegrees", -90f,
            "How far printed job notices are tipped over so they lie flat (try 90 if they lie face down).");
        SaleTilt = Config.Bind("Print", "SaleNoteTiltDegrees", 90f,
            "The same for printed apartment sale notes, which are built the other way round.");
        RemoveAfter = Config.Bind("Print", "RemoveAfterSeconds", 15f,
            "Printed job notices and sale notes are notice papers: you read them on the printer (that keeps them in your notes), they cannot be picked up. They are removed from the printer after this many seconds. 0 keeps them until the next print. A print from the cruncher's own apps (a citizen profile, sales records) always replaces them.");
        ShowEnded = Config.Bind("Jobs", "ShowEndedAndFailed", false, "Also list jobs that have ended or failed.");
        ShowNotPosted = Config.Bind("Jobs", "ShowNotPostedYet", false, "Also list jobs the game has not posted yet (spoilers).");
        Jobs = Config.Bind("Jobs", "Mode", JobMode.Auto, "Classic: jobs are listed with where to find the notice; you still call or meet the poster yourself. Convenient: accept jobs from the cruncher and see the target's clues first. Auto: Convenient when No More Sidejob Hassle is installed, otherwise Classic.");
        // Registered with the IL2CPP runtime before the patches and the Installer that follow.
        ClassInjector.RegisterTypeInIl2Cpp<LorradexApp>();
        harmony.PatchAll(typeof(DesktopWatch));
        harmony.PatchAll(typeof(GamePrintFree));
        AddComponent<Installer>();
        L.LogInfo($"Lorradexslist {VER} loaded");
    }
}

[HarmonyPatch(typeof(ComputerOSMultiSelect), nameof(ComputerOSMultiSelect.SpawnList))]
internal static class OwnCruncherFix
{
    /// <summary>
    /// While a list inside our app is spawned, the player's owned apartments are taken out of
    /// the player's list; <see cref="Finalizer"/> puts them back afterwards.
    /// </summary>
    private static void Prefix(ComputerOSMultiSelect __instance, out List<NewAddress> __state)
    {
        // __state must be set on every path; null tells the Finalizer there is nothing to restore.
        __state = null;
        try
        {
            // Lists spawned anywhere outside LorradexApp are left untouched.
            if (__instance.GetComponentInParent<LorradexApp>() == null) return;
            var owned = Player.Instance?.apartmentsOwned;
            if (owned == null || owned.Count == 0) return;
            // The apartments are copied into a new managed list before the game's list is cleared,
            // so they can be put back.
            __state = new List<NewAddress>();
            foreach (var a in owned) __state.Add(a);
            owned.Clear();
        }
        catch { }
    }

    /// <summary>
    /// Harmony runs a finalizer even when SpawnList throws, so the apartments come back either way.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception, List<NewAddress> __state)
    {
        if (__state != null) try
        {
            var owned = Player.Instance.apartmentsOwned;
            // An apartment already in the list, such as one added during the spawn, is not added
            // twice.
            foreach (var a in __state) if (!owned.Contains(a)) owned.Add(a);
        }
        catch { }
        // Returning the exception unchanged lets any failure of SpawnList still be thrown.
        return __exception;
    }
}

/// <summary>
/// Collects the desktop icons of our app (their preset is named "Lorradexslist") and every
/// distinct desktop that icons are set up on.
/// </summary>
[HarmonyPatch(typeof(DesktopIconController), nameof(DesktopIconController.Setup))]
internal static class DesktopWatch
{
    internal static readonly List<DesktopIconController> Icons = new();
    internal static readonly List<DesktopApp> Desktops = new();

    private static void Postfix(DesktopIconController __instance, DesktopApp newDesktop)
    {
        try
        {
            // Matched by the preset's name, so every icon set up with that preset is collected.
            if (__instance.preset != null && __instance.preset.name == "Lorradexslist") Icons.Add(__instance);
            if (newDesktop == null) return;
            // Desktops are compared by their native Pointer, so two managed wrappers of the same
            // game object count as one.
            foreach (var d in Desktops) if (d != null && d.Pointer == newDesktop.Pointer) return;
            Desktops.Add(newDesktop);
        }
        catch { }
    }
}

/// <summary>
/// Before the cruncher's own apps print, a notice paper of ours is taken off the printer, so the
/// game's document replaces it.
/// </summary>
[HarmonyPatch(typeof(ComputerController), nameof(ComputerController.PrintDocument))]
internal static class GamePrintFree
{
    /// <summary>
    /// Runs before PrintDocument; errors are swallowed so the game's own print always goes ahead.
    /// </summary>
    private static void Prefix(ComputerController __instance)
    {
        try { Printer.Remove(__instance, "the game prints"); }
        catch { }
    }
}
