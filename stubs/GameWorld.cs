// Stand-in for the game's own world types (its Assembly-CSharp): the session and its clock, the
// city with its addresses, buildings, citizens and companies, the player, money and the property
// market, side jobs, groups, sync disks, evidence and the case board, the map and the newspaper.
// Written from the plugin's calls: each member does its plain work with the values given to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppList = Il2CppSystem.Collections.Generic;

/// <summary>The game's singletons: the last one made is the instance.</summary>
public class HighlanderSingleton<T> : Il2CppSystem.Object where T : HighlanderSingleton<T>
{
    public static T Instance { get; private set; }

    protected HighlanderSingleton() { Instance = (T)this; }
}

public class SessionData : HighlanderSingleton<SessionData>
{
    public enum WeekDay { monday, tuesday, wednesday, thursday, friday, saturday, sunday }

    /// <summary>The calendar's first day, a Monday.</summary>
    private static readonly DateTime FirstDay = new(2024, 1, 1);

    public bool startedGame;
    /// <summary>Hours since the game began.</summary>
    public float gameTime;

    public WeekDay day => (WeekDay)((int)(gameTime / 24f) % 7);
    public float decimalClock => gameTime % 24f;

    public string LongDateString(float time, bool withWeekDay, bool shortWeekDay, bool withDay, bool shortMonth, bool withYear)
    {
        var d = FirstDay.AddDays(Math.Floor(time / 24f));
        var parts = new List<string>();
        if (withWeekDay) parts.Add(d.ToString(shortWeekDay ? "ddd" : "dddd", CultureInfo.InvariantCulture));
        if (withDay) parts.Add(d.Day.ToString(CultureInfo.InvariantCulture));
        parts.Add(d.ToString(shortMonth ? "MMM" : "MMMM", CultureInfo.InvariantCulture));
        if (withYear) parts.Add(d.Year.ToString(CultureInfo.InvariantCulture));
        return string.Join(" ", parts);
    }

    public string CurrentLongDateString(bool withWeekDay, bool shortWeekDay, bool withDay, bool shortMonth, bool withYear,
        bool withTime, bool twelveHour, bool withSeconds)
    {
        var date = LongDateString(gameTime, withWeekDay, shortWeekDay, withDay, shortMonth, withYear);
        if (!withTime) return date;
        var time = TimeString(gameTime, twelveHour);
        if (withSeconds) time += ":" + ((int)(gameTime * 3600f) % 60).ToString("00");
        return date + " " + time;
    }

    public string TimeString(float time, bool twelveHour)
    {
        int minutes = (int)Math.Round((time % 24f) * 60f) % 1440, h = minutes / 60, m = minutes % 60;
        return twelveHour ? $"{(h % 12 == 0 ? 12 : h % 12)}:{m:00}{(h < 12 ? "am" : "pm")}" : $"{h:00}:{m:00}";
    }
}

public class CityData : HighlanderSingleton<CityData>
{
    public string cityName = "";
    public string seed = "";
    public Il2CppList.Dictionary<int, NewAddress> addressDictionary = new();
    public Il2CppList.List<Company> companyDirectory = new();
    public Il2CppList.List<Human> citizenDirectory = new();

    public bool GetHuman(int id, ref Human output, bool includePlayer)
    {
        output = citizenDirectory.FirstOrDefault(h => h != null && h.humanID == id && (includePlayer || h is not Player));
        return output != null;
    }
}

public class CityControls : HighlanderSingleton<CityControls>
{
    public string cityCurrency = "$";
}

public class CityBuildings : HighlanderSingleton<CityBuildings>
{
    public Il2CppList.List<NewBuilding> buildingDirectory = new();
}

public class GameplayController : HighlanderSingleton<GameplayController>
{
    public int money;
    public Il2CppList.List<NewAddress> forSale = new();

    public void AddMoney(int amount, bool notify, string reason) => money += amount;
}

