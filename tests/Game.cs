// Runs the example host on a script, in a folder of its own (settings and saves), and gives back
// what it printed: the plug-in's log, the tips, the sounds and the "show" lines.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests;

public sealed class Game
{
    /// <summary>Dingu bought and awake: the ship has landed and he has stepped off.</summary>
    public const string Awake = "buy Dingu\nland\nwait 12\n";
    public readonly string Folder = Directory.CreateTempSubdirectory("dingupet").FullName;

    public Game(string settings = null)
    {
        if (settings == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        File.WriteAllText(Config, settings);
    }

    public string Config => Path.Combine(Folder, "BepInEx", "config", "DinguPet.cfg");
    public string Save => Path.Combine(Folder, "LCSaveFile1");

    public string[] Run(string script)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        using Process p = Process.Start(start);
        p.StandardInput.Write(script);
        p.StandardInput.Close();
        string[] lines = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Assert.Equal("", p.StandardError.ReadToEnd());
        p.WaitForExit();
        Assert.DoesNotContain(lines, l => l.StartsWith("exception:") || l.StartsWith("error:") || l.StartsWith("warning:") || l.StartsWith("[Error"));
        return lines;
    }

    public static string[] Shows(string[] lines) => lines.Where(l => l.StartsWith("show:")).ToArray();
    public static int Count(string[] lines, string part) => lines.Count(l => l.Contains(part));

    /// <summary>The number after a label in a show line, such as "speed".</summary>
    public static float Number(string show, string label) =>
        float.Parse(show.Split(label + " ")[1].Split(new[] { ',', ' ', '/', ')' })[0], System.Globalization.CultureInfo.InvariantCulture);
}
