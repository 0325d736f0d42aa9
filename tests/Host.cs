using System.Diagnostics;

namespace Tests;

/// <summary>Runs a script through the example host in its own process and folder, as a player would.</summary>
internal sealed class Host : IDisposable
{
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
        return output.Result;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
