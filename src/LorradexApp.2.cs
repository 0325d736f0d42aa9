/*
 * Runs a listings screen on an in-game computer, with a menu of lists (apartments for sale, owned
 * apartments, jobs, lost and found) and a detail panel for the picked listing. Setup runs once: it
 * clones the exit button into action, search, map and print buttons, and puts a details text over
 * the onscreen keyboard's spot. Each frame, Update compares the list's selected text with `shown`
 * and sends a change to back, sort, menu or listing handling. Show rebuilds the `byLine` and
 * `menu` lookups and redraws four lines per page, with one more draw 0.3 seconds later if too few
 * lines appeared. Actions and prints redraw the list and call KeepPlace to return to the same page
 * and line. Show on map stores a static pending route for PlotPending and holds the player still
 * for 1.5 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDLorradexslist
{
    public class LorradexApp : CruncherAppContent
    {
        /// <summary>
        /// Text of the back line; Show renames any listing key equal to it, so Update's back check
        /// can only match this line.
        /// </summary>
        private const string Back = "< BACK";
        /// <summary>
        /// Set at the start of DoSetup, so Setup, OnSetup and Start build the screen at most once
        /// between them.
        /// </summary>
        private bool set;
        private ComputerOSMultiSelect list;
        private TextMeshProUGUI details, title, header, actText;
        private GameObject actButton, searchButton, keyboard;
        private TextMeshProUGUI searchText;
        private GameObject mapButton, printButton;
        private TextMeshProUGUI printText, mapText;
        private RawImage photo;
        private bool searching;
        /// <summary>
        /// Search filter typed on the onscreen keyboard; when non-empty, Show keeps only listings
        /// whose line or details contain it.
        /// </summary>
        private string query = "";
        /// <summary>
        /// Maps each drawn line's exact text, including any "NEW  " prefix or " (n)" suffix, to its
        /// listing; Show rebuilds it on every call.
        /// </summary>
        private readonly Dictionary<string, Listing> byLine = new Dictionary<string, Listing>();
        /// <summary>
        /// Maps menu labels, counts included, to their views; filled only while the menu is shown.
        /// </summary>
        private readonly Dictionary<string, View> menu = new Dictionary<string, View>();
        /// <summary>
        /// Text of the selected line last handled; Update acts only when the selection differs, so
        /// setting this after a draw keeps the list's own default pick from counting as the
        /// player's.
        /// </summary>
        private string shown = "";
        private View view = View.Menu;
        private Listing current;
        private Vector3 holdPos;
        private Quaternion holdRot;
        /// <summary>
        /// Unscaled time until which HoldPlayer puts the player back at holdPos and holdRot.
        /// </summary>
        private float holdUntil;
        /// <summary>
        /// Static so the static PlotPending can read it; ShowOnMap sets it, and PlotPending clears
        /// it once it tries to plot.
        /// </summary>
        internal static NewGameLocation pendingRoute;
        /// <summary>
        /// Unscaled time for the second draw check in Redraw; -1 means none is pending.
        /// </summary>
        private float redrawAt = -1f;
        /// <summary>
        /// Copy of the options last passed to the list; Redraw draws it again, and DoAction and
        /// PrintCurrent find the selected line's index in it.
        /// </summary>
        private Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption> lastOpts;
        /// <summary>
        /// Static, so the flattening message is logged at most once across all instances.
        /// </summary>
        private static bool loggedFlat;

        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap the native object of an injected
        /// type.
        /// </summary>
        public LorradexApp(IntPtr ptr) : base(ptr) { }

        public override void Setup(ComputerController cc)
        {
            // The controller is stored before setup because the rewired exit button calls
            // controller.OnAppExit.
            controller = cc;
            DoSetup();
        }

        public override void OnSetup()
        {
            // Repeat calls do nothing once `set` is true.
            DoSetup();
        }

        private void Start()
        {
            if (set) return;
            // When neither setup hook ran, the controller is looked up among the parents before
            // building the screen.
            if (controller == null) controller = GetComponentInParent<ComputerController>();
            DoSetup();
        }

        // Remember what was seen before the screen goes away, so 'new' stops being
        // shown.
        private void OnDisable()
        {
            try
            {
                // The menu view is skipped because it fills no listings in byLine; errors are
                // swallowed so disabling the screen never throws.
                if (view != View.Menu) Seen.MarkAll(view, byLine.Values.Select(x => x.Line));
            }
            catch
            {
            }
        }

        // Plots the pending route once the player is no longer using the computer.
        internal static void PlotPending()
        {
            NewGameLocation loc = pendingRoute;
            if (loc == null) return;
            try
            {
                // While the player is still at a computer, or the check throws, the route stays
                // pending so a later call can try again.
                if (Player.Instance != null && Player.Instance.computerInteractable != null) return;
            }
            catch { return; }
            // Cleared before plotting, so a throw while plotting does not make every later call
            // retry the same route.
            pendingRoute = null;
            try
            {
                MapController mc = MapController.Instance;
                NewAddress a = loc.thisAsAddress;
                // A place that is an address is routed by its address first.
                if (a != null) mc.PlotPlayerRoute(a);
                else mc.PlotPlayerRoute(loc);
                // Success is judged only by whether the map controller now holds a player route.
                bool plotted = mc.playerRoute != null;
                // If the address route found nothing, route to its location instead.
                if (!plotted && a != null) { mc.PlotPlayerRoute(loc); plotted = mc.playerRoute != null; }
                Plugin.L.LogInfo($"[KL] route to {loc.name} after leaving the computer: {(plotted ? "plotted" : "NOT plotted")}");
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[KL] route failed: {e.Message}");
            }
        }

        // Pin a listing's place to the active case's board so it can be used for
        // autotravel. Returns a note to show under the listing.
        internal static string PinToCase(NewGameLocation loc)
        {
            string endnote = "";
            try
            {
                CasePanelController ccp = CasePanelController.Instance;
                Case ac = ccp?.activeCase;
                Evidence ev = loc.evidenceEntry;
                // No board controller or no evidence entry for the place gives an empty note and
                // pins nothing.
                if (ccp == null || ev == null) return "";
                if (ac == null) return " Open a case on your board to also get a pin for autotravel.";
                // Discovery and naming each sit in their own try, so a failure in either still
                // lets the pin go ahead.
                try { ev.AddDiscovery(Evidence.Discovery.FullIDAndPicture); } catch { }
                try { ev.AddOrSetCustomName(Evidence.DataKey.name, loc.name); } catch { }
                // The same photo, name and description keys are used both to check for an existing
                // pin and to make the new one.
                var keys = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
                keys.Add(Evidence.DataKey.photo);
                keys.Add(Evidence.DataKey.name);
                keys.Add(Evidence.DataKey.description);
                bool already = false;
                // A non-null result means the entry is already pinned with these keys; if the
                // check throws, it counts as not pinned.
                try { already = ev.GetPinned(keys) != null; } catch { }
                if (!already) ccp.PinToCasePanel(ac, ev, keys, false, FreeSpot(ac), false);
                Plugin.L.LogInfo($"[KL] {(already ? "already pinned" : "pinned")} {loc.name} to {ac.name}");
                // The note begins with a space because ShowOnMap appends it straight after its own
                // sentence.
                endnote = already ? $" It is already pinned on {ac.name}." : $" Pinned to {ac.name} for autotravel.";
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[KL] pin failed: {e.Message}");
            }
            return endnote;
        }

        // An empty spot on the board, near those used, so the new pin never lands on
        // top of an existing note.
        private static Vector2 FreeSpot(Case c)
        {
            var taken = new List<Vector2>();
            try
            {
                // The taken spots are the board positions (`v`) of the case's existing elements; a
                // failure while reading them leaves the list as far as it got.
                foreach (var e in c.caseElements)
                {
                    if (e != null) taken.Add(e.v);
                }
            }
            catch { }
            // On an empty board the pin goes at the origin.
            if (taken.Count == 0) return Vector2.zero;
            Vector2 mid = Vector2.zero;
            foreach (var p in taken) mid += p;
            // The centroid of all taken spots, for example (0,0) and (400,200) give (200,100).
            mid /= taken.Count;
            // Rings 1 to 11 around the centroid, radius 260 times the ring, with 8 times the ring
            // evenly spaced candidates; ring 1 tries 8 points 45 degrees apart at 260, ring 2
            // tries 16 at 520. The first candidate at least 260 from every taken spot wins.
            for (int ring = 1; ring < 12; ring++)
            {
                for (int i = 0; i < ring * 8; i++)
                {
                    float a = i * Mathf.PI * 2f / (ring * 8);
                    Vector2 spot = mid + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 260f * ring;
                    bool free = true;
                    foreach (var p in taken)
                    {
                        if (Vector2.Distance(p, spot) < 260f) { free = false; break; }
                    }
                    if (free) return spot;
                }
            }
            // When all eleven rings are full, the pin goes 3120 to the right of the centroid with
            // no distance check.
            return mid + new Vector2(26f * 120f, 0f);
        }

        private void HoldPlayer()
        {
            // Only acts during the hold window ShowOnMap opens.
            if (Time.unscaledTime > holdUntil) return;
            Player pl = Player.Instance;
            // Stops holding once the player has left the computer.
            if (pl == null || pl.computerInteractable == null) return;
            Transform t = pl.transform;
            // Movements under 0.05 are ignored.
            if (Vector3.Distance(t.position, holdPos) < 0.05f) return;
            Plugin.L.LogInfo($"[KL] player moved {Vector3.Distance(t.position, holdPos):0.00}, putting back");
            CharacterController cc = pl.GetComponent<CharacterController>();
            // An enabled Unity CharacterController can undo a direct position write, so it is
            // switched off around the move.
            if (cc != null) cc.enabled = false;
            t.position = holdPos;
            t.rotation = holdRot;
            if (cc != null) cc.enabled = true;
        }

        /// <summary>
        /// Builds a new list holding the same option objects, so the list given to UpdateElements
        /// is never lastOpts itself.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption> Copy(
            Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption> src)
        {
            var r = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
            foreach (var o in src) r.Add(o);
            return r;
        }

        /// <summary>
        /// Diagnostic logging only: option counts, active rows in the element box, how many of
        /// these apps sit above and below the root, paging and sizes. Errors are logged at info
        /// level and ignored.
        /// </summary>
        private void LogLayout(int lines)
        {
            try
            {
                var box = list.elementParent;
                var prefab = list.elementPrefab != null ? list.elementPrefab.GetComponent<RectTransform>() : null;
                int kids = box != null ? box.childCount : -1;
                int active = 0;
                for (int i = 0; box != null && i < kids; i++)
                    if (box.GetChild(i).gameObject.activeSelf) active++;
                Plugin.L.LogInfo($"[KL] layout: all {list.allOptions?.Count ?? -1}, box children {kids} ({active} active), apps on this cruncher {GetComponentsInParent<LorradexApp>(true).Length}/{(transform.root != null ? transform.root.GetComponentsInChildren<LorradexApp>(true).Length : -1)}");
                Plugin.L.LogInfo($"[KL] layout: {lines} lines, {list.options?.Count ?? 0} drawn, page {list.page}, per page {list.maxPerPage}, box {(box != null ? box.rect.size.ToString() : "?")}, line {(prefab != null ? prefab.rect.size.ToString() : "?")}, screen scale {transform.lossyScale}");
            }
            catch (Exception ex)
            {
                Plugin.L.LogInfo("[KL] layout log: " + ex.Message);
            }
        }

        private void Redraw()
        {
            // Runs at most once per Show, when the 0.3 second delay set there has passed.
            if (redrawAt < 0f || Time.unscaledTime < redrawAt || list == null || lastOpts == null) return;
            redrawAt = -1f;
            int drawn = list.options != null ? list.options.Count : 0;
            // The list counts as drawn when it shows as many lines as one page can hold; for
            // example 10 options with 3 drawn is below min(10,4)=4 and redraws, while 2 options
            // with 2 drawn does not.
            if (drawn >= Math.Min(lastOpts.Count, 4)) return;
            Plugin.L.LogInfo($"[KL] only {drawn} of {lastOpts.Count} lines fit at first, drawing again");
            // The page is saved and restored around the redraw, so a page the player turned to is
            // kept.
            int pageNow = list.page;
            list.UpdateElements(Copy(lastOpts));
            list.page = pageNow;
            // As in Show, the line the list selects by itself is not taken as the player's pick.
            shown = list.selected?.option?.text ?? "";
            LogLayout(lastOpts.Count);
        }

        // Keeps the last printout lying flat for a short while after printing.
        private void KeepPrintFlat()
        {
            var it = Printer.last;
            // Only works during the printer's hold window, on the most recent printout.
            if (it == null || Time.unscaledTime > Printer.holdUntil) return;
            try
            {
                var tr = it.controller?.transform;
                if (tr == null) return;
                // A turn of more than one degree from the stored rotation puts it back, writing
                // the angles to `wEuler` as well.
                if (Quaternion.Angle(tr.rotation, Printer.lastRot) > 1f)
                {
                    if (!loggedFlat)
                    {
                        loggedFlat = true;
                        Plugin.L.LogInfo($"[KL] print turned to {tr.eulerAngles}, putting it flat at {Printer.lastRot.eulerAngles}");
                    }
                    tr.rotation = Printer.lastRot;
                    it.wEuler = Printer.lastRot.eulerAngles;
                }
            }
            catch { }
        }

        /// <summary>
        /// Set after the first failure of Theme.Apply, so a failing theme is not retried and logged
        /// every frame.
        /// </summary>
        private bool coloursOff;
        private void LateUpdate()
        {
            if (coloursOff) return;
            try
            {
                // Runs in LateUpdate, after every Update of the frame, including any list redraw
                // it made.
                Theme.Apply(this);
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"[KL] colours failed: {ex.Message}");
                coloursOff = true;
            }
        }

        /// <summary>
        /// Update cycles through these with (value + 1) % 6, so the cycle depends on there being
        /// six members in this order: Newest, PriceLow, PriceHigh, Name, Number, Building, then
        /// Newest again.
        /// </summary>
        private enum Sort { Newest, PriceLow, PriceHigh, Name, Number, Building }
        /// <summary>
        /// Static, so the chosen sort survives reopening the app and is shared by every instance.
        /// </summary>
        private static Sort sort;

        private void Update()
        {
            HoldPlayer();
            KeepPrintFlat();
            Redraw();
            // Fixed labels are written only when they differ, so each frame they are kept to these
            // texts without needless writes.
            if (title != null && title.text != "Lorradexslist") title.text = "Lorradexslist";
            if (actText != null && current != null && actText.text != current.ActLabel) actText.text = current.ActLabel;
            if (mapText != null && mapText.text != "Show on map") mapText.text = "Show on map";
            string pl = current?.PrintLabel ?? "Print";
            if (printText != null && printText.text != pl) printText.text = pl;
            // The search label reads "Done" while the keyboard is open, and "Search*" when a
            // filter is still in force after closing it.
            string sl = searching ? "Done" : (query.Length > 0 ? "Search*" : "Search");
            if (searchText != null && searchText.text != sl) searchText.text = sl;
            if (list == null) return;
            try
            {
                string sel = list.selected?.option?.text ?? "";
                // Nothing happens until the selected line's text changes from the one last
                // handled.
                if (sel == shown) return;
                shown = sel;
                Plugin.L.LogInfo($"[KL] selected \"{sel}\"");
                if (sel == "< BACK")
                {
                    // Leaving a list marks all its lines seen, clears the filter and closes the
                    // keyboard before the menu is drawn.
                    Seen.MarkAll(view, byLine.Values.Select(x => x.Line));
                    query = "";
                    SetSearching(false);
                    Show(View.Menu);
                    return;
                }
                if (sel.StartsWith("SORT:"))
                {
                    // Each click on the sort line moves to the next order and redraws the same
                    // view.
                    sort = (Sort)(((int)sort + 1) % 6);
                    Show(view);
                    return;
                }
                if (view == View.Menu)
                {
                    // Menu labels include their counts, so only an exact match of the drawn text
                    // opens a view.
                    if (menu.TryGetValue(sel, out View v)) Show(v);
                    return;
                }
                if (byLine.TryGetValue(sel, out Listing l))
                {
                    // Picking a listing closes the keyboard so the details panel is visible, then
                    // marks only that line as seen.
                    SetSearching(false);
                    Select(l);
                    Seen.MarkAll(view, new[] { l.Line });
                }
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"[KL] update failed: {ex}");
                // After an error the list is dropped, so Update stops handling picks and Show
                // returns early; the per-frame work above it still runs.
                list = null;
            }
        }

        private void DoSetup()
        {
            if (set) return;
            // Set before any work, so a setup that throws part way is not tried again.
            set = true;
            Plugin.L.LogInfo("[KL] app opened");
            try
            {
                // The exit button is copied for the action and search buttons, then
                // rewired to leave the app.
                var comps = GetComponentsInChildren<ComputerOSUIComponent>(true);
                // The exit button is found by its label, compared trimmed and ignoring case.
                ComputerOSUIComponent back = comps.FirstOrDefault(c => c.GetComponentInChildren<TextMeshProUGUI>(true)?.text?.Trim().Equals("exit", StringComparison.OrdinalIgnoreCase) == true);
                if (back?.button != null)
                {
                    var src = back.transform.Cast<RectTransform>();
                    actButton = Instantiate(back.gameObject, src.parent);
                    actButton.name = "LorradexAction";
                    var rt = actButton.GetComponent<RectTransform>();
                    rt.anchorMin = src.anchorMin;
                    rt.anchorMax = src.anchorMax;
                    rt.pivot = src.pivot;
                    rt.sizeDelta = src.sizeDelta;
                    rt.localScale = src.localScale;
                    // The action button sits 1.08 button widths left of exit and search sits 2.16
                    // widths left; with a 100-wide exit, they land 108 and 216 to its left.
                    rt.anchoredPosition = src.anchoredPosition - new Vector2(src.rect.width * 1.08f, 0f);
                    actText = actButton.GetComponentInChildren<TextMeshProUGUI>(true);
                    var actBtn = actButton.GetComponent<ComputerOSUIComponent>()?.button;
                    if (actBtn != null)
                    {
                        // The copied click handlers are replaced with fresh events, so the clones
                        // do not also run the exit button's handlers.
                        actBtn.onClick = new Button.ButtonClickedEvent();
                        actBtn.onClick.AddListener((Action)(() => DoAction()));
                    }
                    // Hidden until Select picks a listing that has an action with a label.
                    actButton.SetActive(false);
                    // Search sits further left, beside the action button.
                    searchButton = Instantiate(back.gameObject, src.parent);
                    searchButton.name = "LorradexSearch";
                    var sr = searchButton.GetComponent<RectTransform>();
                    sr.anchorMin = src.anchorMin; sr.anchorMax = src.anchorMax;
                    sr.pivot = src.pivot; sr.sizeDelta = src.sizeDelta; sr.localScale = src.localScale;
                    sr.anchoredPosition = src.anchoredPosition - new Vector2(src.rect.width * 2.16f, 0f);
                    searchText = searchButton.GetComponentInChildren<TextMeshProUGUI>(true);
                    var schBtn = searchButton.GetComponent<ComputerOSUIComponent>()?.button;
                    if (schBtn != null)
                    {
                        schBtn.onClick = new Button.ButtonClickedEvent();
                        schBtn.onClick.AddListener((Action)(() => SetSearching(!searching)));
                    }
                    // Hidden here; Show turns it on in every list view and off on the menu.
                    searchButton.SetActive(false);
                    back.button.onClick = new Button.ButtonClickedEvent();
                    back.button.onClick.AddListener((Action)(() => controller.OnAppExit()));
                }

                title = transform.Find(Installer.TitlePath)?.GetComponent<TextMeshProUGUI>();
                header = transform.Find(Installer.SearchPath)?.GetComponent<TextMeshProUGUI>();
                // Detail text is a copy of the header placed where the onscreen keyboard
                // sits; the keyboard is hidden and only shown while searching.
                var kb = Find(transform, "OnscreenKeyboard")?.TryCast<RectTransform>();
                if (kb != null && header != null)
                {
                    var det = Instantiate(header.gameObject, kb.parent);
                    det.name = "LorradexDetails";
                    det.SetActive(true);
                    var drt = det.GetComponent<RectTransform>();
                    drt.anchorMin = kb.anchorMin; drt.anchorMax = kb.anchorMax;
                    drt.pivot = kb.pivot; drt.sizeDelta = kb.sizeDelta;
                    drt.anchoredPosition = kb.anchoredPosition; drt.localScale = kb.localScale;
                    details = det.GetComponent<TextMeshProUGUI>();
                    details.enableWordWrapping = true;
                    details.enableAutoSizing = true;
                    // Auto-sizing keeps the detail text between 30% and 80% of the header's font
                    // size.
                    details.fontSizeMax = header.fontSize * 0.8f;
                    details.fontSizeMin = header.fontSize * 0.3f;
                    details.alignment = TextAlignmentOptions.TopLeft;
                    MakeMapButton();
                    MakePhoto();
                    kb.gameObject.SetActive(false);
                    // Kept so SetSearching can swap the keyboard and the details panel, which
                    // share the same spot.
                    keyboard = kb.gameObject;
                    BindKeys(kb);
                }
                // The screen's own print button is not used here.
                Hide("PrintButton");
                // Found last, after the buttons and panel exist; Show returns without drawing if
                // none is found.
                list = GetComponentInChildren<ComputerOSMultiSelect>(true);
                Show(View.Menu);
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[KL] setup failed: {e}");
            }
        }

        private void Show(View v)
        {
            if (list == null) return;
            view = v;
            byLine.Clear();
            menu.Clear();
            // Clearing the selection empties `current` and hides the photo and the map, print and
            // action buttons until a listing is picked.
            Select(null);
            var opts = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
            if (v == View.Menu)
            {
                // Counts are read from the listing sources on every menu draw, so the labels and
                // the `menu` keys change as the counts do.
                foreach (var (label, dest, count) in new (string, View, int)[]
                {
                    ("APARTMENTS FOR SALE", View.Apartments, Listings.Apartments().Count),
                    ("MY APARTMENTS", View.Mine, Listings.Mine().Count),
                    ("JOBS", View.Jobs, Listings.Jobs().Count),
                    ("LOST AND FOUND", View.Lost, Listings.Lost().Count),
                })
                {
                    string l = $"{label}  ({count})";
                    menu[l] = dest;
                    opts.Add(new ComputerOSMultiSelect.OSMultiOption { text = l });
                }
                if (header != null) header.text = Masthead();
                if (details != null) details.text = "Pick a list.";
            }
            else
            {
                // In every list view the first two lines are back and sort, ahead of the listings.
                opts.Add(new ComputerOSMultiSelect.OSMultiOption { text = Back });
                opts.Add(new ComputerOSMultiSelect.OSMultiOption { text = SortLine() });
                List<Listing> all = v == View.Apartments ? Listings.Apartments()
                                  : v == View.Mine ? Listings.Mine()
                                  : v == View.Jobs ? Listings.Jobs()
                                  : v == View.Help ? Listings.Help()
                                  : Listings.Lost();
                // The filter is a case-insensitive substring match against the line and details
                // joined by a space.
                if (query.Length > 0) all = all.Where(l => (l.Line + " " + l.Details).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // Newest keeps the order the source returned; Number puts lines with no leading
                // number last and breaks ties by name; Building orders by building, then by
                // leading number.
                all = sort == Sort.PriceLow ? all.OrderBy(l => l.Price).ToList()
                    : sort == Sort.PriceHigh ? all.OrderByDescending(l => l.Price).ToList()
                    : sort == Sort.Name ? all.OrderBy(l => l.Line).ToList()
                    : sort == Sort.Number ? all.OrderBy(l => Number(l.Line)).ThenBy(l => l.Line).ToList()
                    : sort == Sort.Building ? all.OrderBy(l => l.Building).ThenBy(l => Number(l.Line)).ToList()
                    : all;
                foreach (var l in all)
                {
                    // Lines that Seen reports as new get a "NEW  " prefix.
                    string key = (Seen.IsNew(v, l.Line) ? "NEW  " : "") + l.Line;
                    // Two listings can have the same line.
                    for (int n = 2; byLine.ContainsKey(key) || key == Back; n++) key = $"{l.Line} ({n})";
                    byLine[key] = l;
                    opts.Add(new ComputerOSMultiSelect.OSMultiOption { text = key });
                }
                // The header names the view with its filtered count and, while searching or
                // filtered, shows the query followed by an underscore.
                if (header != null) header.text = (v == View.Apartments ? "Apartments for sale" : v == View.Mine ? "My apartments" : v == View.Jobs ? "Jobs" : v == View.Help ? "Help wanted" : "Lost and found") + $"  ({all.Count})" + (searching || query.Length > 0 ? "   search: " + query + "_" : "");
                if (details != null) details.text = all.Count == 0 ? "Nothing listed right now." : "Select a listing.";
            }
            if (searchButton != null) searchButton.SetActive(v != View.Menu);

            // Every draw starts on the first page at four lines per page; a different value found
            // on the list is logged and replaced.
            list.page = 0;
            list.usePages = true;
            if (list.maxPerPage != 4)
            {
                Plugin.L.LogInfo($"[KL] lines per page was {list.maxPerPage}, set to 4");
                list.maxPerPage = 4;
            }
            // Draw now, and again shortly after if too few lines fit before the box
            // was laid out.
            lastOpts = Copy(opts);
            try { list.UpdateElements(Copy(opts)); }
            catch (Exception e) { Plugin.L.LogWarning($"[KL] drawing the list failed: {e}"); }
            LogLayout(opts.Count);
            // Redraw checks 0.3 seconds later whether enough lines appeared.
            redrawAt = Time.unscaledTime + 0.3f;
            shown = list.selected?.option?.text ?? "";
            Plugin.L.LogInfo($"[KL] showing {v}: {opts.Count} lines");
        }
        // A copy of the exit button in the bottom right of the details panel that
        // shows the listing on the map, with a narrower print button to its left.
        private void MakeMapButton()
        {
            // The two clones made in DoSetup also read "exit", so they are excluded by name to
            // find the original button.
            var src0 = GetComponentsInChildren<ComputerOSUIComponent>(true)
                .FirstOrDefault(c => c.name != "LorradexAction" && c.name != "LorradexSearch"
                    && c.GetComponentInChildren<TextMeshProUGUI>(true)?.text?.Trim().Equals("exit", StringComparison.OrdinalIgnoreCase) == true);
            if (src0 == null || details == null) return;
            var src = src0.transform.Cast<RectTransform>();
            var parent = details.transform.Cast<RectTransform>();
            mapButton = Instantiate(src0.gameObject, parent);
            mapButton.name = "LorradexMap";
            var rt = mapButton.GetComponent<RectTransform>();
            // The ratio converts the exit button's size into the details panel's scale; for
            // example 0.002 over 0.001 gives k = 2. The Max keeps a zero scale from dividing by
            // zero.
            float k = src.lossyScale.x / Mathf.Max(parent.lossyScale.x, 0.0001f);
            // Anchor and pivot at the bottom-right corner put the button flush in the panel's
            // corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0f);
            rt.localScale = Vector3.one;
            rt.sizeDelta = new Vector2(src.rect.width * 1.6f, src.rect.height) * k;
            rt.anchoredPosition = Vector2.zero;
            mapText = mapButton.GetComponentInChildren<TextMeshProUGUI>(true);
            var btn = mapButton.GetComponent<ComputerOSUIComponent>()?.button;
            if (btn != null)
            {
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener((Action)(() => ShowOnMap()));
            }
            mapButton.SetActive(false);
            // The print button is cloned from the map button, so it keeps the same corner
            // anchoring; its click handler is replaced below.
            printButton = Instantiate(mapButton, parent);
            printButton.name = "LorradexPrint";
            var prt = printButton.GetComponent<RectTransform>();
            // With a 160-wide map button, print sits 172.8 to its left and is 96 wide.
            prt.anchoredPosition = new Vector2(-rt.sizeDelta.x * 1.08f, 0f);
            prt.sizeDelta = new Vector2(rt.sizeDelta.x * 0.6f, rt.sizeDelta.y);
            printText = printButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (printText != null)
            {
                printText.enableAutoSizing = true;
                // The label may shrink to half its size to fit the narrower button on one line.
                printText.fontSizeMax = printText.fontSize;
                printText.fontSizeMin = printText.fontSize * 0.5f;
                printText.enableWordWrapping = false;
            }
            var pbtn = printButton.GetComponent<ComputerOSUIComponent>()?.button;
            if (pbtn != null)
            {
                pbtn.onClick = new Button.ButtonClickedEvent();
                pbtn.onClick.AddListener((Action)(() => PrintCurrent()));
            }
            printButton.SetActive(false);
        }


        // Prints the current listing.
        private void PrintCurrent()
        {
            try
            {
                // A listing without a print function makes the button do nothing.
                if (current?.Print == null) return;
                if (current.PrintRedraws)
                {
                    // This print redraws the screen, so draw the list again and stay
                    // where we were in it.
                    int page = list?.page ?? 0;
                    string sel = list?.selected?.option?.text ?? "";
                    int at = -1;
                    // Page and line index are taken before printing because Show redraws from page
                    // one; -1 means the selected text was not found.
                    if (lastOpts != null) for (int i = 0; i < lastOpts.Count; i++) if (lastOpts[i].text == sel) { at = i; break; }
                    string result = current.Print(controller);
                    Plugin.L.LogInfo($"[KL] {current.PrintLabel}: {result}");
                    Show(view);
                    KeepPlace(page, at);
                    // Written after KeepPlace, whose Select would otherwise leave the listing's
                    // details showing in place of the print result.
                    if (details != null) details.text = result;
                    return;
                }
                string txt = current.Print(controller);
                Plugin.L.LogInfo($"[KL] print: {txt}");
                // Without a redraw, the result is added on a new line under the listing's details.
                if (details != null) details.text = current.Details + "\n" + txt;
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"[KL] print failed: {ex}");
            }
        }

        // A block for the splash photo, on the right of the detail panel, above
        // its text and the buttons.
        private void MakePhoto()
        {
            if (details == null) return;
            var dt = details.transform.Cast<RectTransform>();
            var go = new GameObject("LorradexPhoto");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(dt, false);
            // The photo fills the right 38% of the panel, from a quarter of its height up to the
            // top; Select sets a matching right margin so the text stays clear of it.
            rt.anchorMin = new Vector2(0.62f, 0.25f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            photo = go.AddComponent<RawImage>();
            go.SetActive(false);
        }

        // Sets a route to the listing's place, plotted once the player leaves the
        // computer, and pins the place to the case board. The player is held in
        // place for a moment meanwhile.
        private void ShowOnMap()
        {
            try
            {
                NewGameLocation loc = current?.Map;
                if (loc == null)
                {
                    Plugin.L.LogInfo($"[KL] show on map: no place for '{current?.Line}'");
                    if (details != null && current != null) details.text = current.Details + "\nNo place to show on the map for this listing yet.";
                    return;
                }
                // Position and rotation are recorded so HoldPlayer can put the player back for 1.5
                // seconds.
                Transform t = Player.Instance?.transform;
                if (t != null)
                {
                    holdPos = t.position;
                    holdRot = t.rotation;
                    holdUntil = Time.unscaledTime + 1.5f;
                }
                // The route is only stored here; PlotPending plots it once the player has left the
                // computer.
                pendingRoute = loc;
                Plugin.L.LogInfo($"[KL] route to {loc.name}");
                string note = PinToCase(loc);
                // Logs how far the player moved while pinning.
                if (t != null) Plugin.L.LogInfo($"[KL] moved after pin: {Vector3.Distance(t.position, holdPos):0.00}");
                if (details != null) details.text = current.Details + "\nRoute set on your map." + note;
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[KL] map failed: {e.Message}");
            }
        }

        // The number a line starts with, or int.MaxValue when it starts with none.
        private static int Number(string line)
        {
            // Reads leading digits: "12B Elm" gives 12, "007" gives 7, and "Elm" gives
            // int.MaxValue so it sorts last. A digit run too long for an int wraps around in the
            // default unchecked context.
            int n = 0, i = 0;
            for (; i < line.Length && char.IsDigit(line[i]); i++) n = n * 10 + (line[i] - '0');
            return i != 0 ? n : int.MaxValue;
        }

        private static string SortLine()
        {
            string how = sort == Sort.PriceLow ? "price, low to high"
                       : sort == Sort.PriceHigh ? "price, high to low"
                       : sort == Sort.Name ? "name"
                       : sort == Sort.Number ? "number"
                       : sort == Sort.Building ? "building"
                       : "as listed";
            // Update recognises the sort line by its "SORT:" prefix.
            return "SORT: " + how + "  (click to change)";
        }

        private static string Masthead()
        {
            try
            {
                SessionData s = SessionData.Instance;
                string date = s.CurrentLongDateString(true, true, true, true, true, true, false, false);
                // The issue number is gameTime divided by 24, truncated, plus one; a gameTime of
                // 50 gives issue 3.
                int issue = (int)(s.gameTime / 24f) + 1;
                return $"THE LORRADEXSLIST  No. {issue}  {date}";
            }
            catch
            {
                // If the session cannot be read, only the title is shown.
                return "THE LORRADEXSLIST";
            }
        }

        private void SetSearching(bool on)
        {
            // Does nothing without a keyboard or details panel, or when the state is already the
            // one asked for.
            if (keyboard == null || details == null || on == searching) return;
            searching = on;
            keyboard.SetActive(on);
            details.gameObject.SetActive(!on);
            // In a list view, the list is drawn again so the header shows or drops the search
            // text; this also returns it to the first page.
            if (header != null && view != View.Menu) Show(view);
        }

        // The onscreen keyboard's keys type into the search query.
        private void BindKeys(RectTransform kb)
        {
            int bound = 0;
            foreach (var key in kb.GetComponentsInChildren<ComputerOSUIComponent>(true))
            {
                string t = key.GetComponentInChildren<TextMeshProUGUI>(true)?.text?.Trim() ?? "";
                if (key.button == null || t.Length == 0) continue;
                // "<" deletes the last character, any label containing "[" adds a space, and a
                // single letter or digit appends itself; all other keys keep their own behaviour.
                Action press = t == "<" ? (Action)(() => { if (query.Length > 0) query = query.Substring(0, query.Length - 1); })
                    : t.Contains("[") ? (Action)(() => { query += " "; })
                    : t.Length == 1 && char.IsLetterOrDigit(t[0]) ? (Action)(() => { query += t; })
                    : null;
                if (press == null) continue;
                key.button.onClick = new Button.ButtonClickedEvent();
                // Each press redraws the filtered list at once, back on the first page.
                key.button.onClick.AddListener((Action)(() => { press(); Show(view); }));
                bound++;
            }
            Plugin.L.LogInfo($"[KL] {bound} keys bound to search");
        }

        private void Select(Listing l)
        {
            current = l;
            if (l != null && details != null) details.text = l.Details;
            Texture2D pic = null;
            try
            {
                // The photo comes from the listing's photo evidence entry, asked with every data
                // key; a failure leaves it empty.
                if (l?.Photo?.evidenceEntry != null) pic = l.Photo.evidenceEntry.GetPhoto(Toolbox.Instance.allDataKeys);
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[KL] photo failed: {e.Message}");
            }
            if (photo != null)
            {
                photo.texture = pic;
                photo.gameObject.SetActive(pic != null);
            }
            // With a photo shown, the right margin is 40% of the panel's width, so the text wraps
            // left of the photo that fills the right 38%.
            if (details != null) details.margin = new Vector4(0f, 0f, pic != null ? details.rectTransform.rect.width * 0.4f : 0f, 0f);
            bool hasMap = l?.Map != null;
            // Visibility is changed only when it differs from the current state.
            if (mapButton != null && mapButton.activeSelf != hasMap) mapButton.SetActive(hasMap);
            bool canPrint = l?.Print != null;
            if (printButton != null && printButton.activeSelf != canPrint) printButton.SetActive(canPrint);
            // An action button needs both an action and a non-empty label.
            bool canAct = l != null && l.Act != null && l.ActLabel.Length > 0;
            if (actButton != null && actButton.activeSelf != canAct) actButton.SetActive(canAct);
            if (canAct && actText != null) actText.text = l.ActLabel;
        }

        // Runs the listing's action, then draws the list again and stays where we
        // were in it.
        private void DoAction()
        {
            try
            {
                if (current?.Act == null) return;
                int page = list?.page ?? 0;
                string sel = list?.selected?.option?.text ?? "";
                int at = -1;
                // Page and line index are taken before the action runs, since Show resets the page
                // and rebuilds the lines.
                if (lastOpts != null) for (int i = 0; i < lastOpts.Count; i++) if (lastOpts[i].text == sel) { at = i; break; }
                string result = current.Act();
                Plugin.L.LogInfo($"[KL] action {current.ActLabel}: {result}");
                var go = view;
                Show(go);
                KeepPlace(page, at);
                // The action's result replaces the details KeepPlace may have written for the
                // reselected listing.
                if (details != null) details.text = result;
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[KL] action failed: {e}");
                if (details != null) details.text = "That did not work.";
            }
        }

        private void KeepPlace(int page, int at)
        {
            try
            {
                // Does nothing without a drawn list or a known line index.
                if (list == null || lastOpts == null || lastOpts.Count == 0 || at < 0) return;
                int per = Math.Max(1, list.maxPerPage);
                // Pages are rounded up; 10 lines at 4 per page make 3 pages.
                int pages = (lastOpts.Count + per - 1) / per;
                // The old page is clamped to the new range; page index 2 in a list that shrank to
                // 6 lines becomes index 1.
                int want = Math.Max(0, Math.Min(page, pages - 1));
                if (want != list.page) { list.page = want; list.SpawnList(); }
                // The line is matched by its old index, clamped to the last line, rather than its
                // old text, since the rebuilt key can differ, for example once its "NEW  " prefix
                // is gone.
                string at2 = lastOpts[Math.Min(at, lastOpts.Count - 1)].text;
                if (list.options != null)
                {
                    for (int i = 0; i < list.options.Count; i++)
                    {
                        // Only lines drawn on the current page are searched; if the index falls on
                        // another page, nothing is selected.
                        var e = list.options[i]; if (e?.option?.text != at2) continue;
                        // Setting `shown` keeps Update from treating this restored selection as a
                        // new pick.
                        list.SetSelected(e); shown = at2;
                        if (byLine.TryGetValue(at2, out Listing x)) Select(x);
                        break;
                    }
                }
                Plugin.L.LogInfo($"[KL] kept place: page {want + 1} of {pages}, line \"{at2}\"");
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"[KL] keeping the place failed: {ex.Message}");
            }
        }

        private void Hide(string name)
        {
            var t = Find(transform, name);
            if (t != null) t.gameObject.SetActive(false);
        }

        private static Transform Find(Transform t, string name)
        {
            // Depth-first search that checks the node itself before its children in order,
            // returning the first name match or null.
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = Find(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }
    }
}
