/*
 * Every half second of unscaled time, once a game session has started, this installs a new app a
 * single time and then keeps it tidy. The app is a copy of the first preset whose content carries
 * a DatabaseApp, with that component swapped for LorradexApp. The copy is added to cruncher
 * interactable presets that lack it. Each later pass hands off to LorradexApp and Printer
 * housekeeping, relabels this app's desktop icons and shrinks crowded desktops. Static maps keep
 * the first cell sizes and icon positions seen, so repeated fits scale from the originals.
 */
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SoDLorradexslist;

public class Installer : MonoBehaviour
{
    /// <summary>
    /// Holds parent instance ID times 31 plus icon count; a pair already fitted is skipped, so a
    /// desktop is refitted when its icon count changes.
    /// </summary>
    static readonly HashSet<int> fitted = new();
    /// <summary>
    /// Original cell size and spacing per GridLayoutGroup, captured on first fit so later fits
    /// scale from them and not from already shrunk values.
    /// </summary>
    static readonly Dictionary<int, (Vector2 size, Vector2 spacing)> baseCell = new();
    static readonly Dictionary<int, Vector3> basePos = new();
    /// <summary>
    /// Update does nothing before this unscaled time, so the work runs at most twice a second
    /// whatever the time scale.
    /// </summary>
    float next;
    bool done;
    internal static CruncherAppPreset Preset;
    internal static string TitlePath = "";
    internal static string SearchPath = "";

    public Installer(IntPtr ptr) : base(ptr) { }

