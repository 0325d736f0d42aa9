/*
 * Checks what each list shows, in which order and with which buttons: apartments on sale and
 * owned, jobs, lost items, clubs and the Herald, plus how search, sort and NEW marks act on them.
 * Each case builds a city from script lines, opens the app and compares the list lines and details
 * text of screen blocks. Some run a second session on the same host to check what is kept on disk
 * between sessions.
 */
namespace Tests;

/// <summary>The lists: apartments, my apartments, jobs, lost and found, clubs, the Herald, and
/// search, sort and NEW marks on them.</summary>
public class ListTests
{
    /// <summary>
    /// Six jobs, one in each state the list tells apart, plus a disk line so the Stolen Item's
    /// SpeedBoost_2 reads as already installed. The empty line before the closing quotes ends the
    /// text with a newline, so Host.Open starts a fresh script line.
    /// </summary>
    private const string Jobs = """
        job SideJobStolenItem | 500 | posted | Flat 9 | SpeedBoost_2 | Ada Kell | age,height,eyeColor,bloodType,employer
        job SideJobRevenge | 300 | accepted | Flat 7 | - | - |
        job SideJobMissingPerson | 800 | waiting | - | - | - |
        job SideJobSabotage | 200 | failed | Flat 7 | - | - |
        job SideJobCourier | 100 | ended | Flat 7 | - | - |
        job SideJobTheft | 150 | posted | Flat 7 | - | - |
        disk SpeedBoost_2

        """;

    [Fact]
    public void ApartmentsForSaleListEveryFlatOnTheMarketWithItsDetails()
    {
        using var host = new Host();
        var screen = Host.Blocks(host.Run(Host.City + Host.Open + "pick APARTMENTS\npick Flat 1A\nscreen\n"), "screen")[0];
        // BACK and SORT head every list, and the selected line carries >.
        Assert.Equal(new[] { "  < BACK", "  SORT: as listed  (click to change)", "> Flat 1A  £900", "  Flat 3B  £1200" }, Host.Lines(screen));
        Assert.Contains("details: FOR SALE: Flat 1A\n         Ashby House, Old Town\n         Ground floor or basement, 3 rooms.\n         Asking £900\n", screen);
        Assert.Contains("photo: shown\nbuttons: [Exit] [Buy] [Search] [Show on map] [Print]\n", screen);
    }

    [Fact]
    public void MyApartmentsMarkTheHomeWhichCannotBeSold()
    {
        using var host = new Host();
        var screens = Host.Blocks(host.Run(Host.City + Host.Open + "pick MY APART\npick Flat 7\nscreen\npick Flat 9\nwait 0.1\nscreen\n"), "screen");
        // Flat 7 is the home, shown as [home] with no price and with neither Sell nor Set as home;
        // Flat 9 sells for £560, 80% of its £700 price.
        Assert.Equal(new[] { "  < BACK", "  SORT: as listed  (click to change)", "> Flat 7  [home]", "  Flat 9  £560" }, Host.Lines(screens[0]));
        Assert.Contains("This is your current home, so it cannot be sold.", screens[0]);
        Assert.Contains("buttons: [Exit] [Search] [Show on map]\n", screens[0]);
        Assert.Contains("Sells for £560 (80% of the price).", screens[1]);
        Assert.Contains("buttons: [Exit] [Sell] [Search] [Show on map] [Set as home]\n", screens[1]);
    }

    [Fact]
    public void JobsAreRankedAndTheSettingsShowNotPostedEndedAndFailedOnes()
    {
        using var host = new Host();
        // After one SORT click the disk job leads page 1; next shows page 2 with only Revenge,
        // since waiting, failed and ended jobs are hidden by default. Once both settings are on,
        // page 2 ranks them taken, not posted yet, ended, failed, whatever the reward.
        var script = Host.City + Jobs + Host.Open + "pick JOBS\npick SORT\nscreen\nnext\npick Revenge\nwait 0.3\nscreen\nprev\npick < BACK\n" +
            "setting Jobs | ShowNotPostedYet | true\nsetting Jobs | ShowEndedAndFailed | true\nwait 3\npick JOBS\nnext\nscreen\n";
        var output = host.Run(script);
        var s = Host.Blocks(output, "screen");
        // The short last page is drawn again after the pick, and that draw is no pick of the player's.
        Assert.Contains("[KL] only 1 of 5 lines fit at first, drawing again", output);
        Assert.DoesNotContain("[KL] selected \"\"", output);
        Assert.Equal(new[] { "  Stolen Item  £500 + disk (have it)  [open]", "  Theft  £150  [open]" }, Host.Lines(s[0]).Skip(2));
        Assert.Equal(new[] { "  Revenge  £300  [taken]" }, Host.Lines(s[1]));
        Assert.Equal(new[] { "  Revenge  £300  [taken]", "  Missing Person  £800  [not posted yet]", "  Courier  £100  [ended]", "  Sabotage  £200  [failed]" },
            Host.Lines(s[2]).Select(l => l.Replace("NEW  ", "")));
    }

