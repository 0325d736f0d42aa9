/*
 * Checks start-up and the app shell: the config file written on load, the install into every
 * cruncher, fitting the desktop icons, the opened menu, colour themes and settings changed while
 * the game runs. Each case runs one scripted session and reads the log, the config file in the
 * host folder, or the screen and game blocks.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Tests;

/// <summary>Load, install, the desktop, opening the app, colours and live settings.</summary>
public class AppTests
{
    [Fact]
    public void LoadWritesEverySettingWithItsDefaultAndLogsTheLoadLine()
    {
        using var host = new Host();
        var output = host.Run("");
        Assert.Contains("[Info   :Lorradexslist] Lorradexslist 1.3.7 loaded", output);
        // Every section and default must appear in the written config, so a renamed key or a
        // changed default fails here.
        var cfg = File.ReadAllText(Path.Combine(host.Folder, "BepInEx", "config", "alnotra.sod.lorradexslist.cfg"));
        foreach (var line in new[] { "[Apartments]", "SellShare = 0.8", "[Desktop]", "FitIcons = true", "[Look]", "Colours = Game",
                     "[Print]", "TiltDegrees = -90", "SaleNoteTiltDegrees = 90", "RemoveAfterSeconds = 15",
                     "[Jobs]", "ShowEndedAndFailed = false", "ShowNotPostedYet = false", "Mode = Auto" })
            Assert.Contains(line, cfg);
    }

    [Fact]
    public void InstallPutsTheAppOnceBeforeTheLastTwoAppsOfEveryCruncher()
    {
        using var host = new Host();
        var output = host.Run(Host.City + Host.Open + "wait 2\ngame\n");
        // Two cruncher types get the app but only one add is logged; the app goes in ahead of the
        // last two apps, EmployeeRecords and Mail, at full scale.
        Assert.Contains("[KL] installed from CitizenDatabase into 2 cruncher types", output);
        Assert.Single(Regex.Matches(output, @"\[KL\] added to Cruncher"));
        Assert.Contains("icons: CitizenDatabase 1.00, SalesRecords 1.00, Messages 1.00, FloorPlans 1.00, Lorradexslist 1.00, EmployeeRecords 1.00, Mail 1.00",
            Host.Blocks(output, "game")[0]);
    }

    [Fact]
    public void DesktopOfNineIconsShrinksOnceUnlessFitIconsIsOff()
    {
        using var host = new Host();
        // apps 8 plus this app makes nine icons in three rows, and the shrink to 0.72 must be
        // logged exactly once; with FitIcons false nothing is logged and the icons keep 1.00.
        var output = host.Run("apps 8\n" + Host.City + Host.Open + "wait 3\ngame\n");
        Assert.Single(Regex.Matches(output, @"desktop has 9 icons, 3 rows, .* scale 0\.72"));
        Assert.Contains("Lorradexslist 0.72, Calendar 0.72, Notes 0.72", Host.Blocks(output, "game")[0]);

        using var off = new Host();
        output = off.Run("setting Desktop | FitIcons | false\nwait 3\napps 8\n" + Host.City + Host.Open + "wait 3\ngame\n");
        Assert.DoesNotContain("desktop has", output);
        Assert.Contains("Lorradexslist 1.00, Calendar 1.00, Notes 1.00", Host.Blocks(output, "game")[0]);
    }

    [Fact]
    public void OpenedAppShowsItsMastheadAndMenuWithCountsAndExitCloses()
    {
        using var host = new Host();
        var output = host.Run(Host.City + Host.Open + "screen\npress Exit\nscreen\n");
        var screens = Host.Blocks(output, "screen");
        // The menu is page 1 of 2, each entry with its count: two flats on sale, two owned, no
        // jobs and nothing lost.
        Assert.Contains("title: Lorradexslist\nheader: THE LORRADEXSLIST  No. 4  Thu 4 Jan 2024 08:30\npage 1 of 2\n", screens[0]);
        Assert.Equal(new[] { "  APARTMENTS FOR SALE  (2)", "  MY APARTMENTS  (2)", "  JOBS  (0)", "  LOST AND FOUND  (0)" }, Host.Lines(screens[0]));
        Assert.Contains("buttons: [Exit]\n", screens[0]);
        Assert.StartsWith("desktop: ", screens[1]);
    }

    /// <summary>
    /// Relative luminance of an RRGGBB hex prefix, using the Rec. 709 weights on the raw bytes with
    /// no gamma step. For 4CE680FF: 0.2126*76/255 + 0.7152*230/255 + 0.0722*128/255 is about 0.745.
    /// </summary>
    private static float Lum(string hex)
    {
        float C(int i) => int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255f;
        return 0.2126f * C(0) + 0.7152f * C(2) + 0.0722f * C(4);
    }

    [Fact]
    public void ColoursTintTheScreenWithoutGoingDarkerThanTheGame()
    {
        using var host = new Host();
        var output = host.Run(Host.City + Host.Open + "screen\nsetting Look | Colours | Red\nwait 3\nscreen\n");
        // Group 1 is the header colour and group 2 the background, each RRGGBBAA, and 4CE680FF is
        // the game's own header. The Red theme must differ in both, have a red byte above the
        // green one, and lose at most 0.005 of luminance.
        var colours = Host.Blocks(output, "screen").Select(s => Regex.Match(s, "header #(\\w{8}), background #(\\w{8})")).ToList();
        Assert.Equal("4CE680FF", colours[0].Groups[1].Value);
        for (int g = 1; g <= 2; g++)
        {
            string game = colours[0].Groups[g].Value, red = colours[1].Groups[g].Value;
            Assert.NotEqual(game, red);
            Assert.True(int.Parse(red.Substring(0, 2), NumberStyles.HexNumber) > int.Parse(red.Substring(2, 2), NumberStyles.HexNumber), red);
            Assert.True(Lum(red) >= Lum(game) - 0.005f, $"{red} is darker than {game}");
        }
    }

    [Fact]
    public void SettingsChangedWhilePlayingAreReadBackAndNamed()
    {
        using var host = new Host();
        var output = host.Run(Host.City + Host.Open + "setting Apartments | SellShare | 0.5\nwait 3\npick MY APART\nscreen\n");
        Assert.Contains("[CONFIG] settings changed while playing: Apartments/SellShare", output);
        // Flat 9 at £700 with the new share of 0.5 sells for £350, so the changed value is used
        // without a restart.
        Assert.Contains("  Flat 9  £350", Host.Blocks(output, "screen")[0]);
    }
}
