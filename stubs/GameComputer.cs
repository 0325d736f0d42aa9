// Stand-in for the game's objects and in-game computers (its Assembly-CSharp): interactable
// objects and their creator, the computer with its desktop, apps and printer, the app presets,
// the citizen-database app and the computer's list, button and icon components. Written from the
// plugin's calls: each member does its plain work with the values given to it.
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppList = Il2CppSystem.Collections.Generic;

public class InteractablePreset : ScriptableObject
{
    /// <summary>The apps a computer of this kind offers.</summary>
    public Il2CppList.List<CruncherAppPreset> additionalApps;
}

public class Interactable : Il2CppSystem.Object
{
    public enum PassedVarType { addressID, jobID }

    public class Passed : Il2CppSystem.Object
    {
        public PassedVarType varType;
        public float value;
        public string str;

        public Passed(PassedVarType varType, float value, string str) { this.varType = varType; this.value = value; this.str = str; }
    }

    public InteractablePreset preset;
    public Human belongsTo, writer, reciever;
    public Il2CppList.List<Passed> pv = new();
    public object objectRef;
    public string dds = "";
    public NewNode node;
    public Vector3 wPos, wEuler;
    public InteractableController controller;
    /// <summary>Who carries it, or null while it lies in the world.</summary>
    public Human inInventory;
    /// <summary>Removed from the world.</summary>
    public bool rem;

    public void SafeDelete(bool removeFromSave)
    {
        rem = true;
        if (controller != null) Object.Destroy(controller.gameObject);
    }
}

public class InteractableController : MonoBehaviour
{
    public Interactable interactable;
}

public class InteractableCreator : HighlanderSingleton<InteractableCreator>
{
    /// <summary>Makes an object in the world at the place and angles given.</summary>
    public Interactable CreateWorldInteractable(InteractablePreset preset, Human belongsTo, Human writer, Human receiver,
        Vector3 worldPos, Vector3 worldEuler, Il2CppList.List<Interactable.Passed> passedVars, object passedObject, string ddsOverride)
    {
        var made = new Interactable
        {
            preset = preset, belongsTo = belongsTo, writer = writer, reciever = receiver, wPos = worldPos, wEuler = worldEuler,
            pv = passedVars ?? new(), objectRef = passedObject, dds = ddsOverride ?? "",
        };
        var go = new GameObject(preset.name);
        go.transform.position = worldPos;
        go.transform.rotation = Quaternion.Euler(worldEuler);
        made.controller = go.AddComponent<InteractableController>();
        made.controller.interactable = made;
        return made;
    }
}

public class InteriorControls : HighlanderSingleton<InteriorControls>
{
    /// <summary>The note that a flat is for sale.</summary>
    public InteractablePreset saleNote;
}

public class CruncherAppPreset : ScriptableObject
{
    public class AppAccess : Il2CppSystem.Object { }

    public Il2CppList.List<GameObject> appContent = new();
    public Sprite desktopIcon;
    public bool alwaysInstalled, companyOnly, onlyIfOwner, onlyIfResidential, salesRecordsOnly, onlyIfCorporateSabotageSkill;
    public Il2CppList.List<AppAccess> installationConditions = new();
    public Il2CppList.List<AddressPreset> onlyInAddresses = new();
}

public class CruncherAppContent : MonoBehaviour
{
    public ComputerController controller;

    public CruncherAppContent() { }
    public CruncherAppContent(System.IntPtr pointer) : base(pointer) { }

    public virtual void Setup(ComputerController cc)
    {
        controller = cc;
        OnSetup();
    }

    public virtual void OnSetup() { }
}

public class DatabaseApp : CruncherAppContent
{
    public TextMeshProUGUI titleText, searchText;
}

public class ComputerOSUIComponent : MonoBehaviour
{
    public Button button;
}

public class ComputerOSMultiSelect : MonoBehaviour
{
    public class OSMultiOption : Il2CppSystem.Object
    {
        public string text = "";
    }

    public RectTransform elementParent;
    public GameObject elementPrefab;
    public bool usePages;
    public int maxPerPage = 6;
    public int page;
    public Il2CppList.List<OSMultiOption> allOptions = new();
    /// <summary>The lines drawn on the current page.</summary>
    public Il2CppList.List<ComputerOSMultiSelectElement> options = new();
    public ComputerOSMultiSelectElement selected;

