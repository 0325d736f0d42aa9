using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace Example;

/// <summary>
/// The stand-in game as it is when a save has loaded: its singletons, its assets (the citizen
/// database app, the other apps, the cruncher presets, the printed papers) and the scene with the
/// player at one cruncher.
/// </summary>
internal sealed class World
{
    /// <summary>
    /// Screen is the background and Text the text colour; buttons swap them, with a Text-coloured
    /// face and a Screen-coloured label.
    /// </summary>
    internal static readonly Color Screen = new(0.04f, 0.16f, 0.10f), Text = new(0.30f, 0.90f, 0.50f);
    /// <summary>
    /// Order matters: SetApps takes the first n, so the default of 6 ends at Mail and Calendar
    /// onward appear only with 7 or more.
    /// </summary>
    private static readonly string[] AppNames = { "CitizenDatabase", "SalesRecords", "Messages", "FloorPlans", "EmployeeRecords", "Mail", "Calendar", "Notes", "Music", "Weather" };

    /// <summary>
    /// Field initialisers run before the constructor body, so all of these exist when the scene is
    /// built.
    /// </summary>
    internal readonly SessionData Session = new();
    internal readonly CityData City = new() { cityName = "Example", seed = "1" };
    internal readonly CityControls Controls = new();
    internal readonly CityBuildings Buildings = new();
    internal readonly GameplayController Gameplay = new();
    internal readonly SideJobController Jobs = new();
    internal readonly CasePanelController Cases = new();
    internal readonly MapController Map = new();
    internal readonly GroupsController Groups = new();
    internal readonly UpgradesController Upgrades = new();
    internal readonly NewspaperController Paper = new();
    internal readonly InteriorControls Interior = new();
    /// <summary>
    /// Every flat made by Program gets this one residence preset.
    /// </summary>
    internal readonly ResidencePreset Apartment = Asset<ResidencePreset>("Apartment");
    internal readonly InteractablePreset Notice = Asset<InteractablePreset>("JobNotice");
    internal readonly InteractablePreset Profile = Asset<InteractablePreset>("CitizenProfile");
    /// <summary>
    /// Lets SetApps tell the game's own apps from any others in a cruncher's list.
    /// </summary>
    internal readonly List<CruncherAppPreset> GameApps = new();
    /// <summary>
    /// Crunchers[0] is the preset of the computer in the scene.
    /// </summary>
    internal readonly List<InteractablePreset> Crunchers = new();
    internal Player Player;
    internal ComputerController Computer;
    /// <summary>
    /// Program moves the player here for sit and measures leave from it.
    /// </summary>
    internal Vector3 Seat = new(4f, 0f, 3f);

    internal World()
    {
        _ = new PlayerApartmentController();
        _ = new Toolbox();
        _ = new InteractableCreator();
        Interior.saleNote = Asset<InteractablePreset>("SaleNote");
        new GameObject("Citizens").AddComponent<CitizenBehaviour>();

        var database = DatabaseContent();
        // One inactive content object shared by every app but the database.
        var plain = new GameObject("AppContent");
        plain.SetActive(false);
        plain.AddComponent<RectTransform>();
        plain.AddComponent<CruncherAppContent>();
        foreach (var name in AppNames)
        {
            var app = Asset<CruncherAppPreset>(name);
            app.appContent.Add(name == "CitizenDatabase" ? database : plain);
            // Only EmployeeRecords is marked company-only.
            app.companyOnly = name == "EmployeeRecords";
            GameApps.Add(app);
        }
        foreach (var name in new[] { "Cruncher", "OfficeCruncher" })
            Crunchers.Add(Asset<InteractablePreset>(name));
        SetApps(6);

        var body = new GameObject("Player");
        Player = body.AddComponent<Player>();
        Player.firstName = "The";
        Player.surName = "Player";
        body.AddComponent<CharacterController>();
        // Being in the directory makes the player take id 1 ahead of scripted citizens.
        City.citizenDirectory.Add(Player);
        // Last, because the cruncher's interactable needs Crunchers[0].
        Computer = MakeCruncher();
    }

    /// <summary>
    /// Always a new instance, unlike Program's Asset, which first looks among loaded assets; the
    /// type needs a public parameterless constructor.
    /// </summary>
    internal static T Asset<T>(string name) where T : ScriptableObject
    {
        var asset = (T)Activator.CreateInstance(typeof(T));
        asset.name = name;
        return asset;
    }

    /// <summary>Each cruncher offers the first n of the game's own apps, keeping the plugin's where they stand.</summary>
    internal void SetApps(int n)
    {
        // Remembers each entry that is not a game app with its index, refills the list with the
        // first n game apps, then puts the others back at their old index, clamped to the end. [A,
        // B, P, C] with n = 1 gives [A] and then [A, P].
        foreach (var c in Crunchers)
        {
            // A cruncher without a list gets an empty one first.
            var list = c.additionalApps ??= new Il2CppList.List<CruncherAppPreset>();
            var added = list.Select((a, i) => (a, i)).Where(x => !GameApps.Contains(x.a)).ToList();
            list.Clear();
            list.AddRange(GameApps.Take(n));
            foreach (var (a, i) in added) list.Insert(Math.Min(i, list.Count), a);
        }
    }

