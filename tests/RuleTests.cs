/*
 * Three xUnit tests call the plugin's rules directly. The first checks Theme.Map on fixed colours.
 * The second patches ComputerOSMultiSelect.SpawnList with OwnCruncherFix and with a probe prefix
 * that records how many flats the player owns when the spawn runs, and that can be made to throw.
 * The third registers a desktop with no grid and runs FitDesktops twice through reflection.
 */
using HarmonyLib;
using SoDLorradexslist;
using UnityEngine;

namespace Tests;

/// <summary>Rules called directly in the plugin's code: the colour floor, the player's flats
/// kept out of our lists and the fitting of a desktop with no grid.</summary>
public class RuleTests
{
    /// <summary>
    /// Relative luminance with the Rec. 709 weights, used to prove that a mapping never darkens a
    /// colour.
    /// </summary>
    private static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

    [Fact]
    public void ColourMappingKeepsNeutralsAndNeverGoesDarker()
    {
        // A near-neutral grey must pass through Red unchanged, while White flattens even a
        // saturated green to a fixed light grey.
        var grey = new Color(0.5f, 0.52f, 0.5f);
        Assert.Equal(grey, Theme.Map(grey, Theme.Colour.Red));
        Assert.Equal(new Color(0.9f, 0.9f, 0.9f), Theme.Map(new Color(0.3f, 0.9f, 0.5f), Theme.Colour.White));
        foreach (var theme in new[] { Theme.Colour.Red, Theme.Colour.Amber, Theme.Colour.Violet, Theme.Colour.Blue })
            foreach (var c in new[] { new Color(0f, 0f, 1f), new Color(0.3f, 0.9f, 0.5f), new Color(0.04f, 0.16f, 0.1f), new Color(1f, 0.9f, 0.1f) })
            {
                var m = Theme.Map(c, theme);
                // The 0.001 of slack absorbs float rounding in the mapping.
                Assert.True(Lum(m) >= Lum(c) - 0.001f, $"{theme} made {c.r},{c.g},{c.b} darker");
                Color.RGBToHSV(m, out _, out var s, out _);
                // Saturation above 0.05 means the mapped colour still has a hue and has not turned
                // grey.
                Assert.True(s > 0.05f, $"{theme} lost the hue of {c.r},{c.g},{c.b}");
            }
    }

    /// <summary>
    /// Added as a prefix at Priority.Low, so it runs after prefixes of default priority and sees
    /// the flats as they have left them.
    /// </summary>
    private static class Probe
    {
        /// <summary>
        /// Stays -1 until the first spawn, so a probe that never ran fails the count checks.
        /// </summary>
        internal static int Owned = -1;
        internal static bool Fail;

        internal static void Prefix()
        {
            Owned = Player.Instance.apartmentsOwned.Count;
            // Throws after recording, to check that the flats are restored when a spawn fails.
            if (Fail) throw new InvalidOperationException("spawn failed");
        }
    }

    [Fact]
    public void PlayersFlatsAreOutWhileOurListSpawnsAndAlwaysComeBack()
    {
        var player = new GameObject("Player").AddComponent<Player>();
        player.apartmentsOwned.Add(new NewAddress { name = "Flat 7" });
        player.apartmentsOwned.Add(new NewAddress { name = "Flat 9" });
        var app = new GameObject("Lorradexslist");
        app.AddComponent<LorradexApp>();
        var ours = new GameObject("List");
        ours.transform.SetParent(app.transform);
        var theGames = new GameObject("List").AddComponent<ComputerOSMultiSelect>();

        // Every patch is made under this id, and the finally block removes them all so later tests
        // see unpatched methods.
        var harmony = new Harmony("tests.owncruncherfix");
        harmony.PatchAll(typeof(OwnCruncherFix));
        harmony.Patch(AccessTools.Method(typeof(ComputerOSMultiSelect), nameof(ComputerOSMultiSelect.SpawnList)),
            prefix: new HarmonyMethod(typeof(Probe), nameof(Probe.Prefix)) { priority = Priority.Low });
        try
        {
            // This list sits under the LorradexApp object, so the probe should see no flats, and
            // both should return afterwards in their first order.
            ours.AddComponent<ComputerOSMultiSelect>().SpawnList();
            Assert.Equal(0, Probe.Owned);
            Assert.Equal(new[] { "Flat 7", "Flat 9" }, player.apartmentsOwned.Select(a => a.name));

            Probe.Fail = true;
            // Even when a prefix throws, both flats must be back.
            Assert.Throws<InvalidOperationException>(() => ours.GetComponent<ComputerOSMultiSelect>().SpawnList());
            Assert.Equal(2, player.apartmentsOwned.Count);

            Probe.Fail = false;
            // The game's list has no LorradexApp parent, so its spawn sees both flats.
            theGames.SpawnList();
            Assert.Equal(2, Probe.Owned);
        }
        finally { harmony.UnpatchAll("tests.owncruncherfix"); }
    }

    [Fact]
    public void ADesktopWithNoGridIsFittedAgainFromItsFirstPositionsWhenItsIconCountChanges()
    {
        // ??= keeps a logger or setting that another test already made, and this config file is
        // never saved.
        Plugin.L ??= new BepInEx.Logging.ManualLogSource("Tests");
        Plugin.FitIcons ??= new BepInEx.Configuration.ConfigFile(Path.Combine(Path.GetTempPath(), "unsaved.cfg")) { SaveOnConfigSet = false }
            .Bind("Desktop", "FitIcons", true, "");
        var desktop = new GameObject("Desktop").AddComponent<DesktopApp>();
        var parent = new GameObject("Icons").transform;
        DesktopIconController Icon(int i)
        {
            var icon = new GameObject("Icon").AddComponent<DesktopIconController>();
            icon.transform.SetParent(parent);
            // Four icons go in each row, 100 apart, so icon 8 starts at (0, -200), the first icon
            // of the third row.
            icon.transform.localPosition = new Vector3(i % 4 * 100f, i / 4 * -100f, 0f);
            desktop.spawnedIcons.Add(icon);
            return icon;
        }
        var third = Enumerable.Range(0, 9).Select(Icon).ToList()[8];
        DesktopWatch.Desktops.Add(desktop);
        // FitDesktops is static, so it is invoked with no target.
        var fit = AccessTools.Method(typeof(Installer), "FitDesktops");
        fit.Invoke(null, null);
        // A tenth icon changes the count but keeps three rows, which forces a second fit.
        Icon(9);
        // The second fit must start from the first positions: -200 × 2.15/3 gives -143.33, while
        // scaling the already fitted -143.33 again would give about -102.7.
        fit.Invoke(null, null);
        // Three rows scale by 2.15 / 3, so the third row, 200 below the top, ends 143.33 below it.
        Assert.Equal(-143.33f, third.transform.localPosition.y, 0.01f);
    }
}
