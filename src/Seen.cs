using System;
using System.Collections.Generic;
using System.IO;

namespace SoDLorradexslist
{
    /// <summary>
    /// Which ad lines a device has already had in front of it, kept between sessions, so "new"
    /// can be marked. Keys: [viewKey|*] for a device whose list was seen at all, [viewKey|text] per line.
    /// </summary>
    internal static class Seen
    {
        private static HashSet<string> set;

        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "alnotra.sod.lorradexslist.seen.txt");

        private static HashSet<string> Set
        {
            get
            {
                if (set != null) return set;
                // Assigned before reading, so a failed read keeps what was loaded and the file is
                // never read again.
                set = new HashSet<string>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (string s in File.ReadAllLines(FilePath)) set.Add(s);
                }
                catch { }
                return set;
            }
        }

        private static string Key(View v, string line)
        {
            // Everything from "  [" on is dropped, so "Lamp  [3 days]" keys as "Lamp". A line
            // starting with "  [" stays whole.
            int i = line.IndexOf("  [");
            return v + "|" + (i > 0 ? line.Substring(0, i) : line);
        }

        internal static bool IsNew(View v, string line)
        {
            // A device whose list was never marked shows no line as new, so its first listing is
            // not all flagged.
            if (!Set.Contains(v + "|*")) return false;
            return !Set.Contains(Key(v, line));
        }

        internal static void MarkAll(View v, IEnumerable<string> lines)
        {
            try
            {
                Set.Add(v + "|*");
                foreach (string l in lines) Set.Add(Key(v, l));
                // the file stays small: only the last 5000 keys are written.
                IEnumerable<string> keep = Set.Count > 5000 ? System.Linq.Enumerable.Skip(Set, Set.Count - 5000) : (IEnumerable<string>)Set;
                File.WriteAllLines(FilePath, keep);
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[KL] could not save seen ads: {e.Message}");
            }
        }
    }
}