    void Update()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.5f;
        try
        {
            var sd = SessionData.Instance;
            if (sd == null || !sd.startedGame) return;
            if (!done)
            {
                // Set before Install runs, so an exception inside Install is logged by the catch
                // below and never retried on later passes.
                done = true;
                Install();
            }
            // Runs on every pass once started; a throw in any call skips the rest for that pass
            // and is logged as an install failure.
            LorradexApp.PlotPending();
            Printer.ReleaseTaken();
            Printer.Expire();
            Printer.KeepFlat();
            NameIcons();
            FitDesktops();
        }
        catch (Exception e) { Plugin.L.LogWarning($"[KL] install failed: {e}"); }
    }

    static void NameIcons()
    {
        if (Preset == null) return;
        // Destroyed Unity objects compare equal to null, so they are purged before the loop reads
        // them.
        DesktopWatch.Icons.RemoveAll(i => i == null);
        foreach (var icon in DesktopWatch.Icons)
            if (icon.preset != null && icon.preset.name == "Lorradexslist" &&
                icon.iconText != null && icon.iconText.text != "Lorradexslist")
                icon.iconText.text = "Lorradexslist";
    }

    // Desktops with more than eight icons are shrunk so that every row fits; each icon
    // layout is fitted once per icon count.
    static void FitDesktops()
    {
        if (!Plugin.FitIcons.Value) return;
        for (int i = DesktopWatch.Desktops.Count - 1; i >= 0; i--)
        {
            var d = DesktopWatch.Desktops[i];
            if (d == null) { DesktopWatch.Desktops.RemoveAt(i); continue; }
            var icons = d.spawnedIcons;
            if (icons == null || icons.Count <= 8) continue;
            // The first icon's parent is taken as the container for all the icons.
            if (icons[0] == null) continue;
            var parent = icons[0].transform.parent;
            if (parent == null) continue;
            if (!fitted.Add(parent.GetInstanceID() * 31 + icons.Count)) continue;

            var grid = parent.GetComponent<GridLayoutGroup>();
            int cols = grid != null && grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount
                ? grid.constraintCount : 4;
            // With 10 icons in 4 columns, rows = (10 + 3) / 4 = 3 and fit = min(1, 2.15 / 3) ≈
            // 0.72; two rows or fewer keep fit at 1.
            int rows = (icons.Count + cols - 1) / cols;
            float fit = Mathf.Min(1f, 2.15f / rows);
            Plugin.L.LogInfo($"[KL] desktop has {icons.Count} icons, {rows} rows, " +
                $"grid={(grid == null ? "none" : $"{grid.cellSize}/{grid.spacing}")}, scale {fit:0.00}");

            if (grid != null)
            {
                if (!baseCell.ContainsKey(grid.GetInstanceID()))
                    baseCell[grid.GetInstanceID()] = (grid.cellSize, grid.spacing);
                // Scaling from the stored base stops a second fit, at a new icon count,
                // multiplying on top of the first.
                var (size, spacing) = baseCell[grid.GetInstanceID()];
                grid.cellSize = size * fit;
                grid.spacing = spacing * fit;
                foreach (var icon in icons)
                    if (icon != null) icon.transform.localScale = Vector3.one * fit;
            }
            else
            {
                // Manual positioning; keep the icons' column centres and rescale the gaps. As with
                // the grid, each icon's first position seen is kept, so refits scale from it
                // instead of compounding.
                foreach (var icon in icons)
                    if (icon != null) basePos.TryAdd(icon.GetInstanceID(), icon.transform.localPosition);
                // Max(1, n) keeps the division safe when every icon is null.
                float top = float.MinValue, mean = 0; int n = 0;
                foreach (var icon in icons)
                    if (icon != null) { var p = basePos[icon.GetInstanceID()]; top = Mathf.Max(top, p.y); mean += p.x; n++; }
                mean /= Mathf.Max(1, n);
                foreach (var icon in icons)
                {
                    if (icon == null) continue;
                    var t = icon.transform;
                    var p = basePos[icon.GetInstanceID()];
                    // Each icon is drawn toward the top row and the mean x by fit, z kept; with
                    // top 0, mean 0 and fit 0.5, an icon at (100, -200) moves to (50, -100).
                    t.localPosition = new Vector3(mean + (p.x - mean) * fit, top + (p.y - top) * fit, p.z);
                    t.localScale = Vector3.one * fit;
                }
            }
        }
    }

    static void Install()
    {
        var presets = Resources.FindObjectsOfTypeAll<CruncherAppPreset>();
        // Logs which presets have app content.
        foreach (var p in presets)
        {
            string inside = p.appContent != null && p.appContent.Count > 0 && p.appContent[0] != null
                ? string.Join("/", p.appContent[0].GetComponents<Component>().Select(c => c.GetIl2CppType().Name)) : "none";
            Plugin.L.LogInfo($"[KL] app preset {p.name}: {inside}");
        }

        // Presets are tried in the order FindObjectsOfTypeAll returns them; if none matches,
        // nothing is installed, and done stays set.
        CruncherAppPreset src = null;
        foreach (var p in presets)
            if (p.appContent != null && p.appContent.Count > 0 && p.appContent[0] != null &&
                p.appContent[0].GetComponent<DatabaseApp>() != null)
            { src = p; break; }
        if (src == null)
        {
            Plugin.L.LogWarning("[KL] no citizen database app to copy");
            return;
        }

        var srcGo = src.appContent[0];
        var srcDb = srcGo.GetComponent<DatabaseApp>();
        // Paths are read from the source before cloning; a missing text gives a null transform,
        // which PathOf turns into no names.
        TitlePath = PathOf(srcGo.transform, srcDb.titleText?.transform);
        SearchPath = PathOf(srcGo.transform, srcDb.searchText?.transform);
        var holder = new GameObject("LorradexslistHolder");
        // Kept inactive so the clone below stays hidden while set active itself; DontDestroyOnLoad
        // keeps it across scene loads.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        var content = UnityEngine.Object.Instantiate(srcGo, holder.transform);
        content.SetActive(true);
        content.name = "Lorradexslist";
        // DestroyImmediate removes the DatabaseApp now rather than at frame end, before
        // LorradexApp is added.
        UnityEngine.Object.DestroyImmediate(content.GetComponent<DatabaseApp>());
        content.AddComponent<LorradexApp>();

        // The source preset is cloned so it keeps its own settings, and the copy's gating flags
        // and condition lists are then cleared.
        var preset = UnityEngine.Object.Instantiate(src);
        preset.name = "Lorradexslist";
        preset.appContent = new Il2CppSystem.Collections.Generic.List<GameObject>();
        preset.appContent.Add(content);
        preset.alwaysInstalled = true;
        // If the icon fails, the copy keeps the icon cloned from the source.
        try { preset.desktopIcon = Icon.Make(); }
        catch (Exception e) { Plugin.L.LogWarning($"[KL] icon failed: {e.Message}"); }
        preset.companyOnly = false;
        preset.onlyIfOwner = false;
        preset.onlyIfResidential = false;
        preset.salesRecordsOnly = false;
        preset.onlyIfCorporateSabotageSkill = false;
        preset.installationConditions = new Il2CppSystem.Collections.Generic.List<CruncherAppPreset.AppAccess>();
        preset.onlyInAddresses = new Il2CppSystem.Collections.Generic.List<AddressPreset>();
        UnityEngine.Object.DontDestroyOnLoad(preset);
        // NameIcons does nothing until this is set.
        Preset = preset;

        int count = 0;
        foreach (var ip in Resources.FindObjectsOfTypeAll<InteractablePreset>())
        {
            if (ip.additionalApps == null) continue;
            if (!ip.name.Contains("Cruncher")) continue;
            bool isMine = false;
            foreach (var a in ip.additionalApps)
            {
                if (a == null) continue;
                if (a.name == "Lorradexslist") isMine = true;
            }
            // Presets already listing an app named Lorradexslist are skipped, so none gets it
            // twice.
            if (isMine) continue;
            // Inserted two places before the end, or at 0 for shorter lists; a list of 5 gets it
            // at index 3.
            ip.additionalApps.Insert(Math.Max(0, ip.additionalApps.Count - 2), preset);
            count++;
            Plugin.L.LogInfo($"[KL] added to {ip.name}");
        }
        Plugin.L.LogInfo($"[KL] installed from {src.name} into {count} cruncher types; " +
            $"title at '{TitlePath}', search at '{SearchPath}'");
    }

    /// <summary>
    /// Joins the names from just below root down to t; if t is not under root, the walk runs to the
    /// scene top.
    /// </summary>
    static string PathOf(Transform root, Transform t)
    {
        var names = new List<string>();
        while (t != null && t != root) { names.Insert(0, t.name); t = t.parent; }
        return string.Join("/", names);
    }
}