    private static GameObject Ui(string name, Transform parent, Vector2 size, Vector2 at)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        // false keeps the given local size and position; a null parent leaves the object at the
        // root.
        rt.SetParent(parent, false);
        rt.sizeDelta = size;
        rt.anchoredPosition = at;
        return go;
    }

    private static TextMeshProUGUI Label(string name, Transform parent, string text, float size, Vector2 box, Vector2 at)
    {
        var t = Ui(name, parent, box, at).AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.color = Text;
        return t;
    }

    private static ComputerOSUIComponent Button(string name, Transform parent, string text, Vector2 at)
    {
        var go = Ui(name, parent, new Vector2(100f, 30f), at);
        go.AddComponent<Image>().color = Text;
        var ui = go.AddComponent<ComputerOSUIComponent>();
        ui.button = go.AddComponent<Button>();
        Label("Text", go.transform, text, 24f, new Vector2(100f, 30f), Vector2.zero).color = Screen;
        return ui;
    }

    /// <summary>The citizen database: title, search line, list, Exit and Print buttons and the on-screen keyboard.</summary>
    private static GameObject DatabaseContent()
    {
        var root = new GameObject("DatabaseApp");
        root.SetActive(false);
        root.AddComponent<RectTransform>().sizeDelta = new Vector2(800f, 600f);
        root.AddComponent<Image>().color = Screen;
        var db = root.AddComponent<DatabaseApp>();
        // The names "Title" and "Search" are the ones Program's screen printout looks up.
        db.titleText = Label("Title", root.transform, "Citizen Database", 40f, new Vector2(600f, 50f), new Vector2(0f, 270f));
        db.searchText = Label("Search", root.transform, "Search citizens", 36f, new Vector2(700f, 40f), new Vector2(0f, 220f));

        var list = Ui("List", root.transform, new Vector2(700f, 200f), new Vector2(0f, 90f)).AddComponent<ComputerOSMultiSelect>();
        list.elementParent = Ui("Elements", list.transform, new Vector2(700f, 200f), Vector2.zero).GetComponent<RectTransform>();
        // Inactive and unparented; the list is given it as its element prefab.
        var element = Ui("Element", null, new Vector2(700f, 40f), Vector2.zero);
        element.SetActive(false);
        element.AddComponent<Button>();
        var el = element.AddComponent<ComputerOSMultiSelectElement>();
        el.text = Label("Text", element.transform, "", 28f, new Vector2(700f, 40f), Vector2.zero);
        list.elementPrefab = element;

        Button("Exit", root.transform, "Exit", new Vector2(340f, -270f));
        Button("PrintButton", root.transform, "Print", new Vector2(-340f, -270f));
        var keyboard = Ui("OnscreenKeyboard", root.transform, new Vector2(700f, 250f), new Vector2(0f, -110f));
        // 26 letters, 10 digits, then [SPACE], < and Enter: 39 keys.
        var keys = "QWERTYUIOPASDFGHJKLZXCVBNM1234567890".Select(c => c.ToString()).Concat(new[] { "[SPACE]", "<", "Enter" }).ToList();
        // Ten keys to a row, 70 apart from x = -315, with rows 50 apart from y = 100. D (index 12)
        // sits at (-175, 50), and [SPACE] (index 36) at (105, -50).
        for (int i = 0; i < keys.Count; i++)
            Button("Key" + keys[i], keyboard.transform, keys[i], new Vector2(-315f + i % 10 * 70f, 100f - i / 10 * 50f));
        return root;
    }

    /// <summary>A cruncher on a desk, turned to face the room, with its printer, screen and desktop.</summary>
    private ComputerController MakeCruncher()
    {
        var go = new GameObject("Cruncher");
        go.transform.position = new Vector3(5f, 0.8f, 3f);
        // Turned 90 degrees about y; the seat at (4, 0, 3) is one unit below it on x.
        go.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        var cc = go.AddComponent<ComputerController>();
        cc.ic = go.AddComponent<InteractableController>();
        cc.ic.interactable = new Interactable { preset = Crunchers[0], controller = cc.ic, wPos = go.transform.position };
        cc.printerParent = new GameObject("Printer").transform;
        cc.printerParent.SetParent(go.transform, false);
        // Half a unit along the cruncher's own x axis.
        cc.printerParent.localPosition = new Vector3(0.5f, 0f, 0f);
        cc.appParent = Ui("Screen", go.transform, new Vector2(800f, 600f), Vector2.zero).GetComponent<RectTransform>();

        var desktop = Ui("Desktop", cc.appParent, new Vector2(800f, 600f), Vector2.zero);
        cc.desktop = desktop.AddComponent<DesktopApp>();
        var icons = Ui("Icons", desktop.transform, new Vector2(800f, 600f), Vector2.zero);
        var grid = icons.AddComponent<GridLayoutGroup>();
        // Four columns of 120-unit cells with 20 units between them.
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 4;
        grid.cellSize = new Vector2(120f, 120f);
        grid.spacing = new Vector2(20f, 20f);
        cc.desktop.iconParent = icons.GetComponent<RectTransform>();
        // The desktop's icon prefab, kept inactive and unparented.
        var icon = Ui("Icon", null, new Vector2(120f, 120f), Vector2.zero);
        icon.SetActive(false);
        var dic = icon.AddComponent<DesktopIconController>();
        dic.icon = icon.AddComponent<Image>();
        dic.iconText = Label("Label", icon.transform, "", 20f, new Vector2(120f, 24f), new Vector2(0f, -60f));
        cc.desktop.iconPrefab = icon;
        return cc;
    }
}