    [Fact]
    public void ClassicJobsNameClueKindsAndConvenientOnesShowTheTarget()
    {
        using var classic = new Host();
        // Without the helper plugin the default Auto mode acts as classic: clue kinds are listed
        // with camelCase keys split into words, and Pin is offered. With the helper plugin loaded,
        // the same job shows the target's description and Accept instead.
        var screen = Host.Blocks(classic.Run(Host.City + Jobs + Host.Open + "pick JOBS\npick Stolen\nscreen\n"), "screen")[0];
        Assert.Contains("Notice at Flat 9. Read it there, then call or meet the poster as it says.\n" +
            "         Plus a sync disk: Speed Boost. You already have it installed.\n" +
            "         Clues you will get: age, height, eye color, blood type, employer.\n", screen);
        Assert.Contains("buttons: [Exit] [Pin] [Search] [Show on map] [Print]", screen);

        using var auto = new Host();
        screen = Host.Blocks(auto.Run("plugin alnotra.sod.nomoresidejobhassle\n" + Host.City + Jobs + Host.Open + "pick JOBS\npick Stolen\nscreen\n"), "screen")[0];
        Assert.Contains("Notice at Flat 9.\n", screen);
        Assert.Contains("Target: about 35 years old, very tall height, blue eyes, blood A+, works at Kell & Co.\n", screen);
        Assert.Contains("buttons: [Exit] [Accept] [Search] [Show on map] [Print]", screen);
    }

    [Fact]
    public void JobsListIsDrawnAgainWhenAJobChanges()
    {
        using var host = new Host();
        // Theft turns failed while the list is open; the list is drawn again without any pick, and
        // with ended and failed jobs hidden Theft is gone.
        var output = host.Run(Host.City + Jobs + Host.Open + "pick JOBS\nwait 1.5\njob SideJobTheft | 150 | failed | Flat 7 | - | - |\nwait 1.5\nscreen\n");
        Assert.Contains("[KL] a job changed, drawing the jobs list again", output);
        Assert.DoesNotContain("Theft", Host.Blocks(output, "screen")[0]);
    }

    [Fact]
    public void LostAndFoundShowsOwnerAndRewardAndMapsToTheOwnersHome()
    {
        using var host = new Host();
        // Lost lines give item, owner, building, reward and social credit. The owner Nobody Known
        // shows as someone and gets no Show on map, and a credit of 0 is left out of the reward
        // text; Umbrella's route ends at Flat 1A, its owner's home.
        var output = host.Run(Host.City + "lost Umbrella | Ada Kell | Bell Tower | 50 | 2\nlost Wallet | Nobody Known | Ashby House | 20 | 0\n" + Host.Open +
            "pick LOST\npick Wallet\nscreen\npick Umbrella\nscreen\npress Show on map\nleave\nwait 1\ngame\n");
        var s = Host.Blocks(output, "screen");
        Assert.Contains("details: LOST: Wallet\n         Owner: someone, Ashby House\n         Reward £20. Return it to the owner.\n", s[0]);
        Assert.DoesNotContain("[Show on map]", s[0]);
        Assert.Contains("details: LOST: Umbrella\n         Owner: Ada Kell, Bell Tower\n         Reward £50 and 2 social credit.", s[1]);
        Assert.Contains("route: Flat 1A\n", Host.Blocks(output, "game")[0]);
    }

    [Fact]
    public void ClubsListCultMeetingsSoonestFirst()
    {
        using var host = new Host();
        // Only Cult groups are listed, so the Social ChessClub is left out. Times are in hours,
        // 19.75 giving 19:45, and from Thu 08:30 Sun Circle at 10:00 today comes before Cult Of
        // The Moon on Friday. next and wait 0.3 turn to the second menu page, where CLUBS is.
        var output = host.Run(Host.City + "flat Hall 2 | Union Hall | Docks | 1 | 1 | 0 | none\n" +
            "group CultOfTheMoon | Cult | friday,monday | 19.75 | Hall 2\ngroup SunCircle | Cult | thursday | 10 | Hall 2\n" +
            "group ChessClub | Social | thursday | 9 | Hall 2\ngroup RedGumsCircle | Cult | thursday | 9 | Hall 2\n" + Host.Open +
            "next\nwait 0.3\npick CLUBS\npick Cult\nscreen\n");
        var screen = Host.Blocks(output, "screen")[0];
        Assert.Equal(new[] { "  Sun Circle  Thu 10:00", "> Cult Of The Moon  Fri, Mon 19:45" }, Host.Lines(screen).Skip(2));
        Assert.Contains("details: CLUB: Cult Of The Moon\n         Meets Friday and Monday at 19:45, at Hall 2 (Union Hall).", screen);
    }

