/*
 * Builds an extra cruncher app by cloning the game's citizen database app, and tints its screen on
 * request. Load binds the settings, patches list spawning and hosts an Installer. The Installer
 * polls twice a second; once a game has started it installs the app a single time, then on each
 * tick calls LorradexApp.PlotPending, restores icon names and shrinks crowded desktops.
 * OwnCruncherFix empties the player's owned apartment list while a list spawns inside the app and
 * restores it afterwards. Theme moves coloured UI elements to one hue without making them darker
 * than the game's own colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDLorradexslist;

[BepInPlugin("alnotra.sod.lorradexslist", "Lorradexslist", VER)]
public sealed class Plugin : BasePlugin
{
    public const string VER = "1.0.0";
    internal static ManualLogSource L;
    internal static ConfigEntry<float> SellShare;
    internal static ConfigEntry<JobMode> Jobs;
    internal static ConfigEntry<bool> ShowNotPosted, ShowEnded, FitIcons;
    internal static ConfigEntry<float> PrintTilt, SaleTilt;
    internal static ConfigEntry<Theme.Colour> Colours;

    /// <summary>
    /// True in Convenient mode, or in Auto mode when a plugin with that id is loaded. It reads
    /// Jobs.Value, so it is only usable after Load has bound Jobs.
    /// </summary>
    internal static bool Convenient =>
        Jobs.Value == JobMode.Convenient ||
        (Jobs.Value == JobMode.Auto && BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.ContainsKey("alnotra.sod.nomoresidejobhassle"));

    public override void Load()
    {
        // Only the patches declared in OwnCruncherFix are applied here.
        new Harmony("alnotra.sod.lorradexslist").PatchAll(typeof(OwnCruncherFix));
        L = Log;
        SellShare = Config.Bind("Apartments", "SellShare", 0.8f, "Share of the price you get when you sell one of your apartments (0.8 = 80%).");
        FitIcons = Config.Bind("Desktop", "FitIcons", true, "Shrink the cruncher desktop icons when added apps need a third row, so every name stays on screen.");
        Colours = Config.Bind("Look", "Colours", Theme.Colour.Game,
            "Colour of the app screen, so it stands apart from the other apps: Game (unchanged), Red, Amber, Violet, Blue or White. Text never gets darker than the game's own.");
        PrintTilt = Config.Bind("Print", "TiltDegrees", -90f, "How far printed job notices are tipped over so they lie flat (try 90 if they lie face down).");
        SaleTilt = Config.Bind("Print", "SaleNoteTiltDegrees", 90f, "The same for printed apartment sale notes, which are built the other way round.");
        ShowEnded = Config.Bind("Jobs", "ShowEndedAndFailed", false, "Also list jobs that have ended or failed.");
        ShowNotPosted = Config.Bind("Jobs", "ShowNotPostedYet", false, "Also list jobs the game has not posted yet (spoilers).");
        Jobs = Config.Bind("Jobs", "Mode", JobMode.Auto,
            "Classic: jobs are listed with where to find the notice; you still call or meet the poster yourself. Convenient: accept jobs from the cruncher and see the target's clues first. Auto: Convenient when No More Sidejob Hassle is installed, otherwise Classic.");
        // An injected type has to be registered with IL2CPP before it can be added as a component,
        // which Install does to the cloned app.
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<LorradexApp>();
        AddComponent<Installer>();
        L.LogInfo($"Lorradexslist {VER} loaded");
    }
}

// While a list is spawned inside this app, hide the player's own apartments from it
// and put them back afterwards.
[HarmonyPatch(typeof(ComputerOSMultiSelect), "SpawnList")]
internal static class OwnCruncherFix
{
    /// <summary>
    /// __state stays null unless the list belongs to this app and the player owns apartments. In
    /// that case the owned list is copied out and then cleared, so SpawnList sees no owned
    /// apartments. Any error is swallowed so the game's own method still runs.
    /// </summary>
    static void Prefix(ComputerOSMultiSelect __instance, out System.Collections.Generic.List<NewAddress> __state)
    {
        __state = null;
        try
        {
            if (__instance.GetComponentInParent<LorradexApp>() == null) return;
            var owned = Player.Instance?.apartmentsOwned;
            if (owned == null || owned.Count == 0) return;
            __state = new System.Collections.Generic.List<NewAddress>();
            foreach (var a in owned) __state.Add(a);
            owned.Clear();
        }
        catch { }
    }
    /// <summary>
    /// A Harmony finalizer runs whether or not SpawnList threw. Returning __exception unchanged
    /// hands any error back to the caller.
    /// </summary>
    static System.Exception Finalizer(System.Exception __exception, System.Collections.Generic.List<NewAddress> __state)
    {
        if (__state != null)
        {
            try
            {
                var owned = Player.Instance!.apartmentsOwned;
                // The Contains check prevents duplicates if the prefix failed after copying but
                // before clearing.
                foreach (var a in __state)
                    if (!owned.Contains(a)) owned.Add(a);
            }
            catch { }
        }
        return __exception;
    }
}

public class Installer : MonoBehaviour
{
    /// <summary>
    /// Grid and icon count keys that have already been fitted.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<int> fitted = new();
    /// <summary>
    /// Cell size and spacing as the game first set them, keyed by the layout's instance id.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, (Vector2 cell, Vector2 space)> baseCell = new();
    /// <summary>
    /// Unscaled time of the next pass.
    /// </summary>
    float next;
    /// <summary>
    /// Set before Install runs. If Install throws, the error is logged and the install is not
    /// attempted again.
    /// </summary>
    bool done;

    public Installer(IntPtr ptr) : base(ptr) { }

    void Update()
    {
        // Unscaled time keeps the polling going while the game is paused.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.5f;
        try
        {
            var s = SessionData.Instance;
            if (s == null || !s.startedGame) return;
            if (!done) { done = true; Install(); }
            LorradexApp.PlotPending();
            NameIcons();
            FitDesktops();
        }
        catch (Exception e) { Plugin.L.LogWarning("[KL] install failed: " + e); }
    }

    /// <summary>
    /// Set by Install. Until then NameIcons does nothing.
    /// </summary>
    internal static CruncherAppPreset Preset;
    // Put the app's name back on any desktop icon of this preset that reads otherwise.
    static void NameIcons()
    {
        if (Preset == null) return;
        // Icons are matched by preset name, so an icon that points to a copy of the preset is
        // covered too.
        foreach (var ic in UnityEngine.Object.FindObjectsOfType<DesktopIconController>())
            if (ic.preset != null && ic.preset.name == "Lorradexslist" && ic.iconText != null && ic.iconText.text != "Lorradexslist")
                ic.iconText.text = "Lorradexslist";
    }

    // Scale the icon grid down when a desktop has more than eight icons, so a
    // desktop with eight or fewer is left exactly as it was. Each grid and icon
    // count is handled once.
    static void FitDesktops()
    {
        if (!Plugin.FitIcons.Value) return;
        foreach (var desk in UnityEngine.Object.FindObjectsOfType<DesktopApp>())
        {
            var list = desk.spawnedIcons;
            if (list == null || list.Count <= 8) continue;
            var first = list[0];
            if (first == null) continue;
            var grid = first.transform.parent;
            if (grid == null) continue;
            // Example: grid id 1000 with 10 icons gives 31010. Adding an icon gives a new key, so
            // the grid is fitted again.
            int key = grid.GetInstanceID() * 31 + list.Count;
            if (!fitted.Add(key)) continue;
            var layout = grid.GetComponent<GridLayoutGroup>();
            // Falls back to 4 columns when the grid has no fixed column count.
            int cols = layout != null && layout.constraint == GridLayoutGroup.Constraint.FixedColumnCount
                ? layout.constraintCount : 4;
            // Ceiling division. With 10 icons in 4 columns, (10+3)/4 = 3 rows, and the scale is
            // min(1, 2.15/3) ≈ 0.72. With 9 icons in 5 columns there are 2 rows, and the scale
            // stays at 1.
            int rows = (list.Count + cols - 1) / cols;
            float scale = Mathf.Min(1f, 2.15f / rows);
            Plugin.L.LogInfo($"[KL] desktop has {list.Count} icons, {rows} rows, grid={(layout != null ? layout.cellSize + "/" + layout.spacing : "none")}, scale {scale:0.00}");
            if (layout != null)
            {
                // Scale from the size the game gave the grid, every time, and never from
                // the size left by last time.
                if (!baseCell.TryGetValue(layout.GetInstanceID(), out var b))
                    baseCell[layout.GetInstanceID()] = b = (layout.cellSize, layout.spacing);
                layout.cellSize = b.cell * scale;
                layout.spacing = b.space * scale;
                // Icons are scaled along with the cells so their contents fit the smaller cells.
                foreach (var ic in list)
                    if (ic != null) ic.transform.localScale = Vector3.one * scale;
            }
            else
            {
                // Without a layout group, positions are scaled about the topmost y and the mean x,
                // so the top row stays where it was.
                float top = float.MinValue, left = 0;
                int n = 0;
                foreach (var ic in list)
                    if (ic != null) { var p = ic.transform.localPosition; top = Mathf.Max(top, p.y); left += p.x; n++; }
                // Max(1, n) avoids dividing by zero when every icon is null.
                left /= Mathf.Max(1, n);
                foreach (var ic in list)
                {
                    if (ic == null) continue;
                    var t = ic.transform;
                    var p = t.localPosition;
                    t.localPosition = new Vector3(left + (p.x - left) * scale, top + (p.y - top) * scale, p.z);
                    t.localScale = Vector3.one * scale;
                }
            }
        }
    }

    /// <summary>
    /// Slash-separated child names leading from the app root to its title and search text. They are
    /// empty when that text is missing.
    /// </summary>
    internal static string TitlePath = "", SearchPath = "";

    static void Install()
    {
        // First pass only lists what the game uses and where, so the log does not have
        // to be taken apart to find out what a card looks like.
        foreach (var pr in Resources.FindObjectsOfTypeAll<CruncherAppPreset>())
        {
            // Names of the components on each preset's first content object, or "none".
            string comps = pr.appContent != null && pr.appContent.Count > 0 && pr.appContent[0] != null
                ? string.Join("/", pr.appContent[0].GetComponents<Component>().Select(c => c.GetIl2CppType().Name)) : "none";
            Plugin.L.LogInfo($"[KL] app preset {pr.name}: {comps}");
        }

        CruncherAppPreset biggest = null;
        // Takes the first preset found whose first content object carries a DatabaseApp.
        foreach (var pr in Resources.FindObjectsOfTypeAll<CruncherAppPreset>())
        {
            if (pr.appContent == null || pr.appContent.Count == 0 || pr.appContent[0] == null) continue;
            if (pr.appContent[0].GetComponent<DatabaseApp>() == null) continue;
            biggest = pr;
            break;
        }
        if (biggest == null) { Plugin.L.LogWarning("[KL] no citizen database app to copy"); return; }

        var src = biggest.appContent[0];
        var srcDb = src.GetComponent<DatabaseApp>();
        // Instantiate copies the whole hierarchy, so these paths measured on the source also hold
        // in the copy.
        TitlePath = PathOf(src.transform, srcDb.titleText?.transform);
        SearchPath = PathOf(src.transform, srcDb.searchText?.transform);

        // The copy lives under an inactive holder that survives scene loads.
        var holder = new GameObject("LorradexslistHolder");
        // Because the holder is inactive, the clone stays inactive in the hierarchy even after
        // app.SetActive(true). Its components therefore do not wake until it is placed under an
        // active parent.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        var app = UnityEngine.Object.Instantiate(src, holder.transform);
        app.SetActive(true);
        app.name = "Lorradexslist";
        // Removed at once rather than at frame end, so the copy never carries both the DatabaseApp
        // and the LorradexApp.
        UnityEngine.Object.DestroyImmediate(app.GetComponent<DatabaseApp>());
        app.AddComponent<LorradexApp>();

        // Cloning the preset carries over all the database app's other settings.
        var mine = UnityEngine.Object.Instantiate(biggest);
        mine.name = "Lorradexslist";
        // A new list leaves the original preset's content untouched.
        mine.appContent = new Il2CppSystem.Collections.Generic.List<GameObject>();
        mine.appContent.Add(app);
        mine.alwaysInstalled = true;
        // If the icon fails, the copy keeps the icon cloned from the database preset.
        try { mine.desktopIcon = Icon.Make(); }
        catch (Exception e) { Plugin.L.LogWarning($"[KL] icon failed: {e.Message}"); }
        // Clear the conditions copied from the database app, so the app is offered everywhere.
        mine.companyOnly = false;
        mine.onlyIfOwner = false;
        mine.onlyIfResidential = false;
        mine.salesRecordsOnly = false;
        mine.onlyIfCorporateSabotageSkill = false;
        mine.installationConditions = new Il2CppSystem.Collections.Generic.List<CruncherAppPreset.AppAccess>();
        mine.onlyInAddresses = new Il2CppSystem.Collections.Generic.List<AddressPreset>();
        UnityEngine.Object.DontDestroyOnLoad(mine);
        Preset = mine;
        int added = 0;
        foreach (var ipr in Resources.FindObjectsOfTypeAll<InteractablePreset>())
        {
            // Only interactable presets with an app list and "Cruncher" in their name get the app.
            if (ipr.additionalApps == null || !ipr.name.Contains("Cruncher")) continue;
            // The name check stops the app from being added twice to the same list.
            bool dup = false; foreach (var x in ipr.additionalApps) if (x != null && x.name == "Lorradexslist") dup = true;
            if (dup) continue;
            // In front of the last two apps of the list.
            ipr.additionalApps.Insert(Math.Max(0, ipr.additionalApps.Count - 2), mine);
            added++;
            Plugin.L.LogInfo($"[KL] added to {ipr.name}");
        }
        Plugin.L.LogInfo($"[KL] installed from {biggest.name} into {added} cruncher types; title at '{TitlePath}', search at '{SearchPath}'");
    }

    static string PathOf(Transform root, Transform t)
    {
        var s = new System.Collections.Generic.List<string>();
        // Walks up the tree, putting each name in front. A null t gives an empty string. If root
        // is not an ancestor, the walk runs to the scene root.
        while (t != null && t != root) { s.Insert(0, t.name); t = t.parent; }
        return string.Join("/", s);
    }
}

/// <summary>
/// Holds the data for one listed entry. The string fields default to empty text, and PrintLabel
/// defaults to "Print".
/// </summary>
sealed class Listing
{
    public int Price;
    public Func<string> Act;
    public NewGameLocation Map, Photo;
    public string ActLabel = "";
    public Func<ComputerController, string> Print;
    public string PrintLabel = "Print";
    public bool PrintRedraws;
    public string Line = "", Building = "", Details = "";
}

/// <summary>
/// Tints coloured UI elements towards one hue per theme and keeps their brightness no lower than
/// the game's.
/// </summary>
public static class Theme
{
    public enum Colour { Game, Red, Amber, Violet, Blue, White }

    /// <summary>
    /// Colour last written to each graphic, keyed by its native pointer.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<IntPtr, Color> applied = new();
    /// <summary>
    /// Hex codes of the original colours already logged.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> logged = new();

    /// <summary>
    /// Apply and Map only call this for the four tinted themes. -1 is just the fallback.
    /// </summary>
    static float Hue(Colour c) => c switch
    {
        Colour.Red => 0.985f,   // near enough that the blend passes through red, not orange
        Colour.Amber => 0.090f,
        Colour.Violet => 0.800f,
        Colour.Blue => 0.600f,
        _ => -1f,
    };

    /// <summary>
    /// Rec. 709 luminance weights.
    /// </summary>
    static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

    internal static Color Map(Color orig, Colour theme)
    {
        // The original hue is dropped, while saturation and value carry over.
        Color.RGBToHSV(orig, out _, out float s, out float v);
        // Text and icons are grey, so leave them be.
        if (s < 0.12f || v < 0.04f) return orig;
        var grey = new Color(v, v, v, orig.a);
        if (theme == Colour.White) return grey;
        // Same saturation and value with the theme's hue.
        var h = Color.HSVToRGB(Hue(theme), s, v);
        h.a = orig.a;
        // If the tinted colour comes out darker than the game's own, walk it towards
        // the grey of the same value until it is not.
        float og = Lum(orig);
        if (Lum(h) >= og) return h;
        // Bisects the blend between the tint and grey in 12 steps, to within 1/4096. A grey of
        // value v has luminance v, which is never below the original's, so t = 1 always passes and
        // hi always satisfies the bound. Example: pure green under Blue tints to about (0, 0.4, 1)
        // with luminance 0.36 against 0.72, so it settles near t = 0.56, at about (0.56, 0.73, 1).
        float lo = 0, hi = 1;
        for (int i = 0; i < 12; i++)
        {
            float t = (lo + hi) / 2;
            if (Lum(Color.Lerp(h, grey, t)) >= og) hi = t; else lo = t;
        }
        return Color.Lerp(h, grey, hi);
    }

    // Re-reads the game's own colours each time and colours them anew, so an element
    // the game recolours comes back coloured, while one this already coloured is left
    // mapped rather than compounded. RawImages do not take the theme.
    internal static void Apply(Component root)
    {
        var theme = Plugin.Colours.Value;
        if (theme == Colour.Game) return;
        foreach (var g in root.GetComponentsInChildren<Graphic>(true))
        {
            // RawImages keep their colours.
            if (g == null || g.TryCast<RawImage>() != null) continue;
            var orig = g.color;
            // A graphic still holding the colour written last time is skipped. One the game has
            // recoloured is mapped again from its new colour.
            if (applied.TryGetValue(g.Pointer, out var prev) && prev == orig) continue;
            Color.RGBToHSV(orig, out float _oh, out float _os, out float _ov);
            // Near-white Images become white blended 13% towards the theme hue at full saturation,
            // keeping their alpha. Under White they go through Map and stay as they are.
            var c = theme != Colour.White && _os < 0.05f && _ov > 0.95f && g.TryCast<Image>() != null
                ? Color.Lerp(Color.white, Color.HSVToRGB(Hue(theme), 1f, 1f), 0.13f) * new Color(1, 1, 1, orig.a)
                : Map(orig, theme);
            g.color = c;
            applied[g.Pointer] = c;
            // Logs the first 40 distinct colours and what each became.
            var key = ColorUtility.ToHtmlStringRGBA(orig);
            // The count is checked first, so the set stops growing at 40.
            if (logged.Count < 40 && logged.Add(key))
                Plugin.L.LogInfo($"[KL] colour {g.GetIl2CppType().Name} {g.name}: #{key} -> #{ColorUtility.ToHtmlStringRGBA(c)}");
        }
    }
}
