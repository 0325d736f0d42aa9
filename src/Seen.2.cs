using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace SoDLorradexslist
{
    /// <summary>
    /// Remembers which ads the player has already seen in each view, so ads that came in since the view
    /// was last marked as read count as new.
    /// Stored in BepInEx/config/alnotra.sod.lorradexslist.seen.txt (one "<view>|<ad title>" line each).
    /// </summary>
    internal static class Seen
    {
        private static HashSet<string> set;
        private static string FilePath => Path.Combine(Paths.ConfigPath, "alnotra.sod.lorradexslist.seen.txt");

        private static HashSet<string> Set
        {
            get
            {
                // Loaded once on first use; later calls reuse the set in memory.
                if (set != null) return set;
                set = new HashSet<string>();
                // A missing or unreadable file leaves an empty set, so no ad counts as new.
                try { if (File.Exists(FilePath)) foreach (var l in File.ReadAllLines(FilePath)) set.Add(l); }
                catch { }
                return set;
            }
        }

        // compare by the part before "  [" (the title) only
        private static string Key(View v, string line)
        {
            int i = line.IndexOf("  [");
            // A leading "  [" (index 0) keeps the whole line as the title.
            return $"{v}|{(i > 0 ? line.Substring(0, i) : line)}";
        }

        /// <summary>
        /// Nothing counts as new until the view has been marked once, which adds the
        /// "&lt;view&gt;|*" marker.
        /// </summary>
        internal static bool IsNew(View v, string line) => Set.Contains($"{v}|*") && !Set.Contains(Key(v, line));

        internal static void MarkAll(View v, IEnumerable<string> lines)
        {
            try
            {
                Set.Add($"{v}|*");
                foreach (var l in lines) Set.Add(Key(v, l));
                // keep the file from growing forever
                var keep = Set.Count > 5000 ? Set.Skip(Set.Count - 5000) : (IEnumerable<string>)Set;
                File.WriteAllLines(FilePath, keep);
            }
            catch (System.Exception e) { Plugin.L.LogWarning($"[KL] could not save seen ads: {e.Message}"); }
        }
    }
}