public class PlayerApartmentController : HighlanderSingleton<PlayerApartmentController>
{
    /// <summary>The flat becomes the player's, with its keys, and leaves the market.</summary>
    public void BuyNewResidence(ResidenceController residence)
    {
        var p = Player.Instance;
        var a = residence.address;
        if (!a.owners.Contains(p)) a.owners.Add(p);
        if (!p.apartmentsOwned.Contains(a)) p.apartmentsOwned.Add(a);
        foreach (var en in a.entrances) if (en.door != null && !p.keyring.Contains(en.door)) p.keyring.Add(en.door);
        GameplayController.Instance.forSale.Remove(a);
    }
}

public class NewGameLocation : Il2CppSystem.Object
{
    public string name = "";
    public Evidence evidenceEntry;

    public virtual NewAddress thisAsAddress => null;
}

public class NewAddress : NewGameLocation
{
    public int id;
    public int price;
    public NewBuilding building;
    public District district;
    public NewFloor floor;
    public Il2CppList.List<NewRoom> rooms = new();
    public ResidenceController residence;
    public Il2CppList.List<Human> owners = new();
    public Il2CppList.List<Human> inhabitants = new();
    public Il2CppList.List<NewNode.NodeAccess> entrances = new();

    public override NewAddress thisAsAddress => this;

    public int GetPrice() => price;
    public void RemoveOwner(Human h) => owners.Remove(h);
    public void RemoveInhabitant(Human h) => inhabitants.Remove(h);
}

public class NewBuilding : Il2CppSystem.Object
{
    public class LostItem : Il2CppSystem.Object
    {
        public string preset = "";
        public int ownerID;
        public int rewardMoney;
        public int rewardSC;
    }

    public string name = "";
    public Il2CppList.List<LostItem> lostAndFound = new();
}

public class District : Il2CppSystem.Object { public string name = ""; }
public class NewFloor : Il2CppSystem.Object { public int floor; }
public class NewRoom : Il2CppSystem.Object { public bool isNullRoom; }
public class NewDoor : Il2CppSystem.Object { public string name = ""; }

public class NewNode : Il2CppSystem.Object
{
    public class NodeAccess : Il2CppSystem.Object { public NewDoor door; }

    public NewGameLocation gameLocation;
}

public class AddressPreset : ScriptableObject { }

public class ResidencePreset : ScriptableObject
{
    public bool enableForSale;
}

public class ResidenceController : Il2CppSystem.Object
{
    public NewAddress address;
    public ResidencePreset preset;
}

public class CitizenBehaviour : MonoBehaviour
{
    /// <summary>Puts on the market each unowned residence whose preset allows sale.</summary>
    public void UpdateForSale()
    {
        var market = GameplayController.Instance.forSale;
        foreach (var a in CityData.Instance.addressDictionary.Values)
            if (a.residence?.preset != null && a.residence.preset.enableForSale && a.owners.Count == 0 && !market.Contains(a))
                market.Add(a);
    }
}

public class Descriptors : Il2CppSystem.Object
{
    public enum Height { veryShort, hShort, hAverage, hTall, veryTall }
    public enum BuildType { skinny, average, overweight, muscular }
    public enum EyeColour { blueEyes, brownEyes, greenEyes, greyEyes }
    public enum HairStyle { bald, shortHair, longHair }
    public enum HairColour { black, brown, blonde, red, grey }

    public Height height = Height.hAverage;
    public BuildType build = BuildType.average;
    public EyeColour eyeColour;
    public HairStyle hairType = HairStyle.shortHair;
    public HairColour hairColourCategory;
    public int shoeSize = 9;
}

public class Human : MonoBehaviour
{
    public enum Gender { male, female, nonBinary }
    public enum BloodType { Apos, Aneg, Bpos, Bneg, Opos, Oneg, ABpos, ABneg }
    public enum AgeGroup { youngAdult, adult, middleAged, old }

