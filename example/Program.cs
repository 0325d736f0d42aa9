using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace Example;

/// <summary>
/// Does the host's part: makes the stand-in game, loads the plugin as BepInEx does, then plays a
/// script, one command a line, running one frame of 0.1 s after each player command.
/// </summary>
public static class Program
{
    /// <summary>
    /// Also used by the wait command to turn seconds into a number of frames.
    /// </summary>
    private const float FrameSeconds = 0.1f;
    /// <summary>
    /// Used for every float field, so "0.5" reads the same whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The one world, set in Main before the plugin loads; every helper below reads it, so none can
    /// run before Main sets it.
    /// </summary>
    private static World w;
    /// <summary>
    /// Filled by article and ad lines and emptied by each paper command.
    /// </summary>
    private static readonly List<string> articles = new(), ads = new();
    /// <summary>
    /// Counts paper commands; it is part of every text id, so one edition's ids never clash with an
    /// earlier edition's.
    /// </summary>
    private static int editions;

    public static int Main(string[] args)
    {
        // Exit code 2 means a wrong argument count; the plugin's config is found under the current
        // folder.
        if (args.Length != 1) { Console.Error.WriteLine("usage: Example SCRIPT  (run in the folder that holds BepInEx/config)"); return 2; }
        w = new World();
        // The world is built first, so the plugin's Load runs against a game that is already
        // populated.
        IL2CPPChainloader.Instance.LoadPlugin(typeof(SoDLorradexslist.Plugin));
        foreach (var raw in File.ReadAllLines(args[0]))
        {
            var line = raw.Trim();
            // Blank lines and lines starting with # are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine(">> " + line);
            // The word runs up to the first space. "flat 12B | Tower | North | 3 | 2 | 500 | sale"
            // gives word "flat" and f = [12B, Tower, North, 3, 2, 500, sale]. A line with no space
            // gives f = [""].
            var cut = line.IndexOf(' ');
            var word = cut < 0 ? line : line.Substring(0, cut);
            var rest = cut < 0 ? "" : line.Substring(cut + 1).Trim();
            var f = rest.Split('|').Select(s => s.Trim()).ToArray();
            // Any exception, such as a bad number, a missing field or an unknown enum name, ends
            // only this line; the script continues.
            try
            {
                // Article and ad lines keep the whole rest, pipes included, and turn a literal \n
                // into a newline; no frame runs.
                if (word == "article" || word == "ad") { (word == "ad" ? ads : articles).Add(rest.Replace("\\n", "\n")); continue; }
                // World is tried first, so a world command never advances a frame.
                if (World(word, f)) continue;
                // An unknown word is reported and no frame runs for it.
                if (!Player(word, f)) { Console.WriteLine("?? cannot read: " + line); continue; }
                // Exactly one frame follows each player command; wait runs any further frames
                // itself.
                EngineLoop.Frame(FrameSeconds);
            }
            catch (Exception e) { Console.WriteLine($"?? could not do '{line}': {e.Message}"); }
        }
        return 0;
    }

    /// <summary>
    /// Matches by display name and takes the first match; it throws when there is none.
    /// </summary>
    private static NewAddress Flat(string name) =>
        w.City.addressDictionary.Values.FirstOrDefault(a => a.name == name) ?? throw new ArgumentException("no flat " + name);

    /// <summary>
    /// Gives null when no citizen has that name; each caller decides what that means (lost uses
    /// owner -1, job throws).
    /// </summary>
    private static Human Citizen(string name) => w.City.citizenDirectory.FirstOrDefault(h => h.GetCitizenName() == name);

    /// <summary>
    /// Makes the building on first mention, so naming it in a flat or lost line is enough to create
    /// it.
    /// </summary>
    private static NewBuilding Building(string name)
    {
        var b = w.Buildings.buildingDirectory.FirstOrDefault(x => x.name == name);
        if (b == null) w.Buildings.buildingDirectory.Add(b = new NewBuilding { name = name });
        return b;
    }

    /// <summary>
    /// Prefers an asset of that name that is already loaded and otherwise makes a new one; World is
    /// qualified so it names the type, not the World method below.
    /// </summary>
    private static T Asset<T>(string name) where T : ScriptableObject =>
        Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(a => a.name == name) ?? Example.World.Asset<T>(name);

