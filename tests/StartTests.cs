/*
 * Starts the host with only a short wait and checks the plug-in's startup log, then reads the
 * config file it wrote. The same Game is run three times in one folder. The later runs read that
 * file back, so the edited snore setting takes effect in the last run.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void LoaderStartsThePlugin_AndTheSettingsFileIsReadBack()
    {
        var game = new Game();
        string[] log = game.Run("wait 1\nshow\n");
        Assert.Contains(log, l => l.Contains("bundle: Dingu=True, Altar=True, 45 sons em 23 grupos"));
        Assert.Contains(log, l => l.Contains("patches aplicados em 6 métodos"));
        Assert.Contains(log, l => l.Contains("altar: unlockable #2 "));
        Assert.DoesNotContain(log, l => l.Contains("tecla Call Dingu ainda sem ação"));
        Assert.Equal("show: Dingu is asleep, no altar", Game.Shows(log)[0]);

        string settings = File.ReadAllText(game.Config);
        // Counts the lines that start with a capitalised key followed by " = ": one per setting
        // written.
        Assert.Equal(25, Regex.Matches(settings, "^[A-Z][^=\n]* = ", RegexOptions.Multiline).Count);
        Assert.Contains(game.Run("buy Dingu\nwait 1\n"), l => l.StartsWith("sound: ronco_1"));
        File.WriteAllText(game.Config, settings.Replace("Snore on altar = true", "Snore on altar = false"));
        // With snoring turned off in the file, buying him no longer plays the snore.
        Assert.DoesNotContain(game.Run("buy Dingu\nwait 1\n"), l => l.StartsWith("sound: ronco_1"));
    }
}