    public int humanID;
    public string firstName = "", surName = "";
    public int age = 30;
    public Gender gender;
    public BloodType bloodType;
    public Descriptors descriptors = new();
    public NewAddress home;
    public Occupation job;

    public string GetCitizenName() => (firstName + " " + surName).Trim();
    public int GetAge() => age;
    public AgeGroup GetAgeGroup() => age < 30 ? AgeGroup.youngAdult : age < 45 ? AgeGroup.adult : age < 65 ? AgeGroup.middleAged : AgeGroup.old;
}

public class Player : Human
{
    public static Player Instance { get; private set; }

    public Il2CppList.List<NewAddress> apartmentsOwned = new();
    public Il2CppList.List<NewDoor> keyring = new();
    /// <summary>The computer the player sits at, or null.</summary>
    public Interactable computerInteractable;

    public Player() { Instance = this; }

    /// <summary>The residence becomes the player's home.</summary>
    public void SetResidence(ResidenceController residence)
    {
        home?.inhabitants.Remove(this);
        home = residence.address;
        if (!home.inhabitants.Contains(this)) home.inhabitants.Add(this);
    }

    public void RemoveFromKeyring(NewDoor door) => keyring.Remove(door);
}

public class Company : Il2CppSystem.Object
{
    public string name = "";
    public Il2CppList.List<Occupation> companyRoster = new();
    public NewGameLocation placeOfBusiness;
    public NewAddress address;
}

public class OccupationPreset : ScriptableObject { }

public class Occupation : Il2CppSystem.Object
{
    public string name = "";
    public Company employer;
    public OccupationPreset preset;
    public Human employee;
    public float salary;
    public string salaryString = "";
    public float startTimeDecimalHour, endTimeDecialHour;
}

public class GroupPreset : ScriptableObject
{
    public enum GroupType { Cult, Social }

    public GroupType groupType;
}

public class GroupsController : HighlanderSingleton<GroupsController>
{
    public class SocialGroup : Il2CppSystem.Object
    {
        public string preset = "";
        /// <summary>The id of the address the group meets at.</summary>
        public int meetingPlace;
        public Il2CppList.List<SessionData.WeekDay> weekDays = new();
        public float decimalStartTime;
    }

    public Il2CppList.List<SocialGroup> groups = new();
}

public class SyncDiskPreset : ScriptableObject { }

public class UpgradesController : HighlanderSingleton<UpgradesController>
{
    public enum SyncDiskState { NotAcquired, Installed }

    public class Upgrades : Il2CppSystem.Object
    {
        public string upgrade = "";
        public SyncDiskState state;
        public SyncDiskPreset preset;

        /// <summary>Finds the preset by the upgrade's name, as a loaded save keeps only the name.</summary>
        public SyncDiskPreset GetPreset() => Resources.FindObjectsOfTypeAll<SyncDiskPreset>().FirstOrDefault(p => p.name == upgrade);
    }

    public Il2CppList.List<Upgrades> upgrades = new();
}

public class SideJobPreset : ScriptableObject { }

public class SideJob : Il2CppSystem.Object
{
    public enum JobState { Generated, PostedJobs, Ended }

    public int jobID;
    public SideJobPreset preset;
    public JobState state;
    public bool accepted, failed;
    public int reward;
    public string rewardSyncDisk = "";
    /// <summary>The notice on a wall that posts the job.</summary>
    public Interactable post;
    /// <summary>The job's target.</summary>
    public Human purp;
    public Il2CppList.List<Evidence.DataKey> leadKeys = new();

    public void AcceptJob() => accepted = true;
}

public class SideJobController : HighlanderSingleton<SideJobController>
{
    public Il2CppList.Dictionary<int, SideJob> allJobsDictionary = new();
}

public class Toolbox : HighlanderSingleton<Toolbox>
{
    public Il2CppList.List<Evidence.DataKey> allDataKeys = new(Enum.GetValues<Evidence.DataKey>());
}

