using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Tests;

/// <summary>Runs scripts through the example host, each in its own process, in one folder: a save
/// that several sessions share.</summary>
internal sealed class Host : IDisposable
{
    /// <summary>A small city: two flats for sale, a home and a second flat, and one citizen.</summary>
    internal const string City = """
        city Lorrington | 42 | £
        time 80.5
        money 1500
        flat Flat 3B | Ashby House | Old Town | 3 | 2 | 1200 | sale
        flat Flat 1A | Ashby House | Old Town | 0 | 3 | 900 | sale
        flat Flat 7 | Bell Tower | Docks | 7 | 1 | 400 | home
        flat Flat 9 | Bell Tower | Docks | 9 | 2 | 700 | owned
        citizen Ada Kell | gender=female, age=37, height=veryTall, eyes=blueEyes, blood=Apos, home=Flat 1A, employer=Kell & Co, job=Clerk

        """;

    /// <summary>The game starts, the player sits at the cruncher and opens the app.</summary>
    internal const string Open = """
        start
        wait 1
        sit
        open Lorradexslist

        """;

    internal readonly string Folder = Directory.CreateTempSubdirectory("lorradexslist-").FullName;

    internal string Run(string script)
    {
        var file = Path.Combine(Folder, "script.txt");
        File.WriteAllText(file, script);
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), file })
        {
            WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, errors);
        Assert.DoesNotContain("?? ", output.Result);
        return output.Result;
    }

    /// <summary>What each `screen` (or `game`) command printed, in order.</summary>
    internal static List<string> Blocks(string output, string what) =>
        Regex.Matches(output, $@"== {what} ==\n(.*?)(?=^>> |\z)", RegexOptions.Singleline | RegexOptions.Multiline)
            .Select(m => m.Groups[1].Value).ToList();

    /// <summary>The lines of the list a screen shows, the selection mark kept.</summary>
    internal static string[] Lines(string screen) =>
        screen.Split('\n').SkipWhile(l => !l.StartsWith("page ")).Skip(1).TakeWhile(l => l.StartsWith("  ") || l.StartsWith("> ")).ToArray();

    public void Dispose() => Directory.Delete(Folder, true);
}