    /// <summary>Takes new lines, with nothing selected, and draws them.</summary>
    public void UpdateElements(Il2CppList.List<OSMultiOption> newOptions)
    {
        allOptions = newOptions;
        selected = null;
        SpawnList();
    }

    public int Pages => usePages ? System.Math.Max(1, (allOptions.Count + maxPerPage - 1) / maxPerPage) : 1;

    /// <summary>Draws the lines of the current page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnList()
    {
        foreach (var old in options) if (old != null) Object.Destroy(old.gameObject);
        options.Clear();
        page = System.Math.Clamp(page, 0, Pages - 1);
        var shown = usePages ? allOptions.Skip(page * maxPerPage).Take(maxPerPage) : allOptions;
        foreach (var option in shown)
        {
            var go = Object.Instantiate(elementPrefab, elementParent);
            go.SetActive(true);
            var el = go.GetComponent<ComputerOSMultiSelectElement>();
            el.option = option;
            el.multiSelect = this;
            el.text.text = option.text;
            options.Add(el);
        }
    }

    public void SetSelected(ComputerOSMultiSelectElement element) => selected = element;

    public void NextPage() { if (page < Pages - 1) { page++; SpawnList(); } }
    public void PrevPage() { if (page > 0) { page--; SpawnList(); } }
}

public class ComputerOSMultiSelectElement : MonoBehaviour
{
    public ComputerOSMultiSelect.OSMultiOption option;
    public ComputerOSMultiSelect multiSelect;
    public TextMeshProUGUI text;
}

public class DesktopIconController : MonoBehaviour
{
    public CruncherAppPreset preset;
    public DesktopApp desktop;
    public TextMeshProUGUI iconText;
    public Image icon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(CruncherAppPreset newPreset, DesktopApp newDesktop)
    {
        preset = newPreset;
        desktop = newDesktop;
        iconText.text = newPreset.name;
        icon.sprite = newPreset.desktopIcon;
    }
}

public class DesktopApp : MonoBehaviour
{
    public GameObject iconPrefab;
    public RectTransform iconParent;
    public Il2CppList.List<DesktopIconController> spawnedIcons = new();

    /// <summary>An icon for each app.</summary>
    public void SpawnIcons(Il2CppList.List<CruncherAppPreset> apps)
    {
        foreach (var old in spawnedIcons) if (old != null) Object.Destroy(old.gameObject);
        spawnedIcons.Clear();
        foreach (var app in apps)
        {
            var go = Object.Instantiate(iconPrefab, iconParent);
            go.SetActive(true);
            var icon = go.GetComponent<DesktopIconController>();
            spawnedIcons.Add(icon);
            icon.Setup(app, this);
        }
    }
}

public class ComputerController : MonoBehaviour
{
    public InteractableController ic;
    public Transform printerParent;
    public Interactable printedDocument;
    public float printTimer;
    public DesktopApp desktop;
    /// <summary>Where an open app sits on the screen.</summary>
    public RectTransform appParent;
    public CruncherAppContent currentApp;

    /// <summary>Turns the screen on: the desktop shows an icon for each app of this computer.</summary>
    public void Boot()
    {
        desktop.gameObject.SetActive(currentApp == null);
        desktop.SpawnIcons(ic.interactable.preset.additionalApps);
    }

    /// <summary>Opens a copy of the app's content in place of the desktop and sets it up.</summary>
    public void OpenApp(CruncherAppPreset app)
    {
        if (currentApp != null) OnAppExit();
        var go = Object.Instantiate(app.appContent[0], appParent);
        go.SetActive(true);
        desktop.gameObject.SetActive(false);
        currentApp = go.GetComponent<CruncherAppContent>();
        currentApp.Setup(this);
    }

    public void OnAppExit()
    {
        if (currentApp != null) Object.Destroy(currentApp.gameObject);
        currentApp = null;
        desktop.gameObject.SetActive(true);
    }

    /// <summary>
    /// A document from one of the computer's own apps comes out at the printer. The printer holds
    /// one sheet: while one still lies on it, nothing is printed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Interactable PrintDocument(InteractablePreset document)
    {
        var lying = printedDocument;
        if (lying != null && lying.inInventory == null && !lying.rem) return null;
        var made = InteractableCreator.Instance.CreateWorldInteractable(document, null, null, null,
            printerParent.position, printerParent.eulerAngles, null, null, "");
        printedDocument = made;
        printTimer = 1f;
        return made;
    }
}