    /// <summary>
    /// Case-insensitive and trimmed; a name the enum does not define throws.
    /// </summary>
    private static T Enum<T>(string s) where T : struct => System.Enum.Parse<T>(s.Trim(), true);

    /// <summary>Commands that set up or change the world; they take no time.</summary>
    private static bool World(string word, string[] f)
    {
        switch (word)
        {
            // city fields: name | seed | currency.
            case "city": w.City.cityName = f[0]; w.City.seed = f[1]; w.Controls.cityCurrency = f[2]; break;
            case "time": w.Session.gameTime = float.Parse(f[0], Inv); break;
            case "money": w.Gameplay.money = int.Parse(f[0]); break;
            case "flat": AddFlat(f); break;
            case "citizen": AddCitizen(f); break;
            case "job": SetJob(f); break;
            case "disk":
                Asset<SyncDiskPreset>(f[0]);
                w.Upgrades.upgrades.Add(new UpgradesController.Upgrades { upgrade = f[0], state = UpgradesController.SyncDiskState.Installed });
                break;
            // lost fields: preset | owner citizen | building | reward money | SC; an unknown owner
            // is stored as -1.
            case "lost":
                Building(f[2]).lostAndFound.Add(new NewBuilding.LostItem
                    { preset = f[0], ownerID = Citizen(f[1])?.humanID ?? -1, rewardMoney = int.Parse(f[3]), rewardSC = int.Parse(f[4]) });
                break;
            // group fields: preset | group type | weekdays as a comma list | decimal start time |
            // meeting flat.
            case "group":
                Asset<GroupPreset>(f[0]).groupType = Enum<GroupPreset.GroupType>(f[1]);
                w.Groups.groups.Add(new GroupsController.SocialGroup
                {
                    preset = f[0], decimalStartTime = float.Parse(f[3], Inv), meetingPlace = Flat(f[4]).id,
                    weekDays = new(f[2].Split(',').Select(d => Enum<SessionData.WeekDay>(d))),
                });
                break;
            case "paper": PrintPaper(); break;
            // The new case becomes the active one; earlier cases stay in the list.
            case "case":
                var c = new Case { name = f[0] };
                w.Cases.activeCases.Add(c);
                w.Cases.activeCase = c;
                break;
            // Only lists a GUID as installed; nothing is loaded.
            case "plugin": IL2CPPChainloader.Instance.AddInstalled(f[0]); break;
            case "apps": w.SetApps(int.Parse(f[0])); break;
            case "screen": PrintScreen(); break;
            case "game": PrintGame(); break;
            default: return false;
        }
        return true;
    }

    /// <summary>A new flat, or a new price and status for a flat of that name.</summary>
    private static void AddFlat(string[] f)
    {
        // Fields: name | building | district | floor | room count | price | status. For a flat
        // that already exists, only the price and status are used.
        var p = w.Player;
        var a = w.City.addressDictionary.Values.FirstOrDefault(x => x.name == f[0]);
        if (a == null)
        {
            // Ids start at 1 and flats are never removed, so the third flat made gets id 3.
            a = new NewAddress
            {
                id = w.City.addressDictionary.Count + 1, name = f[0], building = Building(f[1]), district = new District { name = f[2] },
                floor = new NewFloor { floor = int.Parse(f[3]) },
            };
            // Adds the given number of rooms plus one null room, so "2" gives three rooms.
            for (int i = 0; i < int.Parse(f[4]); i++) a.rooms.Add(new NewRoom());
            a.rooms.Add(new NewRoom { isNullRoom = true });
            a.residence = new ResidenceController { address = a, preset = w.Apartment };
            a.entrances.Add(new NewNode.NodeAccess { door = new NewDoor { name = f[0] + " door" } });
            var photo = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            // The red channel comes from the id, so each flat's photo differs: id 3 gives red 0.3.
            photo.SetPixel(0, 0, new Color(a.id / 10f, 0.5f, 0.5f));
            a.evidenceEntry = new Evidence { photo = photo };
            w.City.addressDictionary[a.id] = a;
        }
        // Every tie between the player and the flat is undone first, so the status is set from
        // scratch. A status other than sale, owned or home leaves the flat unowned and not for
        // sale.
        a.price = int.Parse(f[5]);
        w.Gameplay.forSale.Remove(a);
        a.owners.Remove(p);
        p.apartmentsOwned.Remove(a);
        p.keyring.Remove(a.entrances[0].door);
        if (p.home == a) p.home = null;
        switch (f[6])
        {
            case "sale": w.Gameplay.forSale.Add(a); break;
            case "owned": case "home":
                a.owners.Add(p);
                p.apartmentsOwned.Add(a);
                p.keyring.Add(a.entrances[0].door);
                // Only home also makes the flat the player's residence; owned only grants
                // ownership and the key.
                if (f[6] == "home") p.SetResidence(a.residence);
                break;
        }
    }

