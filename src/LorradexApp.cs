/*
 * Runs a listings app on an in-game computer screen: a menu of categories, each opening a paged,
 * sortable and searchable list, where picking a line shows its details, an optional photo and
 * buttons for an action, a map route and printing. Update polls the list's selected text every
 * frame and reacts only when it changes. Show rebuilds the options together with the byLine map
 * from shown text to listing. After actions, prints and job changes, Show redraws and KeepPlace
 * puts back the page and the selected line. Map routes are only stored in pendingRoute, and
 * PlotPending plots them once the player has left the computer.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SoDLorradexslist
{
    public class LorradexApp : CruncherAppContent
    {
        /// <summary>
        /// Both the first option of every non-menu list and the text Update compares against; Show
        /// renames any listing line equal to it, so a listing can never act as the back button.
        /// </summary>
        private const string Back = "< BACK";

        /// <summary>
        /// Which of these apply depends on the view (see Allowed), and the first allowed one is
        /// that view's default.
        /// </summary>
        enum Sort { Newest, PriceLow, PriceHigh, Name, Number, Building, Disk, Time }
        /// <summary>
        /// Static, so the sort survives between app instances; it is always the sort of the view on
        /// screen, and Show resets it when it is not allowed there.
        /// </summary>
        static Sort sort = Sort.Newest;
        /// <summary>
        /// Sort picked per view with the SORT line, read back when that view is opened from the
        /// menu.
        /// </summary>
        static readonly Dictionary<View, Sort> chosen = new Dictionary<View, Sort>();

        /// <summary>
        /// Guards DoSetup, which Setup, OnSetup and Start can all call, so setup runs once per
        /// instance.
        /// </summary>
        bool set;
        ComputerOSMultiSelect list;
        TextMeshProUGUI details, title, header, actText;
        GameObject actButton, searchButton, keyboard;
        TextMeshProUGUI searchText;
        GameObject mapButton, printButton;
        TextMeshProUGUI printText, mapText;
        RawImage photo;
        string query = "";
        bool searching;
        View view;
        Listing current;
        /// <summary>
        /// Keys are the exact option texts, including any "NEW  " prefix or " (2)" suffix, so a
        /// selection maps straight back to its listing; cleared on every Show.
        /// </summary>
        readonly Dictionary<string, Listing> byLine = new Dictionary<string, Listing>();
        /// <summary>
        /// Menu option text, counts included, to the view it opens; rebuilt by each Show of the
        /// menu.
        /// </summary>
        readonly Dictionary<string, View> menu = new Dictionary<string, View>();
        /// <summary>
        /// Position, rotation and deadline that HoldPlayer restores for 1.5 seconds after a map
        /// click.
        /// </summary>
        Vector3 holdPos;
        Quaternion holdRot;
        float holdUntil;
        /// <summary>
        /// Set by ShowOnMap and cleared by PlotPending before it plots, so each route is tried
        /// once.
        /// </summary>
        internal static NewGameLocation pendingRoute;

        /// <summary>
        /// The options last handed to the list, used to find the selected line's index and to
        /// redraw.
        /// </summary>
        Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption> lastOpts;
        /// <summary>
        /// Selection text already handled; Show and KeepPlace set it after choosing a line
        /// themselves, so Update does not take that line as the player's pick.
        /// </summary>
        string shown = "";
        /// <summary>
        /// Time of the one pending redraw retry; below zero means none.
        /// </summary>
        float redrawAt = -1f;
        /// <summary>
        /// Short message shown on the print button until flashUntil.
        /// </summary>
        string flash = "";
        float flashUntil;

        /// <summary>
        /// Hash of all jobs from JobStamp; zero means not yet taken, which JobStamp never returns.
        /// </summary>
        int jobStamp;
        /// <summary>
        /// Limits the jobs poll to once per second.
        /// </summary>
        float nextStamp;
        /// <summary>
        /// Set after the first colour failure, turning LateUpdate off for the rest of this
        /// instance.
        /// </summary>
        bool coloursOff;

        public LorradexApp(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Keeps the controller before DoSetup, since the Exit button's handler calls it.
        /// </summary>
        public override void Setup(ComputerController cc)
        {
            controller = cc;
            DoSetup();
        }
        public override void OnSetup() { DoSetup(); }

        /// <summary>
        /// Covers the case where neither setup call came first, finding the controller among the
        /// parents.
        /// </summary>
        void Start()
        {
            if (set) return;
            if (controller == null) controller = GetComponentInParent<ComputerController>();
            DoSetup();
        }

        /// <summary>
        /// Closing the app from a list marks all its lines as seen; the menu has no listings to
        /// mark.
        /// </summary>
        void OnDisable()
        {
            try { if (view != View.Menu) Seen.MarkAll(view, byLine.Values.Select(x => x.Line)); } catch { }
        }

        /// <summary>
        /// Does nothing while the player still has a computer open, or if that check throws. Tries
        /// the address first and falls back to the location itself when no route came out.
        /// </summary>
        internal static void PlotPending()
        {
            var loc = pendingRoute;
            if (loc == null) return;
            try
            {
                if (Player.Instance != null && Player.Instance.computerInteractable != null) return;
            }
            catch { return; }
            // Cleared before plotting, so a failed plot is not retried on the next call.
            pendingRoute = null;
            try
            {
                var m = MapController.Instance;
                var addr = loc.thisAsAddress;
                if (addr != null) m.PlotPlayerRoute(addr);
                else m.PlotPlayerRoute(loc);
                bool ok = m.playerRoute != null;
                if (!ok && addr != null) { m.PlotPlayerRoute(loc); ok = m.playerRoute != null; }
                Plugin.L.LogInfo($"[KL] route to {loc.name} after leaving the computer: {(ok ? "plotted" : "NOT plotted")}");
            }
            catch (Exception e) { Plugin.L.LogWarning($"[KL] route failed: {e.Message}"); }
        }

        /// <summary>
        /// For the hold window after a map click, moves the player back if they drifted 0.05 or
        /// more from the saved spot while still at the computer.
        /// </summary>
        void HoldPlayer()
        {
            if (Time.unscaledTime > holdUntil) return;
            Player p = Player.Instance;
            if (p == null || p.computerInteractable == null) return;
            Transform t = p.transform;
            if (Vector3.Distance(t.position, holdPos) < 0.05f) return;
            Plugin.L.LogInfo($"[KL] player moved {Vector3.Distance(t.position, holdPos):0.00}, putting back");
            var cc = p.GetComponent<CharacterController>();
            // The character controller is off during the move, so the direct position write is not
            // fought by it.
            if (cc != null) cc.enabled = false;
            t.position = holdPos;
            t.rotation = holdRot;
            if (cc != null) cc.enabled = true;
        }

        /// <summary>
        /// On the Jobs view only, polls the job hash once a second. The first poll just records it;
        /// a change redraws the list at the same page and line.
        /// </summary>
        void RefreshJobs()
        {
            if (view != View.Jobs || list == null) return;
            if (Time.unscaledTime < nextStamp) return;
            nextStamp = Time.unscaledTime + 1f;
            int stamp = JobStamp();
            if (jobStamp == 0) { jobStamp = stamp; return; }
            if (stamp == jobStamp) return;
            jobStamp = stamp;
            try
            {
                int page = list.page;
                string sel = list.selected?.option?.text ?? "";
                int selIdx = -1;
                if (lastOpts != null)
                    for (int i = 0; i < lastOpts.Count; i++) if (lastOpts[i].text == sel) { selIdx = i; break; }
                Plugin.L.LogInfo("[KL] a job changed, drawing the jobs list again");
                Show(view);
                KeepPlace(page, selIdx);
                // Clearing this makes the next Update treat the line then selected as a fresh
                // pick, so its card is loaded again.
                shown = "";
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] jobs refresh failed: " + e.Message); }
        }

        /// <summary>
        /// Rolling hash over every job's ID, accepted and failed flags and state, starting at 17.
        /// Example: one job with ID 5, accepted, not failed, state 0 gives 17*31 + 40 + 1 = 568. A
        /// missing job controller gives 17, and arithmetic wraps on overflow.
        /// </summary>
        static int JobStamp()
        {
            int h = 17;
            try
            {
                var all = SideJobController.Instance;
                if (all?.allJobsDictionary == null) return h;
                foreach (var kv in all.allJobsDictionary)
                {
                    var j = kv.Value;
                    if (j == null) continue;
                    h = h * 31 + j.jobID * 8 + (j.accepted ? 1 : 0) + (j.failed ? 2 : 0) + (int)j.state * 4;
                }
            }
            catch { }
            // Zero is kept for "not taken yet", so a zero hash becomes 1.
            return h == 0 ? 1 : h;
        }

        /// <summary>
        /// Shallow copy holding the same option objects, so the list given to UpdateElements and
        /// the one kept in lastOpts are separate list objects.
        /// </summary>
        static Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption> Copy(
            Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption> src)
        {
            var dst = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
            foreach (var o in src) dst.Add(o);
            return dst;
        }

        /// <summary>
        /// Logs only; -1 marks a missing container or option list.
        /// </summary>
        void LogLayout(int lines)
        {
            try
            {
                var box = list.elementParent;
                var el = list.elementPrefab != null ? list.elementPrefab.GetComponent<RectTransform>() : null;
                int kids = box != null ? box.childCount : -1;
                int active = 0;
                for (int i = 0; box != null && i < kids; i++) if (box.GetChild(i).gameObject.activeSelf) active++;
                Plugin.L.LogInfo($"[KL] layout: all {list.allOptions?.Count ?? -1}, box children {kids} ({active} active), apps on this cruncher {GetComponentsInParent<LorradexApp>(true).Length}/{(transform.root != null ? transform.root.GetComponentsInChildren<LorradexApp>(true).Length : -1)}");
                Plugin.L.LogInfo($"[KL] layout: {lines} lines, {list.options?.Count ?? 0} drawn, page {list.page}, per page {list.maxPerPage}, box {(box != null ? box.rect.size.ToString() : "?")}, line {(el != null ? el.rect.size.ToString() : "?")}, screen scale {transform.lossyScale}");
            }
            catch (Exception e) { Plugin.L.LogInfo($"[KL] layout log: {e.Message}"); }
        }

        // Drawing a whole screen is lost the frame a screen is switched on, probably
        // being measured before it settles.
        void Redraw()
        {
            // Runs once, at least 0.3 seconds after Show. It only redraws when fewer than min(line
            // count, 4) options came out, e.g. 10 lines with 2 drawn redraws, while 3 lines with 3
            // drawn do not.
            if (redrawAt < 0 || Time.unscaledTime < redrawAt) return;
            if (list == null || lastOpts == null) return;
            redrawAt = -1f;
            int shownNow = list.options?.Count ?? 0;
            if (shownNow >= Math.Min(lastOpts.Count, 4)) return;   // the whole page fits
            Plugin.L.LogInfo($"[KL] only {shownNow} of {lastOpts.Count} lines fit at first, drawing again");
            int page = list.page;
            list.UpdateElements(Copy(lastOpts));
            // The page from before the redraw is put back.
            list.page = page;
            // As in Show, the line the list selects by itself is not taken as the player's pick.
            shown = list.selected?.option?.text ?? "";
            LogLayout(lastOpts.Count);
        }

        // Applied late, after the game has drawn this frame, so the game's own colours
        // have nothing left to undo. A failure turns this off rather than being hidden.
        void LateUpdate()
        {
            if (coloursOff) return;
            try { Theme.Apply(this); }
            catch (Exception e)
            {
                Plugin.L.LogWarning("[KL] colours failed: " + e.Message);
                coloursOff = true;
            }
        }

        /// <summary>
        /// Order per frame: hold the player, keep printed items flat, retry a short draw, poll
        /// jobs, fix button labels, then handle a changed selection.
        /// </summary>
        void Update()
        {
            HoldPlayer();
            Printer.KeepFlat();
            Redraw();
            RefreshJobs();
            // Labels are written only when they differ, so the cloned buttons lose the Exit text
            // they started with.
            if (title != null && title.text != "Lorradexslist") title.text = "Lorradexslist";
            if (actText != null && current != null && actText.text != current.ActLabel) actText.text = current.ActLabel;
            if (mapText != null && mapText.text != "Show on map") mapText.text = "Show on map";
            // After a print, the result shows for 2.5 seconds, then the listing's own label, or
            // "Print" when it has none.
            string p = Time.unscaledTime < flashUntil ? flash : current?.PrintLabel ?? "Print";
            if (printText != null && printText.text != p) printText.text = p;
            // "Done" while the keyboard is open, "Search*" when a query is still filtering.
            string s = searching ? "Done" : query.Length > 0 ? "Search*" : "Search";
            if (searchText != null && searchText.text != s) searchText.text = s;
            if (list == null) return;
            try
            {
                string sel = list.selected?.option?.text ?? "";
                // Only a change counts, so clicking the already selected line again does nothing.
                if (sel == shown) return;
                shown = sel;
                Plugin.L.LogInfo($"[KL] selected \"{sel}\"");

                // Back marks the list seen, drops the query and closes the keyboard; a Herald
                // article list returns to the editions, all other lists to the menu.
                if (sel == Back) { Seen.MarkAll(view, byLine.Values.Select(x => x.Line)); query = ""; SetSearching(false); Show(view == View.News ? View.Editions : View.Menu); return; }
                // Steps to the next allowed sort and wraps. Example on Jobs: PriceLow, index 2,
                // goes to PriceHigh, and Name, the last, goes back to Disk; a sort not in the list
                // (index -1) goes to the first.
                if (sel.StartsWith("SORT:"))
                {
                    var ok = Allowed(view);
                    int i = Array.IndexOf(ok, sort);
                    sort = ok[(i + 1) % ok.Length];
                    chosen[view] = sort;
                    Show(view);
                    return;
                }
                // Entering a view restores its remembered sort, or its first allowed one.
                if (view == View.Menu) { if (menu.TryGetValue(sel, out var v)) { sort = chosen.TryGetValue(v, out var picked) ? picked : Allowed(v)[0]; Show(v); } return; }
                if (view == View.Editions)
                {
                    // An edition is marked seen, chosen in the Herald, and its articles are shown.
                    if (byLine.TryGetValue(sel, out var ed)) { Seen.MarkAll(view, new[] { ed.Line }); Herald.Choose(ed.EditionKey); Show(View.News); }
                    return;
                }
                // Any other known line closes the keyboard, loads its card and marks that line
                // seen.
                if (byLine.TryGetValue(sel, out var l)) { SetSearching(false); Select(l); Seen.MarkAll(view, new[] { l.Line }); }
            }
            catch (Exception e) { Plugin.L.LogWarning($"[KL] update failed: {e}"); list = null; }
        }

        /// <summary>
        /// Looks through all descendants, inactive ones too, for a component named Exit, then for
        /// one labelled "exit". The three clone names are skipped because clones of Exit start with
        /// its label.
        /// </summary>
        ComputerOSUIComponent FindExit()
        {
            var comps = GetComponentsInChildren<ComputerOSUIComponent>(true);
            var ex = comps.FirstOrDefault(c => c.name.Equals("Exit", StringComparison.OrdinalIgnoreCase));
            if (ex == null)
                ex = comps.FirstOrDefault(c => c.name != "LorradexAction" && c.name != "LorradexSearch" && c.name != "LorradexMap"
                    && (c.GetComponentInChildren<TextMeshProUGUI>(true)?.text?.Trim()
                        .Equals("exit", StringComparison.OrdinalIgnoreCase) ?? false));
            return ex;
        }

        /// <summary>
        /// Clones Exit twice for the action and search buttons, rewires Exit, puts a details text
        /// where the keyboard is, and opens the menu. The flag is set first, so a failure part way
        /// is logged and never retried.
        /// </summary>
        void DoSetup()
        {
            if (set) return;
            set = true;
            Plugin.L.LogInfo("[KL] app opened");
            try
            {
                var exit = FindExit();
                if (exit?.button != null)
                {
                    var ea = exit.transform.Cast<RectTransform>();

                    // A real on-screen button, cloned from Exit so it matches the screen, put
                    // just left of Exit.
                    actButton = UnityEngine.Object.Instantiate(exit.gameObject, ea.parent);
                    actButton.name = "LorradexAction";
                    var ab = actButton.GetComponent<RectTransform>();
                    ab.anchorMin = ea.anchorMin;
                    ab.anchorMax = ea.anchorMax;
                    ab.pivot = ea.pivot;
                    ab.sizeDelta = ea.sizeDelta;
                    ab.localScale = ea.localScale;
                    // One Exit width plus 8% to the left; search uses twice that. With Exit 100
                    // wide, action sits at -108 and search at -216.
                    ab.anchoredPosition = ea.anchoredPosition - new Vector2(ea.rect.width * 1.08f, 0);
                    actText = actButton.GetComponentInChildren<TextMeshProUGUI>(true);
                    var btn = actButton.GetComponent<ComputerOSUIComponent>()?.button;
                    // A fresh click event replaces the one copied from Exit, so the button runs
                    // only DoAction.
                    if (btn != null) { btn.onClick = new Button.ButtonClickedEvent(); btn.onClick.AddListener((Action)(() => DoAction())); }
                    actButton.SetActive(false);

                    searchButton = UnityEngine.Object.Instantiate(exit.gameObject, ea.parent);
                    searchButton.name = "LorradexSearch";
                    var sb = searchButton.GetComponent<RectTransform>();
                    sb.anchorMin = ea.anchorMin;
                    sb.anchorMax = ea.anchorMax;
                    sb.pivot = ea.pivot;
                    sb.sizeDelta = ea.sizeDelta;
                    sb.localScale = ea.localScale;
                    sb.anchoredPosition = ea.anchoredPosition - new Vector2(ea.rect.width * 2.16f, 0);
                    searchText = searchButton.GetComponentInChildren<TextMeshProUGUI>(true);
                    var sbtn = searchButton.GetComponent<ComputerOSUIComponent>()?.button;
                    if (sbtn != null) { sbtn.onClick = new Button.ButtonClickedEvent(); sbtn.onClick.AddListener((Action)(() => SetSearching(!searching))); }
                    searchButton.SetActive(false);

                    // Exit's own handlers are replaced too, leaving only the controller's app
                    // exit.
                    exit.button.onClick = new Button.ButtonClickedEvent();
                    exit.button.onClick.AddListener((Action)(() => controller.OnAppExit()));
                }

                title = transform.Find(Installer.TitlePath)?.GetComponent<TextMeshProUGUI>();
                header = transform.Find(Installer.SearchPath)?.GetComponent<TextMeshProUGUI>();
                // The details text is a clone of the header placed in the keyboard's exact
                // rectangle, so SetSearching can swap the two in the same spot.
                var kb = Find(transform, "OnscreenKeyboard")?.TryCast<RectTransform>();
                if (kb != null && header != null)
                {
                    var dt = UnityEngine.Object.Instantiate(header.gameObject, kb.parent);
                    dt.name = "LorradexDetails";
                    dt.SetActive(true);
                    var dr = dt.GetComponent<RectTransform>();
                    dr.anchorMin = kb.anchorMin;
                    dr.anchorMax = kb.anchorMax;
                    dr.pivot = kb.pivot;
                    dr.sizeDelta = kb.sizeDelta;
                    dr.anchoredPosition = kb.anchoredPosition;
                    dr.localScale = kb.localScale;
                    details = dt.GetComponent<TextMeshProUGUI>();
                    details.enableWordWrapping = true;
                    details.enableAutoSizing = true;
                    // Auto-sizes between 30% and 80% of the header size; Select changes these per
                    // listing.
                    details.fontSizeMax = header.fontSize * 0.8f;
                    details.fontSizeMin = header.fontSize * 0.3f;
                    details.alignment = TextAlignmentOptions.TopLeft;
                    MakeMapButton();
                    MakePhoto();
                    kb.gameObject.SetActive(false);
                    keyboard = kb.gameObject;
                    BindKeys(kb);
                }
                // The game's own print button is hidden; the app's print button sits by the map
                // button.
                Hide("PrintButton");

                // Searched among inactive children as well; Show needs it to draw anything.
                list = GetComponentInChildren<ComputerOSMultiSelect>(true);
                Show(View.Menu);
            }
            catch (Exception e) { Plugin.L.LogWarning($"[KL] setup failed: {e}"); }
        }

        /// <summary>
        /// Rebuilds the view from scratch: clears both maps and the current card, builds the
        /// options, then resets to page 0 with 4 lines a page and schedules the redraw check.
        /// </summary>
        void Show(View v)
        {
            if (list == null) return;
            view = v;
            byLine.Clear();
            menu.Clear();
            Select(null);
            var all = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
            if (v == View.Menu)
            {
                // Each count calls the list's builder, and the count is part of the key, e.g.
                // "JOBS  (3)"; this is fine because the menu map is rebuilt with the text.
                foreach (var (label, view, count) in new[]
                {
                    ("APARTMENTS FOR SALE", View.Apartments, Listings.Apartments().Count),
                    ("MY APARTMENTS", View.Mine, Listings.Mine().Count),
                    ("JOBS", View.Jobs, Listings.Jobs().Count),
                    ("LOST AND FOUND", View.Lost, Listings.Lost().Count),
                    ("CLUBS AND MEETUPS", View.Clubs, Listings.Clubs().Count),
                    ("THE HERALD", View.Editions, Herald.EditionLines().Count),
                })
                {
                    string text = $"{label}  ({count})";
                    menu[text] = view;
                    all.Add(new ComputerOSMultiSelect.OSMultiOption { text = text });
                }
                if (header != null) header.text = Masthead();
                if (details != null) details.text = "Pick a list.";
            }
            else
            {
                all.Add(new ComputerOSMultiSelect.OSMultiOption { text = Back });
                // A sort from another view that this one does not allow falls back to its default.
                if (Array.IndexOf(Allowed(v), sort) < 0) sort = Allowed(v)[0];
                // News and Editions allow only one sort, so they get no SORT line.
                if (v != View.News && v != View.Editions) all.Add(new ComputerOSMultiSelect.OSMultiOption { text = SortLine() });
                var rows = v switch
                {
                    View.Apartments => Listings.Apartments(),
                    View.Mine => Listings.Mine(),
                    View.Jobs => Listings.Jobs(),
                    View.Help => Listings.Help(),
                    View.Clubs => Listings.Clubs(),
                    View.News => Herald.Items(),
                    View.Editions => Herald.EditionLines(),
                    _ => Listings.Lost(),
                };
                // Case-insensitive substring match over a listing's line and details together.
                if (query.Length > 0)
                    rows = rows.Where(l => (l.Line + " " + l.Details).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // OrderBy is stable, so ties keep the order the source gave. Disk puts disks not
                // yet owned first, owned disks next, no disk last, each by price high to low.
                rows = sort switch
                {
                    Sort.PriceLow => rows.OrderBy(l => l.Price).ToList(),
                    Sort.PriceHigh => rows.OrderByDescending(l => l.Price).ToList(),
                    Sort.Name => rows.OrderBy(l => l.Line).ToList(),
                    Sort.Number => rows.OrderBy(l => Number(l.Line)).ThenBy(l => l.Line).ToList(),
                    Sort.Building => rows.OrderBy(l => l.Building).ThenBy(l => Number(l.Line)).ToList(),
                    Sort.Disk => rows.OrderBy(l => !l.Disk ? 2 : l.Have ? 1 : 0).ThenByDescending(l => l.Price).ToList(),
                    Sort.Time => rows.OrderBy(l => l.Next).ThenBy(l => l.Line).ToList(),
                    _ => rows,
                };
                foreach (var l in rows)
                {
                    // Repeated texts become "line (2)", "line (3)" and so on, without the NEW
                    // prefix; a line equal to Back is renamed the same way.
                    string text = (Seen.IsNew(v, l.Line) ? "NEW  " : "") + l.Line;
                    for (int i = 2; byLine.ContainsKey(text) || text == Back; i++) text = $"{l.Line} ({i})";
                    byLine[text] = l;
                    all.Add(new ComputerOSMultiSelect.OSMultiOption { text = text });
                }
                if (header != null)
                {
                    var name = v switch { View.Apartments => "Apartments for sale", View.Mine => "My apartments", View.Jobs => "Jobs", View.Help => "Help wanted", View.Clubs => "Clubs and meetups", View.News => Herald.Name, View.Editions => Herald.Name, _ => "Lost and found" };
                    // For example "Jobs  (3)   search: abc_" while a query is typed.
                    header.text = name + $"  ({rows.Count})" + (searching || query.Length > 0 ? "   search: " + query + "_" : "");
                }
                if (details != null) details.text = rows.Count == 0 ? "Nothing listed right now." : v == View.Editions ? "Pick an edition, newest first." : v == View.News ? Herald.ChosenDate + "\nSelect a listing." : "Select a listing.";
            }
            // No search on the menu or on the editions list.
            if (searchButton != null) searchButton.SetActive(v != View.Menu && v != View.Editions);
            list.page = 0;
            list.usePages = true;
            // Four lines a page, the same four Redraw checks against.
            if (list.maxPerPage != 4)
            {
                Plugin.L.LogInfo($"[KL] lines per page was {list.maxPerPage}, set to 4");
                list.maxPerPage = 4;
            }
            lastOpts = Copy(all);
            try { list.UpdateElements(Copy(all)); }
            catch (Exception e) { Plugin.L.LogWarning($"[KL] drawing the list failed: {e}"); }
            LogLayout(all.Count);
            redrawAt = Time.unscaledTime + 0.3f;
            // The line the list picks by itself after drawing is not taken as the player's pick.
            shown = list.selected?.option?.text ?? "";
            Plugin.L.LogInfo($"[KL] showing {v}: {all.Count} lines");
        }

        /// <summary>
        /// Clones Exit into the details panel, anchored at its bottom right corner, 1.6 times as
        /// wide as Exit.
        /// </summary>
        void MakeMapButton()
        {
            var exit = FindExit();
            if (exit == null || details == null) return;
            var es = exit.transform.Cast<RectTransform>();
            var parentRt = details.transform.Cast<RectTransform>();
            mapButton = UnityEngine.Object.Instantiate(exit.gameObject, parentRt);
            mapButton.name = "LorradexMap";
            var mb = mapButton.GetComponent<RectTransform>();
            // The panel has been shrunk, so clone at Exit's real size and cancel the ratio.
            float k = es.lossyScale.x / Mathf.Max(parentRt.lossyScale.x, 0.0001f);
            mb.anchorMin = mb.anchorMax = mb.pivot = new Vector2(1, 0);
            mb.localScale = Vector3.one;
            mb.sizeDelta = new Vector2(es.rect.width * 1.6f, es.rect.height) * k;
            mb.anchoredPosition = Vector2.zero;
            mapText = mapButton.GetComponentInChildren<TextMeshProUGUI>(true);
            var mbtn = mapButton.GetComponent<ComputerOSUIComponent>()?.button;
            if (mbtn != null) { mbtn.onClick = new Button.ButtonClickedEvent(); mbtn.onClick.AddListener((Action)(() => ShowOnMap())); }
            mapButton.SetActive(false);

            // Same make as the map button, one button over.
            printButton = UnityEngine.Object.Instantiate(mapButton, parentRt);
            printButton.name = "LorradexPrint";
            var pb = printButton.GetComponent<RectTransform>();
            pb.anchoredPosition = new Vector2(-mb.sizeDelta.x * 1.08f, 0);
            pb.sizeDelta = new Vector2(mb.sizeDelta.x * 0.6f, mb.sizeDelta.y);
            printText = printButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (printText != null)
            {
                printText.enableAutoSizing = true;
                // Shrinks down to half size on one line, so longer labels still fit the narrow
                // button.
                printText.fontSizeMax = printText.fontSize;
                printText.fontSizeMin = printText.fontSize * 0.5f;
                printText.enableWordWrapping = false;
            }
            var pbtn = printButton.GetComponent<ComputerOSUIComponent>()?.button;
            if (pbtn != null) { pbtn.onClick = new Button.ButtonClickedEvent(); pbtn.onClick.AddListener((Action)(() => PrintCurrent())); }
            printButton.SetActive(false);
        }

        /// <summary>
        /// Printing either redraws the list, keeps the place and shows the result in the details,
        /// or just flashes "Printed" or "Not printed" on the button for 2.5 seconds, judged by the
        /// message's start.
        /// </summary>
        void PrintCurrent()
        {
            try
            {
                if (current?.Print == null) return;
                if (current.PrintRedraws)
                {
                    // Page and index are taken before printing, because Show resets both.
                    int page = list?.page ?? 0;
                    string sel = list?.selected?.option?.text ?? "";
                    int selIdx = -1;
                    if (lastOpts != null)
                        for (int i = 0; i < lastOpts.Count; i++)
                            if (lastOpts[i].text == sel) { selIdx = i; break; }
                    string result = current.Print(controller);
                    Plugin.L.LogInfo($"[KL] {current.PrintLabel}: {result}");
                    Show(view);
                    KeepPlace(page, selIdx);
                    if (details != null) details.text = result;
                    return;
                }
                string msg = current.Print(controller);
                Plugin.L.LogInfo($"[KL] print: {msg}");
                flash = msg.StartsWith("Printed") ? "Printed" : "Not printed";
                flashUntil = Time.unscaledTime + 2.5f;
            }
            catch (Exception e) { Plugin.L.LogWarning($"[KL] print failed: {e}"); }
        }

        /// <summary>
        /// Photo area on the right of the details, from 62% across and 25% up to the top right
        /// corner; Select shows it only when a listing has a photo and pads the text 40% on the
        /// right.
        /// </summary>
        void MakePhoto()
        {
            if (details == null) return;
            var parentRt = details.transform.Cast<RectTransform>();
            var go = new GameObject("LorradexPhoto");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parentRt, false);
            rt.anchorMin = new Vector2(0.62f, 0.25f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            photo = go.AddComponent<RawImage>();
            go.SetActive(false);
        }

        /// <summary>
        /// With no place, says so under the details. Otherwise it saves the player's spot for
        /// HoldPlayer, stores the route for PlotPending, pins the place and appends the pin result.
        /// </summary>
        void ShowOnMap()
        {
            try
            {
                var loc = current?.Map;
                if (loc == null)
                {
                    Plugin.L.LogInfo($"[KL] show on map: no place for '{current?.Line}'");
                    if (details != null && current != null) details.text = current.Details + "\nNo place to show on the map for this listing yet.";
                    return;
                }
                var t = Player.Instance?.transform;
                if (t != null) { holdPos = t.position; holdRot = t.rotation; holdUntil = Time.unscaledTime + 1.5f; }
                pendingRoute = loc;
                Plugin.L.LogInfo($"[KL] route to {loc.name}");
                string pin = PinToCase(loc);
                if (t != null) Plugin.L.LogInfo($"[KL] moved after pin: {Vector3.Distance(t.position, holdPos):0.00}");
                if (details != null) details.text = current.Details + "\nRoute set on your map." + pin;
            }
            catch (Exception e) { Plugin.L.LogWarning($"[KL] map failed: {e.Message}"); }
        }

        // The route is the yellow dot, and the dot only exists while the place is on the
        // case board. So put it there. Pinning is what the game does itself, so Send to
        // autotravel finds it and drives.
        internal static string PinToCase(NewGameLocation loc)
        {
            try
            {
                var cp = CasePanelController.Instance;
                var c = cp?.activeCase;
                var e = loc.evidenceEntry;
                if (cp == null || e == null) return "";
                if (c == null) return " Open a case on your board to also get a pin for autotravel.";
                try { e.AddDiscovery(Evidence.Discovery.UnlockedPhoto); } catch { }
                try { e.AddOrSetCustomName(Evidence.DataKey.Name, loc.name); } catch { }
                var keys = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
                keys.Add(Evidence.DataKey.Location);
                keys.Add(Evidence.DataKey.Name);
                keys.Add(Evidence.DataKey.Address);
                bool already = false;
                try { already = e.GetPinned(keys) != null; } catch { }
                if (!already) cp.PinToCasePanel(c, e, keys, false, FreeSpot(c), false);
                Plugin.L.LogInfo($"[KL] {(already ? "already pinned" : "pinned")} {loc.name} to {c.name}");
                return already ? " It is already pinned on " + c.name + "." : " Pinned to " + c.name + " for autotravel.";
            }
            catch (Exception e) { Plugin.L.LogWarning($"[KL] pin failed: {e.Message}"); return ""; }
        }

        // No pin belongs on another pin and a pin hides the map behind it, so look round.
        static Vector2 FreeSpot(Case c)
        {
            var taken = new List<Vector2>();
            try { foreach (var el in c.caseElements) if (el != null) taken.Add(el.v); } catch { }
            if (taken.Count == 0) return Vector2.zero;
            var mid = Vector2.zero;
            foreach (var t in taken) mid += t;
            mid /= taken.Count;
            for (int ring = 1; ring < 12; ring++)
                for (int i = 0; i < ring * 8; i++)
                {
                    float a = i * Mathf.PI * 2 / (ring * 8);
                    var p = mid + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 260f * ring;
                    bool clear = true;
                    foreach (var t in taken) if (Vector2.Distance(t, p) < 260f) { clear = false; break; }
                    if (clear) return p;
                }
            // 3120 is 12 rings of 260, just past the last ring tried.
            return mid + new Vector2(3120f, 0);   // a card off to one side beats none
        }

        /// <summary>
        /// The first sort of each array is the view's default, used by Show and by the menu.
        /// </summary>
        static Sort[] Allowed(View v) => v switch
        {
            View.Apartments or View.Mine => new[] { Sort.Newest, Sort.PriceLow, Sort.PriceHigh, Sort.Name, Sort.Number, Sort.Building },
            View.Jobs => new[] { Sort.Disk, Sort.Newest, Sort.PriceLow, Sort.PriceHigh, Sort.Name },
            View.Clubs => new[] { Sort.Time, Sort.Name, Sort.Building },
            View.News or View.Editions => new Sort[] { Sort.Newest },
            _ => new[] { Sort.Newest, Sort.PriceLow, Sort.PriceHigh, Sort.Name },
        };

        /// <summary>
        /// Value of the line's leading digits, e.g. "12B Main" gives 12; a line that starts without
        /// a digit gives int.MaxValue, so it sorts last.
        /// </summary>
        static int Number(string line)
        {
            int n = 0, i = 0;
            while (i < line.Length && char.IsDigit(line[i])) n = n * 10 + (line[i++] - '0');
            return i == 0 ? int.MaxValue : n;
        }

        /// <summary>
        /// The "SORT:" prefix is what Update looks for to cycle the sort.
        /// </summary>
        static string SortLine()
        {
            string what = sort switch
            {
                Sort.PriceLow => "price, low to high",
                Sort.PriceHigh => "price, high to low",
                Sort.Name => "name",
                Sort.Number => "number",
                Sort.Building => "building",
                Sort.Disk => "new sync disks first",
                Sort.Time => "next meeting first",
                _ => "as listed",
            };
            return "SORT: " + what + "  (click to change)";
        }

        /// <summary>
        /// The issue number counts game days from 1, e.g. gameTime 50 gives 50/24 = 2, so No. 3;
        /// any failure leaves just the name.
        /// </summary>
        static string Masthead()
        {
            try
            {
                var d = SessionData.Instance;
                string date = d.CurrentLongDateString(true, true, true, true, true, true, false, false);
                int no = (int)(d.gameTime / 24f) + 1;
                return $"THE LORRADEXSLIST  No. {no}  {date}";
            }
            catch { return "THE LORRADEXSLIST"; }
        }

        /// <summary>
        /// Needs the keyboard and details; a repeated state is ignored. Redraws the list so the
        /// header shows the search, which also resets the page and clears the card.
        /// </summary>
        void SetSearching(bool on)
        {
            if (keyboard == null || details == null || on == searching) return;
            searching = on;
            keyboard.SetActive(on);
            details.gameObject.SetActive(!on);
            if (header != null && view != View.Menu) Show(view);
        }

        // The keyboard the game draws, with our own keys behind its buttons.
        void BindKeys(RectTransform kb)
        {
            // Only keys whose label is "<", contains "[", or is a single letter or digit are
            // bound; the rest keep the game's handlers.
            int bound = 0;
            foreach (var k in kb.GetComponentsInChildren<ComputerOSUIComponent>(true))
            {
                string txt = k.GetComponentInChildren<TextMeshProUGUI>(true)?.text?.Trim() ?? "";
                if (k.button == null || txt.Length == 0) continue;
                Action act =
                    txt == "<" ? () => { if (query.Length > 0) query = query.Substring(0, query.Length - 1); }
                    : txt.Contains("[") ? () => query += " "
                    : txt.Length == 1 && char.IsLetterOrDigit(txt[0]) ? () => query += txt
                    : null;
                if (act == null) continue;
                k.button.onClick = new Button.ButtonClickedEvent();
                // Each key press redraws at once, so the list filters while typing.
                k.button.onClick.AddListener((Action)(() => { act(); Show(view); }));
                bound++;
            }
            Plugin.L.LogInfo($"[KL] {bound} keys bound to search");
        }

        /// <summary>
        /// A null listing clears the card and hides the photo and all three buttons. Otherwise it
        /// sets the text, font sizes, photo and the buttons the listing supports.
        /// </summary>
        void Select(Listing l)
        {
            current = l;
            if (l != null && details != null)
            {
                details.enableAutoSizing = true;
                if (header != null)
                {
                    // A positive TextSize gives the listing its own largest size as a fraction of
                    // the header's.
                    bool ownSize = l.TextSize > 0;
                    details.fontSizeMax = header.fontSize * (ownSize ? l.TextSize : 0.8f);
                    details.fontSizeMin = header.fontSize * (ownSize ? Herald.ArticleMinSize : 0.3f);
                }
                details.text = l.Details;
            }
            Texture2D photo = null;
            try { if (l?.Photo?.evidenceEntry != null) photo = l.Photo.evidenceEntry.GetPhoto(Toolbox.Instance.allDataKeys); }
            catch (Exception ex) { Plugin.L.LogWarning($"[KL] photo failed: {ex.Message}"); }
            if (this.photo != null) { this.photo.texture = photo; this.photo.gameObject.SetActive(photo != null); }
            // The right margin keeps the text clear of the photo, which covers 38% of the width.
            if (details != null) details.margin = new Vector4(0, 0, photo != null ? details.rectTransform.rect.width * 0.4f : 0, 0);
            bool m = l?.Map != null;
            if (mapButton != null && mapButton.activeSelf != m) mapButton.SetActive(m);
            bool pr = l?.Print != null;
            if (printButton != null && printButton.activeSelf != pr) printButton.SetActive(pr);
            // The action button needs both an action and a non-empty label.
            bool a = l != null && l.Act != null && l.ActLabel.Length > 0;
            if (actButton != null && actButton.activeSelf != a) actButton.SetActive(a);
            if (a && actText != null) actText.text = l.ActLabel;
        }

        void DoAction()
        {
            try
            {
                if (current?.Act == null) return;
                // Page and index are read before Act, because Show resets both.
                int page = list?.page ?? 0;
                string sel = list?.selected?.option?.text ?? "";
                int selIdx = -1;
                if (lastOpts != null)
                    for (int i = 0; i < lastOpts.Count; i++)
                        if (lastOpts[i].text == sel) { selIdx = i; break; }
                string msg = current.Act();
                // The action's own change to a job is taken as already seen, so the jobs poll
                // does not draw the list again over the action's message.
                jobStamp = JobStamp();
                Plugin.L.LogInfo($"[KL] action {current.ActLabel}: {msg}");
                Show(view);
                KeepPlace(page, selIdx);
                if (details != null) details.text = msg;
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[KL] action failed: {e}");
                if (details != null) details.text = "That did not work.";
            }
        }

        // After calling the person, signing up or paying, put the screen back where it was.
        // Selecting an option by name is what normally loads its card, so do that.
        void KeepPlace(int page, int at)
        {
            // Example: 9 options at 4 a page make 3 pages, so page 5 clamps to the last page, and
            // an index past a shrunk list clamps to its last line. The line is found by text on
            // the drawn page, so nothing is selected if that text is not there.
            try
            {
                if (list == null || lastOpts == null || lastOpts.Count == 0 || at < 0) return;
                int per = Math.Max(1, list.maxPerPage);
                int pages = (lastOpts.Count + per - 1) / per;
                int want = Math.Max(0, Math.Min(page, pages - 1));
                // The list is respawned only when the page changes.
                if (want != list.page) { list.page = want; list.SpawnList(); }
                string line = lastOpts[Math.Min(at, lastOpts.Count - 1)].text;
                if (list.options != null)
                    for (int j = 0; j < list.options.Count; j++)
                    {
                        var el = list.options[j];
                        if (el?.option?.text != line) continue;
                        list.SetSelected(el);
                        shown = line;
                        if (byLine.TryGetValue(line, out var l)) Select(l);
                        break;
                    }
                Plugin.L.LogInfo($"[KL] kept place: page {want + 1} of {pages}, line \"{line}\"");
            }
            catch (Exception e) { Plugin.L.LogWarning($"[KL] keeping the place failed: {e.Message}"); }
        }

        /// <summary>
        /// Hides the first descendant with that name, if any.
        /// </summary>
        void Hide(string name)
        {
            var t = Find(transform, name);
            if (t != null) t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Depth-first search of this transform and all its children, inactive ones too, returning
        /// the first match or null.
        /// </summary>
        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) { var r = Find(t.GetChild(i), name); if (r != null) return r; }
            return null;
        }
    }
}
