/*
 * Keeps the city's newspaper editions, newest first, and turns each into list rows with page text.
 * Capture reads the edition the game holds, splits its three articles and four ads into rows
 * through Add, Pages and Short, and keeps it under a key of seed and time, at most thirty in all.
 * Load reads the per-city file again whenever the city name or seed changes. Save rewrites the
 * whole file after each change, with Pack and Unpack keeping each piece on one tab-separated line.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SoDLorradexslist;

/// <summary>
/// Keeps every edition of this city's Herald and returns the chosen one, newest first.
///
/// Editions are copied out by <see cref="Capture"/>, which runs from
/// <see cref="HeraldEditionHook"/>, <c>Postfix</c> on <c>UpdateText</c>, and each time the
/// editions are listed. Editions are kept across sessions in a file of their own
/// ("alnotra.sod.lorradexslist.herald.<i>City</i>.txt").
/// </summary>
internal static class Herald
{
    // How much of an article one page holds.
    private const int PageChars = 420;
    /// <summary>
    /// When a new edition makes more than this many, the oldest ones at the end of the list are
    /// dropped.
    /// </summary>
    private const int MaxEditions = 30;
    private const float ArticleSize = .6f;
    internal const float ArticleMinSize = .5f;
    private const int RowChars = 38;
    private const string AdMark = "AD: ";
    private static readonly List<Edition> editions = new();
    internal static string Name => "The " + CityData.Instance?.cityName + " Herald";
    /// <summary>
    /// Load compares this with loadedCity, so the file is read again only when the city name or
    /// seed changes.
    /// </summary>
    private static string CityKey => CityData.Instance?.cityName + "|" + CityData.Instance?.seed;
    private static string loadedCity = "";
    private static string chosen = "";

    private static string FilePath
    {
        get
        {
            // Every character other than letters, digits, underscore, dot and hyphen becomes an
            // underscore: a city New Town with seed a:b gives New_Town.a_b.
            var city = Regex.Replace(CityData.Instance?.cityName + "." + CityData.Instance?.seed, @"[^A-Za-z0-9_.-]", "_");
            return Path.Combine(Paths.ConfigPath, "alnotra.sod.lorradexslist.herald." + city + ".txt");
        }
    }

    private sealed class Edition
    {
        /// <summary>
        /// Compared with the game's current time, both to forget later editions and to spot one of
        /// nearly the same time.
        /// </summary>
        public float Time;
        /// <summary>
        /// Key is seed and time joined by a bar; Date is the text shown as the edition's row.
        /// </summary>
        public string Key = "", Date = "";
        public List<Listing> Lines = new();
    }

    /// <summary>One row per kept edition: its key, which is what <see cref="Choose"/> takes.</summary>
    internal static List<Listing> EditionLines()
    {
        Capture();
        return editions.Select(e => new Listing { Line = e.Date, Details = "", EditionKey = e.Key }).ToList();
    }

    /// <summary>Chooses the edition whose lines <see cref="Items"/> returns.</summary>
    internal static void Choose(string key) { chosen = key; }

    /// <summary>
    /// The lines of the chosen edition: a line for each page of an article and one for each
    /// advertisement. The first line of an item is what its row shows; the rest is its page.
    /// </summary>
    internal static List<Listing> Items()
    {
        Capture();
        // A chosen key that matches nothing, such as the empty one after a city change, falls back
        // to the newest edition; with none kept the list is empty.
        return (editions.FirstOrDefault(e => e.Key == chosen) ?? editions.FirstOrDefault())?.Lines ?? new();
    }

    /// <summary>The day the chosen edition came out on, as the game prints it.</summary>
    internal static string ChosenDate => (editions.FirstOrDefault(e => e.Key == chosen) ?? editions.FirstOrDefault())?.Date ?? "";

    /// <summary>
    /// Splits the edition the game has just finished, when it is not one already kept, and
    /// forgets every one dated after it.
    ///
    /// Run each time the editions are listed (see <see cref="Items"/> and
    /// <see cref="EditionLines"/>), not only from the hook on UpdateText.
    /// </summary>
    internal static void Capture()
    {
        try
        {
            var paper = NewspaperController.Instance;
            var state = paper?.currentState;
            if (state == null || CityData.Instance == null) return;
            Load();
            var key = $"{state.seed}|{state.time}";
            var before = editions.Count;
            // Editions later than the one the game holds are forgotten, for instance after going
            // back to an earlier save.
            editions.RemoveAll(e => e.Time > state.time);
            // An edition already kept is not split again; the file is rewritten only if the line
            // above removed something.
            if (editions.Any(e => e.Key == key)) { if (editions.Count != before) Save(); return; }

            var lines = new List<Listing>();
            var ok = true;
            // Articles first, each with its lead and body, then advertisements.
            foreach (var (id, ctx) in new[] { (state.mainArticle, state.mainContext), (state.article2, state.art2Context), (state.article3, state.art3Context) })
                ok &= Add(lines, paper, id, ctx, state.seed, false);
            foreach (var (id, ctx) in new[] { (state.ad1, state.ad1Context), (state.ad2, state.ad2Context), (state.ad3, state.ad3Context), (state.ad4, state.ad4Context) })
                ok &= Add(lines, paper, id, ctx, state.seed, true);
            // When any piece failed to read, nothing is kept, so a later Capture tries the whole
            // edition again.
            if (!ok) return;

            var date = SessionData.Instance.LongDateString(state.time, true, false, true, false, true) + " "
                + SessionData.Instance.TimeString(state.time, false);
            // An edition within 0.02 of this time but under another key, for example another seed,
            // is replaced rather than kept beside it.
            editions.RemoveAll(e => Math.Abs(e.Time - state.time) < 0.02f);
            // Inserting at the front keeps the list newest first, so the trimming below drops the
            // oldest.
            editions.Insert(0, new Edition { Key = key, Time = state.time, Date = date.Trim(), Lines = lines });
            while (editions.Count > MaxEditions) editions.RemoveAt(editions.Count - 1);
            Save();
            Plugin.L.LogInfo($"[KL-NEWS] {Name}: edition of {date}, {lines.Count} lines, longest page {(lines.Count > 0 ? lines.Max(l => l.Details.Length) : 0)} characters, {editions.Count} kept");
        }
        catch (Exception e) { Plugin.L.LogWarning("[KL-NEWS] reading the paper failed: " + e.Message); }
    }

    /// <summary>
    /// A report or an advertisement from the edition not yet kept.
    ///
    /// An advertisement is one line. An article's text is its lead, a line feed, then the
    /// body: the lead is the row, and the body is cut into pages that each repeat the lead.
    /// Returns false when the text could not be read.
    /// </summary>
    private static bool Add(List<Listing> all, NewspaperController paper, string id, int context, string seed, bool ad)
    {
        // A missing piece or empty text counts as read, so it does not stop the edition being
        // kept.
        if (string.IsNullOrEmpty(id)) return true;
        try
        {
            var contextObject = paper.GetContextObject(context, seed);
            var text = (Strings.GetTextForComponent(id, contextObject, null, null, "\n") ?? "").Trim();
            if (text.Length == 0) return true;
            // An ad row is the mark plus at most 34 characters of the text; the whole text stays
            // as its page.
            if (ad) { all.Add(new Listing { Line = AdMark + Short(text, RowChars - AdMark.Length), Details = text }); return true; }
            var cut = text.IndexOf('\n');
            // The text is trimmed, so cut is -1 when there is no line feed: then the whole text is
            // the lead and the body is empty, which Pages still turns into one empty page, so
            // every article gives at least one row.
            var head = (cut > 0 ? text.Substring(0, cut) : text).Trim();
            var pages = Pages(cut > 0 ? text.Substring(cut + 1).Trim() : "");
            for (var i = 0; i < pages.Count; i++)
            {
                // For three pages the second suffix is "  (2/3)", seven characters, so the lead is
                // shortened to 31 and the row stays within 38.
                var suffix = pages.Count > 1 ? $"  ({i + 1}/{pages.Count})" : "";
                all.Add(new Listing
                {
                    Line = Short(head, RowChars - suffix.Length) + suffix,
                    Details = head.ToUpperInvariant() + suffix + "\n" + pages[i],
                    TextSize = ArticleSize,
                });
            }
            return true;
        }
        catch (Exception e) { Plugin.L.LogWarning($"[KL-NEWS] {id}: {e.Message}"); return false; }
    }
    /// <summary>
    /// Words into pages of at most <see cref="PageChars"/> characters. A word longer than a
    /// page on its own is kept rather than cut.
    ///
    /// Cuts between words, never inside one: a name or a number that straddled two pages
    /// would be wrong in both.
    /// </summary>
    private static List<string> Pages(string body)
    {
        var pages = new List<string>();
        var page = "";
        foreach (var word in body.Split(' '))
        {
            // Spaces are the only split, so line feeds stay inside words and count toward the
            // length. A page of 415 characters and a 10-character word give 426, over 420, so the
            // page is closed first; on an empty page an overlong word is taken whole.
            if (page.Length > 0 && page.Length + word.Length + 1 > PageChars) { pages.Add(page); page = ""; }
            page += (page.Length > 0 ? " " : "") + word;
        }
        // An empty body still gives one empty page.
        if (page.Length > 0 || pages.Count == 0) pages.Add(page);
        return pages;
    }

    /// <summary>
    /// One line, no tags, short enough for the list.
    /// </summary>
    private static string Short(string text, int room)
    {
        // Dashes become plain hyphens.
        var one = Regex.Replace(text, @"<[^>]*>", "").Replace('–', '-').Replace('—', '-').Split('\n')[0].Trim();
        // Longer text keeps room minus three characters plus three dots: with room 34, a
        // 50-character line becomes at most 31 characters and "...".
        return one.Length > room ? one.Substring(0, room - 3).TrimEnd() + "..." : one;
    }
    /// <summary>One line of the file: backslashes, tabs and line feeds inside its text become \\, \t and \n; carriage returns are dropped.</summary>
    private static string Pack(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n"); }
    /// <summary>
    /// Reverses Pack: a backslash before t or n gives a tab or line feed, before anything else
    /// gives that character, so a doubled backslash gives one; a backslash at the very end is kept.
    /// </summary>
    private static string Unpack(string s)
    {
        var o = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
            if (s[i] != '\\' || i + 1 == s.Length) o.Append(s[i]); else { var c = s[++i]; o.Append(c == 't' ? '\t' : (c == 'n' ? '\n' : c)); }
        return o.ToString();
    }

    private static void Save()
    {
        try
        {
            // One line per piece: "E" with key, time and date, then its "L" lines just after it.
            var lines = new List<string>();
            foreach (var e in editions)
            {
                // The time is written in round-trip format with the invariant culture, so it reads
                // back as the same float under any locale.
                lines.Add(string.Join("\t", "E", Pack(e.Key), e.Time.ToString("R", CultureInfo.InvariantCulture), Pack(e.Date)));
                // Only whether TextSize is set is stored; Load gives articles ArticleSize back and
                // ads zero.
                foreach (var l in e.Lines) lines.Add(string.Join("\t", "L", l.TextSize > 0 ? "1" : "0", Pack(l.Line), Pack(l.Details)));
            }
            File.WriteAllLines(FilePath, lines);
        }
        catch (Exception e) { Plugin.L.LogWarning("[KL-NEWS] could not save the editions: " + e.Message); }
    }

    private static void Load()
    {
        var key = CityKey;
        if (key == loadedCity) return;
        // The key is noted before reading, so a file that fails to read is not tried again until
        // the city changes.
        loadedCity = key;
        chosen = "";
        editions.Clear();
        try
        {
            if (!File.Exists(FilePath)) return;
            // An edition's lines follow its own "E" line: the closest "E" before a line is the
            // one it belongs to.
            Edition at = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var c = raw.Split('\t');
                // Lines without exactly four fields, with another tag or an unreadable time, and L
                // lines before any E line are skipped.
                if (c.Length == 4 && c[0] == "E" && float.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var t)) { editions.Add(at = new Edition { Key = Unpack(c[1]), Time = t, Date = Unpack(c[3]) }); }
                else if (c.Length == 4 && c[0] == "L" && at != null) at.Lines.Add(new Listing { TextSize = c[1] == "1" ? ArticleSize : 0, Line = Unpack(c[2]), Details = Unpack(c[3]) });
            }
            Plugin.L.LogInfo($"[KL-NEWS] {editions.Count} earlier editions of the {Name} read back");
        }
        catch (Exception e) { Plugin.L.LogWarning("[KL-NEWS] could not read the editions: " + e.Message); }
    }
}

/// <summary>
/// Copies the edition out when the game prints it. This runs after the game's <c>UpdateText</c>:
/// see <see cref="Herald.Capture"/>.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(NewspaperController), nameof(NewspaperController.UpdateText))]
internal static class HeraldEditionHook
{
    /// <summary>
    /// Harmony runs this after every UpdateText; Capture leaves an edition already kept as it is.
    /// </summary>
    private static void Postfix()
    {
        try { Herald.Capture(); }
        catch (Exception e) { Plugin.L.LogWarning("[KL-NEWS] " + e.Message); }
    }
}
