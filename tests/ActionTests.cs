/*
 * Drives one scripted game session per action of the app (buy, sell, set as home, accept, pin,
 * show on map, print) and checks the screen, the game state and the log. Each script is city
 * setup, optional setting lines each followed by a wait, then Host.Open and the player's picks and
 * presses. Each screen and game command yields a block, and Blocks returns them in script order,
 * so s[0] and s[1] follow those commands. Job and flat lines written mid-script change state
 * behind the open screen, so a refusal can be checked against a line the screen still shows.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Tests;

/// <summary>The actions: buying, selling, a new home, jobs, the map and printing.</summary>
public class ActionTests
{
    /// <summary>
    /// Two posted jobs, fields split by |: reward, state, notice place, disk, poster and clue
    /// kinds. Stolen Item pays 500 at Flat 9 and Theft pays 150 at Flat 7. The closing newline lets
    /// the next script part start on its own line.
    /// </summary>
    private const string Job = "job SideJobStolenItem | 500 | posted | Flat 9 | - | Ada Kell | age\njob SideJobTheft | 150 | posted | Flat 7 | - | - |\n";

    [Fact]
    public void BuyTakesThePriceAndRefusesTooLittleMoneyAndAFlatNoLongerForSale()
    {
        using var host = new Host();
        // Starting money is £1500, as the sell case shows, so buying Flat 1A at £900 leaves £600,
        // too little for Flat 3B at £1200. The flat line then takes Flat 3B off sale at £500,
        // which £600 would cover, so the third refusal must come from the sale state and not from
        // the price.
        var output = host.Run(Host.City + Host.Open + "pick APARTMENTS\npick Flat 1A\npress Buy\nscreen\ngame\n" +
            "pick Flat 3B\npress Buy\nscreen\nflat Flat 3B | Ashby House | Old Town | 3 | 2 | 500 | none\npress Buy\nscreen\ngame\n");
        var s = Host.Blocks(output, "screen");
        var g = Host.Blocks(output, "game");
        Assert.Contains("details: SOLD! Flat 1A is yours.", s[0]);
        // The bought flat must be gone from every list line of the first screen, not only from the
        // selection.
        Assert.DoesNotContain("Flat 1A", string.Concat(Host.Lines(s[0])));
        Assert.Contains("money: £600\nhome: Flat 7\nowned: Flat 7, Flat 9, Flat 1A\nkeys: Flat 7 door, Flat 9 door, Flat 1A door\nfor sale: Flat 3B\n", g[0]);
        Assert.Contains("details: You need £1200 for Flat 3B. You have £600.", s[1]);
        Assert.Contains("details: Flat 3B is no longer for sale.", s[2]);
        Assert.Contains("money: £600\nhome: Flat 7\nowned: Flat 7, Flat 9, Flat 1A\n", g[1]);
    }

    [Fact]
    public void SellPaysTheClampedShareAndRelistsTheFlatButNeverTheHome()
    {
        using var host = new Host();
        // A share of 1.5 is held to the full price: Flat 9 costs £700 and sells for £700, not
        // £1050, taking money from £1500 to £2200 (the default 0.8 would give £560). The sold flat
        // joins the end of the for-sale list.
        var output = host.Run("setting Apartments | SellShare | 1.5\nwait 3\n" + Host.City + Host.Open + "pick MY APART\npick Flat 9\npress Sell\nscreen\ngame\n");
        Assert.Contains("details: SOLD Flat 9 for £700. It is back on the market.", Host.Blocks(output, "screen")[0]);
        Assert.Contains("money: £2200\nhome: Flat 7\nowned: Flat 7\nkeys: Flat 7 door\nfor sale: Flat 3B, Flat 1A, Flat 9\n", Host.Blocks(output, "game")[0]);

        using var home = new Host();
        // The flat line marks the already selected Flat 9 as home, so Sell is refused although the
        // button was offered; money and ownership stay as they were.
        output = home.Run(Host.City + Host.Open + "pick MY APART\npick Flat 9\nflat Flat 9 | Bell Tower | Docks | 9 | 2 | 700 | home\npress Sell\nscreen\ngame\n");
        Assert.Contains("details: You cannot sell your current home.", Host.Blocks(output, "screen")[0]);
        Assert.Contains("money: £1500\nhome: Flat 9\nowned: Flat 7, Flat 9\n", Host.Blocks(output, "game")[0]);
    }

    [Fact]
    public void SetAsHomeKeepsTheOldHomeWhichCanThenBeSold()
    {
        using var host = new Host();
        var output = host.Run(Host.City + Host.Open + "pick MY APART\npick Flat 9\nwait 0.1\npress Set as home\nscreen\ngame\n");
        var screen = Host.Blocks(output, "screen")[0];
        Assert.Contains("details: Flat 9 is now your home. You can sell Flat 7 now.", screen);
        // Skip(2) drops the BACK and SORT lines. The Replace strips a NEW mark from Flat 7, so the
        // check holds whether or not that line is marked; the old home now shows its sell price,
        // £320, in place of [home].
        Assert.Equal(new[] { "  Flat 7  £320", "> NEW  Flat 9  [home]" }, Host.Lines(screen).Skip(2).Select(l => l.Replace("NEW  Flat 7", "Flat 7")));
        Assert.Contains("home: Flat 9\nowned: Flat 7, Flat 9\n", Host.Blocks(output, "game")[0]);
    }

    [Fact]
    public void AcceptTakesAnOpenJobAndRefusesOneNoLongerOpen()
    {
        using var host = new Host();
        // Mode Convenient puts Accept where Pin would be. After Stolen Item is accepted, the job
        // line marks Theft accepted outside the app, so its Accept is refused and only Stolen Item
        // reaches the game as accepted.
        var output = host.Run("setting Jobs | Mode | Convenient\nwait 3\n" + Host.City + Job + Host.Open +
            "pick JOBS\npick Stolen\npress Accept\nwait 1.5\nscreen\npick Theft\njob SideJobTheft | 150 | accepted | Flat 7 | - | - |\npress Accept\nscreen\ngame\n");
        var s = Host.Blocks(output, "screen");
        Assert.Contains("> Stolen Item  £500  [taken]", s[0]);
        Assert.Contains("details: ACCEPTED: Stolen Item. It is on your case board.", s[0]);
        Assert.Contains("details: Theft is no longer open.", s[1]);
        Assert.Contains("job SideJobStolenItem: PostedJobs, accepted\n", Host.Blocks(output, "game")[0]);
    }

    [Fact]
    public void PinPutsTheNoticePlaceOnTheActiveCaseOrAsksForOne()
    {
        using var host = new Host();
        // With the default mode and no helper plugin the Pin button shows. The first Pin comes
        // before any case exists and only asks for one; after the case line, Pin adds the notice
        // place Flat 9 to Stolen goods.
        var output = host.Run(Host.City + Job + Host.Open + "pick JOBS\npick Stolen\npress Pin\nscreen\ncase Stolen goods\npress Pin\nscreen\ngame\n");
        var s = Host.Blocks(output, "screen");
        Assert.Contains("details: Stolen Item: notice at Flat 9. Open a case on your board to also get a pin for autotravel. Read it there", s[0]);
        Assert.Contains("details: Stolen Item: notice at Flat 9. Pinned to Stolen goods for autotravel. Read it there", s[1]);
        Assert.Contains("case: Stolen goods; pin Flat 9 at (0.00, 0.00)\n", Host.Blocks(output, "game")[0]);
    }

    [Fact]
    public void ShowOnMapPinsEachPlaceOnceAtAFreeSpotHoldsThePlayerAndRoutesAfterLeaving()
    {
        using var host = new Host();
        // Flat 3B gets Show on map twice, so the second press reports the pin already on Flat hunt
        // and the pins stay at three. The pushes at the computer are put back, keeping the player
        // at (4, 0, 3.5) with no route; only after leave is the route to Flat 7, the last place
        // shown, set.
        var output = host.Run(Host.City + "case Flat hunt\n" + Host.Open +
            "pick APARTMENTS\npick Flat 1A\npress Show on map\npick Flat 3B\npress Show on map\npress Show on map\nscreen\n" +
            "wait 1.5\npush 0 | 0 | 0.5\npick < BACK\npick MY APART\npick Flat 7\npress Show on map\npush 0.5 | 0 | 0\ngame\n" +
            "leave\npush 0 | 0 | 0.5\nwait 1\ngame\n");
        Assert.Contains("Route set on your map. It is already pinned on Flat hunt.", Host.Blocks(output, "screen")[0]);
        var g = Host.Blocks(output, "game");
        Assert.Contains("route: none\nplayer: (4.00, 0.00, 3.50) at the computer", g[0]);
        Assert.Contains("[KL] player moved 0.50, putting back", output);
        Assert.Contains("route: Flat 7\nplayer: (2.50, 0.00, 3.50)\n", g[1]);
        // Pins are read back from the game block in order, each once, and every pair must lie at
        // least about 260 apart so no pin covers another; each pair is checked both ways.
        var pins = Regex.Matches(g[1], @"pin (Flat \w+) at \(([-\d.]+), ([-\d.]+)\)")
            .Select(m => (m.Groups[1].Value, x: float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), y: float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture))).ToList();
        Assert.Equal(new[] { "Flat 1A", "Flat 3B", "Flat 7" }, pins.Select(p => p.Item1));
        foreach (var a in pins)
            foreach (var b in pins.Where(b => b != a))
                Assert.True(MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y)) >= 259.9f, $"{a} is on top of {b}");
    }

    [Fact]
    public void PrintsComeOutAtThePrinterTurnedAndTippedStayAsPrintedAndANewOneReplacesTheOld()
    {
        using var host = new Host();
        // The player's 30 degree turn shows in the log as (90, 60, 0) and is put back flat at
        // SaleNoteTiltDegrees, 90, giving (90, 90, 0). After wait 2.5 the button reads Print
        // again. The job notice uses TiltDegrees, -90, which shows as 270 once wrapped into 0 to
        // 360, and printing it first removes the sale note.
        var output = host.Run(Host.City + Job + Host.Open + "pick APARTMENTS\npick Flat 1A\npress Print\nturn 0 | 0 | 30\nscreen\ngame\nwait 2.5\nscreen\n" +
            "pick < BACK\npick JOBS\npick Stolen\npress Print\ngame\n");
        var s = Host.Blocks(output, "screen");
        var g = Host.Blocks(output, "game");
        Assert.Contains("[Show on map] [Printed]\n", s[0]);
        Assert.Contains("[Show on map] [Print]\n", s[1]);
        Assert.Contains("[KL] print turned to (90.00, 60.00, 0.00), putting it flat at (90.00, 90.00, 0.00)", output);
        Assert.Contains("printer: SaleNote at (5.00, 0.80, 2.50), angles (90.00, 90.00, 0.00)\n", g[0]);
        Assert.Contains("[KL] removed our printout from the printer (a new print)", output);
        Assert.Contains("printer: JobNotice at (5.00, 0.80, 2.50), angles (270.00, 90.00, 0.00)\n", g[1]);
    }

    [Fact]
    public void TakingThePrintoutFreesThePrinterAndAnUntakenOneExpiresUnlessKept()
    {
        using var host = new Host();
        const string print = "pick APARTMENTS\npick Flat 1A\npress Print\n";
        // One host runs three sessions. Taking the printout frees the printer at once. Left alone,
        // the note is still there at 14 s and gone by 15.5 s, just past the default
        // RemoveAfterSeconds of 15; a value of 0 keeps it after 20 s.
        var output = host.Run(Host.City + Host.Open + print + "take\nwait 1\ngame\n");
        Assert.Contains("[KL] printout taken, printer free again", output);
        Assert.Contains("printer: empty\n", Host.Blocks(output, "game")[0]);

        output = host.Run(Host.City + Host.Open + print + "wait 14\ngame\nwait 1.5\ngame\n");
        Assert.Contains("printer: SaleNote at", Host.Blocks(output, "game")[0]);
        Assert.Contains("[KL] removed our printout from the printer (time is up)", output);
        Assert.Contains("printer: empty\n", Host.Blocks(output, "game")[1]);

        output = host.Run("setting Print | RemoveAfterSeconds | 0\nwait 3\n" + Host.City + Host.Open + print + "wait 20\ngame\n");
        Assert.Contains("printer: SaleNote at", Host.Blocks(output, "game")[0]);
    }

    [Fact]
    public void TheGamesOwnPrintTakesOurPrintoutOffFirstAndIsLeftAsTurned()
    {
        using var host = new Host();
        // The game's own print first removes ours, and its CitizenProfile keeps the player's 30
        // degree turn, angles (0, 90, 30), so only our printouts are laid flat.
        var output = host.Run(Host.City + Host.Open + "pick APARTMENTS\npick Flat 1A\npress Print\ngameprint\nturn 0 | 0 | 30\ngame\n");
        Assert.Contains("[KL] removed our printout from the printer (the game prints)\nthe game printed CitizenProfile", output);
        Assert.Contains("printer: CitizenProfile at (5.00, 0.80, 2.50), angles (0.00, 90.00, 30.00)\n", Host.Blocks(output, "game")[0]);
    }
}