    private static void AddCitizen(string[] f)
    {
        // Splits on the first space only: "Ann de Vries" gives first name "Ann" and surname "de
        // Vries".
        var names = f[0].Split(' ', 2);
        var h = new GameObject(f[0]).AddComponent<Human>();
        // The player is already in the directory, so the first scripted citizen gets id 2.
        h.humanID = w.City.citizenDirectory.Count + 1;
        h.firstName = names[0];
        h.surName = names.Length > 1 ? names[1] : "";
        // The citizen is listed before its keys are read, so a bad key later leaves a half-set
        // citizen in the directory.
        w.City.citizenDirectory.Add(h);
        // Optional field of key=value pairs split on commas. A repeated key makes ToDictionary
        // throw, and a pair without '=' throws on x[1].
        var kv = (f.Length > 1 ? f[1] : "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2)).ToDictionary(x => x[0].Trim(), x => x[1].Trim());
        var d = h.descriptors;
        foreach (var (k, v) in kv)
            switch (k)
            {
                case "gender": h.gender = Enum<Human.Gender>(v); break;
                case "age": h.age = int.Parse(v); break;
                case "height": d.height = Enum<Descriptors.Height>(v); break;
                case "build": d.build = Enum<Descriptors.BuildType>(v); break;
                case "eyes": d.eyeColour = Enum<Descriptors.EyeColour>(v); break;
                case "hair": d.hairType = Enum<Descriptors.HairStyle>(v); break;
                case "haircolour": d.hairColourCategory = Enum<Descriptors.HairColour>(v); break;
                case "shoe": d.shoeSize = int.Parse(v); break;
                case "blood": h.bloodType = Enum<Human.BloodType>(v); break;
                case "home": h.home = Flat(v); h.home.inhabitants.Add(h); break;
                // Handled after the loop, because the job needs the company and its optional name
                // together.
                case "employer": case "job": break;
                default: throw new ArgumentException("unknown key " + k);
            }
        if (kv.TryGetValue("employer", out var employer))
        {
            var company = w.City.companyDirectory.FirstOrDefault(c => c.name == employer);
            // A company is made on first mention and shared by later citizens with the same
            // employer; a missing job name becomes "Staff".
            if (company == null) w.City.companyDirectory.Add(company = new Company { name = employer });
            h.job = new Occupation { employer = company, employee = h, name = kv.GetValueOrDefault("job", "Staff") };
            h.job.preset = Asset<OccupationPreset>(h.job.name);
            company.companyRoster.Add(h.job);
        }
    }

    /// <summary>
    /// Fields: preset | reward | state | notice flat or - | sync disk or - | citizen or - |
    /// optional comma list of lead keys.
    /// </summary>
    private static void SetJob(string[] f)
    {
        // A job is matched by its preset name, so repeating a job line updates that job rather
        // than adding one.
        var job = w.Jobs.allJobsDictionary.Values.FirstOrDefault(j => j.preset.name == f[0]);
        if (job == null)
        {
            job = new SideJob { jobID = w.Jobs.allJobsDictionary.Count + 1, preset = Asset<SideJobPreset>(f[0]) };
            w.Jobs.allJobsDictionary[job.jobID] = job;
        }
        job.reward = int.Parse(f[1]);
        job.accepted = f[2] == "accepted";
        job.failed = f[2] == "failed";
        // waiting maps to Generated, ended and failed to Ended, and any other word (accepted,
        // posted) to PostedJobs.
        job.state = f[2] switch { "waiting" => SideJob.JobState.Generated, "ended" or "failed" => SideJob.JobState.Ended, _ => SideJob.JobState.PostedJobs };
        // The notice carries the job's id as a passed value.
        job.post = f[3] == "-" ? null : new Interactable
        {
            preset = w.Notice, node = new NewNode { gameLocation = Flat(f[3]) }, dds = "Notice: " + f[0],
            pv = new() { new Interactable.Passed(Interactable.PassedVarType.jobID, job.jobID, null) },
        };
        // "-" means none: an empty string for the disk, null for the notice and citizen.
        job.rewardSyncDisk = f[4] == "-" ? "" : f[4];
        // An unknown citizen throws, but the job is already in the dictionary with its earlier
        // fields set.
        job.purp = f[5] == "-" ? null : Citizen(f[5]) ?? throw new ArgumentException("no citizen " + f[5]);
        job.leadKeys = new((f.Length > 6 ? f[6] : "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(k => Enum<Evidence.DataKey>(k)));
    }

    /// <summary>The game prints an edition of the queued articles (three at most) and ads (four at most).</summary>
    private static void PrintPaper()
    {
        // Incremented before any id is built, so the first edition's ids read "paper.1.…".
        editions++;
        // Registers a queued text under a fresh id and returns the id, or "" for an empty slot.
        // With two articles queued: "paper.1.article0", "paper.1.article1" and "".
        string Text(List<string> queue, int i)
        {
            if (i >= queue.Count) return "";
            var id = $"paper.{editions}.{(queue == ads ? "ad" : "article")}{i}";
            Strings.Texts[id] = queue[i];
            return id;
        }
        w.Paper.currentState = new NewspaperController.NewspaperState
        {
            seed = w.City.seed, time = w.Session.gameTime,
            mainArticle = Text(articles, 0), article2 = Text(articles, 1), article3 = Text(articles, 2),
            mainContext = 1, art2Context = 2, art3Context = 3,
            ad1 = Text(ads, 0), ad2 = Text(ads, 1), ad3 = Text(ads, 2), ad4 = Text(ads, 3),
        };
        // Texts beyond three articles or four ads are dropped here, never printed.
        articles.Clear();
        ads.Clear();
        // Called only after the new state is in place.
        w.Paper.UpdateText();
    }

    /// <summary>
    /// Only components that have a button, in the open app; empty when no app is open.
    /// </summary>
    private static IEnumerable<ComputerOSUIComponent> Buttons() =>
        w.Computer.currentApp == null ? Enumerable.Empty<ComputerOSUIComponent>()
            : w.Computer.currentApp.GetComponentsInChildren<ComputerOSUIComponent>().Where(b => b.button != null);

    /// <summary>
    /// First TextMeshPro text below the component, inactive ones included, trimmed; "" if there is
    /// none.
    /// </summary>
    private static string Label(Component c) => c.GetComponentInChildren<TextMeshProUGUI>(true)?.text?.Trim() ?? "";

    /// <summary>
    /// Null when no app is open or the app has no list.
    /// </summary>
    private static ComputerOSMultiSelect List() => w.Computer.currentApp?.GetComponentInChildren<ComputerOSMultiSelect>();

    /// <summary>Commands of the player at the computer; each is followed by one frame.</summary>
    private static bool Player(string word, string[] f)
    {
        // Rejoins the fields, so a label containing pipes is matched with " | " between its parts:
        // "a|b" becomes "a | b".
        var arg = string.Join(" | ", f);
        switch (word)
        {
            case "start": w.Session.startedGame = true; break;
            case "wait":
                // Rounds seconds to frames and runs one fewer, since Main runs the last. wait 1
                // gives 9 here plus 1; wait 0.04 rounds to 0 and still gets Main's one frame.
                for (int i = (int)Math.Round(float.Parse(f[0], Inv) / FrameSeconds); i > 1; i--) EngineLoop.Frame(FrameSeconds);
                break;
            case "sit":
                w.Player.transform.position = w.Seat;
                w.Player.computerInteractable = w.Computer.ic.interactable;
                w.Computer.Boot();
                break;
            case "open":
                // Icons are searched only while the desktop is active; otherwise the icon is
                // reported as missing.
                var icon = w.Computer.desktop.gameObject.activeInHierarchy
                    ? w.Computer.desktop.spawnedIcons.FirstOrDefault(i => i != null && i.iconText.text == arg) : null;
                if (icon == null) Console.WriteLine("?? no desktop icon " + arg);
                else w.Computer.OpenApp(icon.preset);
                break;
            case "pick":
                var opts = List()?.options.Where(o => o != null).ToList() ?? new();
                // Tries an exact match, then a prefix, then a substring: "Ann" picks "Ann Lee" by
                // prefix before "Joanna" by substring.
                var el = opts.FirstOrDefault(o => o.text.text == arg) ?? opts.FirstOrDefault(o => o.text.text.StartsWith(arg))
                    ?? opts.FirstOrDefault(o => o.text.text.Contains(arg));
                if (el == null) Console.WriteLine("?? no line " + arg);
                else el.multiSelect.SetSelected(el);
                break;
            // next and prev do nothing when there is no list.
            case "next": List()?.NextPage(); break;
            case "prev": List()?.PrevPage(); break;
            case "press":
                // The label must match exactly, apart from trimming.
                var b = Buttons().FirstOrDefault(x => Label(x) == arg);
                if (b == null) Console.WriteLine("?? no button " + arg);
                else b.button.onClick.Invoke();
                break;
            case "type":
                // All characters are pressed within the one frame that follows.
                foreach (var ch in arg)
                {
                    // Only children of OnscreenKeyboard count. A space presses the first key whose
                    // label contains "[", and other characters match case-insensitively, so 'a'
                    // presses "A"; a character with no key is reported and skipped.
                    var key = Buttons().FirstOrDefault(x => x.transform.parent.name == "OnscreenKeyboard" &&
                        (ch == ' ' ? Label(x).Contains("[") : string.Equals(Label(x), ch.ToString(), StringComparison.OrdinalIgnoreCase)));
                    if (key == null) Console.WriteLine($"?? no key '{ch}' on screen");
                    else key.button.onClick.Invoke();
                }
                break;
            case "gameprint":
                // Null from the game means the printer is busy.
                var doc = w.Computer.PrintDocument(w.Profile);
                Console.WriteLine(doc == null ? "the printer is busy: nothing printed" : "the game printed " + doc.preset.name);
                break;
            case "take": case "turn":
                var paper = w.Computer.printedDocument;
                // take and turn need a sheet still lying on the printer: not taken and not
                // removed.
                if (paper == null || paper.inInventory != null || paper.rem) { Console.WriteLine("?? nothing on the printer"); break; }
                // The game's physics can tip a sheet lying on the printer; turn does that by hand.
                if (word == "turn") { paper.controller.transform.rotation *= Quaternion.Euler(Offset(f)); break; }
                // Taking hands the sheet to the player and hides its object.
                paper.inInventory = w.Player;
                paper.controller?.gameObject.SetActive(false);
                break;
            // The game's own movement can push the player even while they sit at the computer.
            case "push": w.Player.transform.position += Offset(f); break;
            // With the default seat (4, 0, 3) the player ends at (2.5, 0, 3) and no longer uses
            // the computer.
            case "leave":
                w.Player.computerInteractable = null;
                w.Player.transform.position = w.Seat + new Vector3(-1.5f, 0f, 0f);
                break;
            // setting fields: section | key | value.
            case "setting": EditSetting(f[0], f[1], f[2]); break;
            default: return false;
        }
        return true;
    }

    private static Vector3 Offset(string[] f) => new(float.Parse(f[0], Inv), float.Parse(f[1], Inv), float.Parse(f[2], Inv));

    /// <summary>Changes one line of the plugin's config file, as a text editor would.</summary>
    private static void EditSetting(string section, string key, string value)
    {
        // A missing file throws here, which Main reports.
        var path = Path.Combine(Paths.ConfigPath, "alnotra.sod.lorradexslist.cfg");
        var lines = File.ReadAllLines(path);
        var at = "";
        // at tracks the current section. A line matches when it starts with the key plus a space,
        // so key "Color" never matches "ColorMode = x", and # comment lines never match.
        for (int i = 0; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith("[")) at = t.Trim('[', ']');
            else if (at == section && t.StartsWith(key + " ")) lines[i] = key + " = " + value;
        }
        // An unknown key leaves the file unchanged and gives no error.
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Gives "#RRGGBBAA".
    /// </summary>
    private static string Html(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c);

    private static void PrintScreen()
    {
        Console.WriteLine("== screen ==");
        var app = w.Computer.currentApp;
        if (app == null)
        {
            // With no app open, this prints the desktop's icon labels, or "screen off" when the
            // desktop is inactive.
            Console.WriteLine(w.Computer.desktop.gameObject.activeInHierarchy ? "desktop: " + string.Join(", ", w.Computer.desktop.spawnedIcons.Select(i => i.iconText.text)) : "screen off");
            return;
        }
        var texts = app.GetComponentsInChildren<TextMeshProUGUI>(true);
        // Looks a text up by object name and counts only active ones, so a hidden text gives null.
        string Text(string name) => texts.FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy)?.text;
        Console.WriteLine("title: " + Text("Title"));
        Console.WriteLine("header: " + Text("Search"));
        var list = List();
        if (list != null)
        {
            // page counts from zero, hence the + 1.
            Console.WriteLine($"page {list.page + 1} of {list.Pages}");
            foreach (var o in list.options.Where(o => o != null))
                Console.WriteLine((list.selected == o ? "> " : "  ") + o.text.text);
        }
        var details = Text("LorradexDetails");
        // Continuation lines get nine spaces, the width of "details: ", so they line up under the
        // first.
        if (details != null) Console.WriteLine("details: " + details.Replace("\n", "\n         "));
        // Uses the keyboard's own active flag, not whether its parents are active.
        if (app.transform.Find("OnscreenKeyboard")?.gameObject.activeSelf == true) Console.WriteLine("keyboard: shown");
        // Without the include-inactive flag, only active images count.
        var photo = app.GetComponentsInChildren<UnityEngine.UI.RawImage>().FirstOrDefault();
        Console.WriteLine("photo: " + (photo?.texture != null ? "shown" : "none"));
        // Keyboard keys are left out so the list shows only the app's own buttons.
        Console.WriteLine("buttons: " + string.Join(" ", Buttons().Where(x => x.transform.parent.name != "OnscreenKeyboard").Select(x => "[" + Label(x) + "]")));
        // Expects a "Search" text and an Image on the app root, as World's database builds them;
        // otherwise the exception is reported by Main.
        Console.WriteLine($"colours: header {Html(texts.First(t => t.name == "Search").color)}, background {Html(app.GetComponent<UnityEngine.UI.Image>().color)}");
    }

    private static void PrintGame()
    {
        var p = w.Player;
        var cur = w.Controls.cityCurrency;
        Console.WriteLine("== game ==");
        Console.WriteLine($"money: {cur}{w.Gameplay.money}");
        Console.WriteLine("home: " + (p.home?.name ?? "none"));
        Console.WriteLine("owned: " + string.Join(", ", p.apartmentsOwned.Select(a => a.name)));
        Console.WriteLine("keys: " + string.Join(", ", p.keyring.Select(d => d.name)));
        Console.WriteLine("for sale: " + string.Join(", ", w.Gameplay.forSale.Select(a => a.name)));
        foreach (var j in w.Jobs.allJobsDictionary.Values)
            Console.WriteLine($"job {j.preset.name}: {j.state}{(j.accepted ? ", accepted" : "")}{(j.failed ? ", failed" : "")}");
        var c = w.Cases.activeCase;
        // Each pin shows the evidence's Name custom name, or "?" when it has none.
        Console.WriteLine("case: " + (c == null ? "none" : c.name + string.Concat(c.caseElements.Select(e =>
            $"; pin {e.evidence.customNames.GetValueOrDefault(Evidence.DataKey.Name, "?")} at {e.v}"))));
        var doc = w.Computer.printedDocument;
        // A sheet shows "(removed)" before "(taken)" when both hold.
        Console.WriteLine("printer: " + (doc == null ? "empty" : $"{doc.preset.name}{(doc.rem ? " (removed)" : doc.inInventory != null ? " (taken)" : "")} at {doc.controller?.transform.position}, angles {doc.controller?.transform.eulerAngles}"));
        Console.WriteLine("route: " + (w.Map.playerRoute?.destination.name ?? "none"));
        Console.WriteLine("player: " + p.transform.position + (p.computerInteractable != null ? " at the computer" : ""));
        // Each icon shows its x scale to two decimals.
        Console.WriteLine("icons: " + string.Join(", ", w.Computer.desktop.spawnedIcons.Where(i => i != null)
            .Select(i => $"{i.iconText.text} {i.transform.localScale.x.ToString("0.00", Inv)}")));
    }
}