public class Evidence : Il2CppSystem.Object
{
    public enum DataKey
    {
        Name, Location, Address, gender, age, age_preset, height, heightClue, build, eyeColor, hairColour,
        shoeSize, shoeSizeID, bloodType, firstNameLetter, firstname_bool, FullName_bool, homeAddress, employer, job
    }

    public enum Discovery { UnlockedPhoto }

    public readonly Il2CppList.List<Discovery> discovered = new();
    public readonly Il2CppList.Dictionary<DataKey, string> customNames = new();
    /// <summary>The picture the evidence shows once its photo is unlocked.</summary>
    public Texture2D photo;

    public void AddDiscovery(Discovery d) { if (!discovered.Contains(d)) discovered.Add(d); }
    public void AddOrSetCustomName(DataKey key, string name) => customNames[key] = name;
    public Texture2D GetPhoto(Il2CppList.List<DataKey> keys) => photo;

    /// <summary>The element on a case board that shows this evidence with these keys, or null.</summary>
    public Case.CaseElement GetPinned(Il2CppList.List<DataKey> keys) =>
        CasePanelController.Instance?.activeCases.SelectMany(c => c.caseElements)
            .FirstOrDefault(e => e.evidence == this && e.dataKeys.SequenceEqual(keys));
}

public class Case : Il2CppSystem.Object
{
    public class CaseElement : Il2CppSystem.Object
    {
        public Evidence evidence;
        public Il2CppList.List<Evidence.DataKey> dataKeys = new();
        /// <summary>Where the element sits on the board.</summary>
        public Vector2 v;
    }

    public string name = "";
    public Il2CppList.List<CaseElement> caseElements = new();
}

public class CasePanelController : HighlanderSingleton<CasePanelController>
{
    public Case activeCase;
    public Il2CppList.List<Case> activeCases = new();

    public void PinToCasePanel(Case c, Evidence evidence, Il2CppList.List<Evidence.DataKey> keys, bool openBoard, Vector2 position, bool fromTutorial) =>
        c.caseElements.Add(new Case.CaseElement { evidence = evidence, dataKeys = new(keys), v = position });
}

public class MapController : HighlanderSingleton<MapController>
{
    public class PlayerRoute : Il2CppSystem.Object { public NewGameLocation destination; }

    public PlayerRoute playerRoute;

    public void PlotPlayerRoute(NewAddress address) => PlotPlayerRoute((NewGameLocation)address);
    public void PlotPlayerRoute(NewGameLocation location) => playerRoute = new PlayerRoute { destination = location };
}

public static class Strings
{
    /// <summary>The game's texts by id.</summary>
    public static readonly Dictionary<string, string> Texts = new();

    public static string GetTextForComponent(string id, object dataObject, Human citizen, Human other, string lineBreaks) =>
        Texts.TryGetValue(id, out var text) ? text.Replace("\n", lineBreaks) : "";
}

public class NewspaperController : HighlanderSingleton<NewspaperController>
{
    public class NewspaperState : Il2CppSystem.Object
    {
        public string seed = "";
        public float time;
        public string mainArticle = "", article2 = "", article3 = "";
        public int mainContext, art2Context, art3Context;
        public string ad1 = "", ad2 = "", ad3 = "", ad4 = "";
        public int ad1Context, ad2Context, ad3Context, ad4Context;
    }

    public NewspaperState currentState;
    /// <summary>The paper as it is printed, one text after the other.</summary>
    public string pageText = "";

    /// <summary>The object a text's placeholders are filled from: here the city.</summary>
    public object GetContextObject(int context, string seed) => CityData.Instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText()
    {
        var s = currentState;
        pageText = string.Join("\n\n", new[] { s.mainArticle, s.article2, s.article3, s.ad1, s.ad2, s.ad3, s.ad4 }
            .Where(id => id.Length > 0).Select(id => Strings.GetTextForComponent(id, GetContextObject(0, s.seed), null, null, "\n")));
    }
}
