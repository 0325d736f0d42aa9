namespace Tests;

public class LoadTests
{
    [Fact]
    public void LoadWritesEverySettingWithItsDefaultAndLogsTheLoadLine()
    {
        using var host = new Host();
        var output = host.Run("");
        Assert.Contains("[Info   :Lorradexslist] Lorradexslist 1.3.7 loaded", output);
        var cfg = File.ReadAllText(Path.Combine(host.Folder, "BepInEx", "config", "alnotra.sod.lorradexslist.cfg"));
        foreach (var line in new[] { "[Apartments]", "SellShare = 0.8", "[Desktop]", "FitIcons = true", "[Look]", "Colours = Game",
                     "[Print]", "TiltDegrees = -90", "SaleNoteTiltDegrees = 90", "RemoveAfterSeconds = 15",
                     "[Jobs]", "ShowEndedAndFailed = false", "ShowNotPostedYet = false", "Mode = Auto" })
            Assert.Contains(line, cfg);
    }
}
