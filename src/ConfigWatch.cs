/*
 * Reloads the plugin's settings file during play once its write time has stayed the same across
 * two checks a second apart. Start takes the plugin's config and log, notes the file's current
 * write time and adds a helper object whose per-frame Update drives Tick. Tick reloads with
 * auto-save off and logs the settings that changed, which the SettingChanged handler gathers only
 * while the reading flag is set.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace SoDLorradexslist;

internal static class ConfigWatch
{
    private static ConfigFile file;
    private static ManualLogSource log;
    private static DateTime seen;
    private static DateTime pending;
    private static float next;
    private static bool reading;
    private static readonly List<string> changed = new();

    internal static void Start(BepInEx.Unity.IL2CPP.BasePlugin plugin)
    {
        // A second call does nothing, so only one handler and one helper object are ever added.
        if (file != null) return;
        try
        {
            file = plugin.Config;
            log = plugin.Log;
            seen = Stamp();
            file.SettingChanged += (_, e) =>
            {
                // Only changes raised by Tick's own reload are recorded, as Section/Key.
                if (reading) changed.Add(e.ChangedSetting.Definition.Section + "/" + e.ChangedSetting.Definition.Key);
            };
            plugin.AddComponent<ConfigWatchPump>();
        }
        catch (Exception e) { plugin.Log.LogWarning("[CONFIG] live settings off: " + e.Message); }
    }

    private static DateTime Stamp()
    {
        try
        {
            if (file == null) return default;
            // A missing file reads as a time centuries back.
            var stamp = File.GetLastWriteTimeUtc(file.ConfigFilePath);
            return stamp.Year >= 1700 ? stamp : default;
        }
        catch { return default; }
    }

    /// <summary>
    /// Called every frame; looks at the file once a second. Waits for the file to stop changing,
    /// then re-reads it. Every setting this app reads from the file checks its current value
    /// each time it is used, so the re-read is all that is needed; the log says which settings
    /// changed.
    /// </summary>
    internal static void Tick()
    {
        if (file == null) return;
        // The first check comes one second plus up to 255/256 of a second later, an offset taken
        // from the path's hash.
        if (next == 0) next = UnityEngine.Time.unscaledTime + 1f + (file.ConfigFilePath.GetHashCode() & 255) / 256f;
        if (UnityEngine.Time.unscaledTime < next) return;
        next = UnityEngine.Time.unscaledTime + 1f;

        var now = Stamp();
        if (now == default || now == seen) { pending = default; return; }
        // A new stamp is only noted here; the reload waits until the next pass sees the same
        // stamp, so a file still being written is not read.
        if (now != pending) { pending = now; return; }
        pending = default;

        var keep = file.SaveOnConfigSet;
        reading = true;
        changed.Clear();
        try
        {
            // Reload sets every entry again: without this each of them writes the file out.
            file.SaveOnConfigSet = false;
            file.Reload();
            // Set only after a successful reload; after a failure the stamp differs from seen
            // again, so the next two passes retry it.
            seen = now;
        }
        catch (Exception e)
        {
            // can be mid-edit; the next pass tries again
            log?.LogWarning("[CONFIG] could not read the settings: " + e.Message);
        }
        finally { reading = false; file.SaveOnConfigSet = keep; }

        if (changed.Count > 0) log?.LogInfo("[CONFIG] settings changed while playing: " + string.Join(", ", changed));
    }
}

/// <summary>A helper object that calls <see cref="ConfigWatch.Tick"/> every frame.</summary>
public sealed class ConfigWatchPump : UnityEngine.MonoBehaviour
{
    public ConfigWatchPump(System.IntPtr ptr) : base(ptr) { }
    /// <summary>
    /// Any error from Tick is dropped here, so the per-frame call never throws into Unity.
    /// </summary>
    private void Update() { try { ConfigWatch.Tick(); } catch { } }
}