    [Fact]
    public void HeraldKeepsEachEditionAcrossSessionsInPagesNewestFirst()
    {
        using var host = new Host();
        // Ninety words make the article run to two pages, the second ending at word90. The \\n
        // stays a backslash and n in the script, keeping the article on one line while splitting
        // title from body.
        var words = string.Join(" ", Enumerable.Range(1, 90).Select(i => "word" + i));
        host.Run(Host.City + $"article Bridge opens\\n{words}\nad Lost cat, answers to Tom. Call 555-0101.\npaper\n");
        // The second session reads back the first session's edition from disk and adds a new one;
        // editions are listed newest first, and the ad line is cut short with ...
        var output = host.Run(Host.City + "time 100\narticle Tram strike\\nNo trams today.\npaper\n" + Host.Open +
            "next\nwait 0.3\npick THE HERALD\nscreen\npick Thursday\nscreen\npick Bridge opens  (2/2)\nscreen\npick < BACK\nscreen\n");
        Assert.Contains("[KL-NEWS] 1 earlier editions of the The Lorrington Herald read back", output);
        var s = Host.Blocks(output, "screen");
        Assert.Equal(new[] { "  < BACK", "  Friday 5 January 2024 04:00", "  Thursday 4 January 2024 08:30" }, Host.Lines(s[0]));
        Assert.Equal(new[] { "  < BACK", "  Bridge opens  (1/2)", "  Bridge opens  (2/2)", "  AD: Lost cat, answers to Tom. Call..." }, Host.Lines(s[1]));
        Assert.Contains("details: BRIDGE OPENS  (2/2)\n         word", s[2]);
        Assert.Contains("word90\n", s[2]);
        Assert.Contains("details: Pick an edition, newest first.", s[3]);
    }

    [Fact]
    public void SearchFiltersTheOpenListByLineAndDetails()
    {
        using var host = new Host();
        // Typing ground matches Flat 1A through its details text, Ground floor, not its list line,
        // and the header echoes the query in capitals with a cursor. After Done the Search button
        // carries a star.
        var s = Host.Blocks(host.Run(Host.City + Host.Open + "pick APARTMENTS\npress Search\ntype ground\nscreen\npress Done\nscreen\n"), "screen");
        Assert.Contains("header: Apartments for sale  (1)   search: GROUND_\n", s[0]);
        Assert.Equal(new[] { "  < BACK", "  SORT: as listed  (click to change)", "  Flat 1A  £900" }, Host.Lines(s[0]));
        Assert.Contains("keyboard: shown", s[0]);
        Assert.Contains("buttons: [Exit] [Done]", s[0]);
        Assert.Contains("buttons: [Exit] [Search*]", s[1]);
    }

    [Fact]
    public void SortCyclesTheSortsAViewAllowsAndEachViewKeepsItsOwn()
    {
        using var host = new Host();
        // Two SORT clicks reach price, high to low, for apartments; jobs show their own sort, and
        // on return the apartments keep theirs.
        var s = Host.Blocks(host.Run(Host.City + Host.Open +
            "pick APARTMENTS\npick SORT\npick SORT\nscreen\npick < BACK\npick JOBS\nscreen\npick < BACK\npick APARTMENTS\nscreen\n"), "screen");
        Assert.Equal(new[] { "  < BACK", "  SORT: price, high to low  (click to change)", "  Flat 3B  £1200", "  Flat 1A  £900" }, Host.Lines(s[0]));
        Assert.Contains("  SORT: new sync disks first  (click to change)", s[1]);
        Assert.Equal(Host.Lines(s[0]), Host.Lines(s[2]));
    }

    [Fact]
    public void LinesNotSeenBeforeAreMarkedNewInALaterSession()
    {
        using var host = new Host();
        // The first session only views the apartments, which records their lines as seen; in the
        // second, Flat 5C alone carries NEW. The seen file keys each entry by view and the full
        // line text, price included.
        host.Run(Host.City + Host.Open + "pick APARTMENTS\npick < BACK\n");
        var s = Host.Blocks(host.Run(Host.City + "flat Flat 5C | Ashby House | Old Town | 5 | 1 | 600 | sale\n" + Host.Open + "pick APARTMENTS\npick SORT\nscreen\n"), "screen");
        Assert.Equal(new[] { "  NEW  Flat 5C  £600", "  Flat 1A  £900" }, Host.Lines(s[0]).Skip(2));
        Assert.Contains("Apartments|Flat 1A  £900", File.ReadAllText(Path.Combine(host.Folder, "BepInEx", "config", "alnotra.sod.lorradexslist.seen.txt")));
    }
}
