/*
 * Tests of the altar that the pet Dingu sleeps on. Each test drives a Game through a script of
 * newline-separated commands and checks the log lines that Run returns. Most tests build a fresh
 * Game, but the save test reuses one Game so its save file carries from run to run. Game.Awake is
 * a script prefix for tests that need him awake first.
 */
using System.IO;
using Xunit;

namespace Tests;

public class AltarTests
{
    [Fact]
    public void BuyingPlacesTheAltarWithDinguSnoringOnIt_NotInStorage()
    {
        // There is one show line per show command: the first is while the altar is placed, and the
        // second is after store, with the altar at (800, -100, 0) and no snoring. Count allows the
        // snore sound only once in the whole run.
        string[] log = new Game().Run("buy Dingu\nwait 1\nshow\nstore Dingu\nwait 1\nshow\n");
        Assert.Contains(log, l => l.Contains("altar: unlockable #2 (PlaceableShipObject #0), posição padrão (0.00, 0.00, 0.00)") && l.EndsWith("som=PlaceFurniture"));
        Assert.Contains("[Info   :  DinguPet] [Dingu] mixer dos sons: SFX", log);
        Assert.Contains("[Info   :  DinguPet] [Dingu] ícone do [E] (2): HandIcon", log);
        Assert.Equal(1, Game.Count(log, "sound: ronco_1 at DinguDormindo, volume 0.40"));
        Assert.Equal(new[]
        {
            "show: Dingu is asleep, altar at (0.0, 20.0, 0.0), sleeping there, snoring",
            "show: Dingu is asleep, altar at (800.0, -100.0, 0.0), sleeping there"
        }, Game.Shows(log));
    }

    [Fact]
    public void SaveKeepsThePurchaseMark_ASaveWithoutItLosesTheAltar_ResetClearsIt()
    {
        var game = new Game();
        game.Run("buy Dingu\nsave\n");
        Assert.Contains("DinguPet_Comprado=True", File.ReadAllLines(game.Save));
        Assert.Contains("show: Dingu is asleep, altar at (0.0, 20.0, 0.0), sleeping there, snoring", game.Run("show\n"));

        // The [..^1] drops the last line of the file, which the warning below expects to be the
        // purchase mark.
        File.WriteAllLines(game.Save, File.ReadAllLines(game.Save)[..^1]);
        string[] log = game.Run("show\n");
        Assert.Contains(log, l => l.StartsWith("[Warning:  DinguPet] [Dingu] o save 'LCSaveFile1' marcava o índice #2") && l.EndsWith("tirando o altar"));
        Assert.Equal("show: Dingu is asleep, no altar", Game.Shows(log)[0]);

        game.Run("reset\n");
        Assert.Contains("DinguPet_Comprado=False", File.ReadAllLines(game.Save));
    }

    [Fact]
    public void WakesByTheAltarOnceLanded_AndGoesBackAtTakeoffOrStorage()
    {
        // There are three shows: right after waking, one second after takeoff, and one second
        // after the altar is stored following a landing.
        string[] log = new Game("[Altar]\nWake delay = -1\n").Run(Game.Awake + "show\ntakeoff\nwait 1\nshow\nwait 10\nland\nwait 12\nstore Dingu\nwait 1\nshow\n");
        Assert.Contains(log, l => l.StartsWith("[Info   :  DinguPet] [Dingu] o altar acordou o Dingu em (0.00, 0.00, 0.00)") && l.EndsWith("nave pousada)"));
        Assert.Contains("[Info   :  DinguPet] [Dingu] volta ao altar (a nave vai decolar)", log);
        Assert.Contains("[Info   :  DinguPet] [Dingu] volta ao altar (altar guardado)", log);
        string[] shows = Game.Shows(log);
        Assert.StartsWith("show: Dingu at", shows[0]);
        Assert.StartsWith("show: Dingu is asleep", shows[1]);
        Assert.StartsWith("show: Dingu is asleep, altar at (800.0", shows[2]);
    }

    /// <summary>
    /// By default his item goes with him to the altar at x 1.00. With Item lost at takeoff set to
    /// true, it drops near x 13, where he stands.
    /// </summary>
    [Theory]
    [InlineData("", "larga Bottle (volta ao altar e leva o item) em (1.00,")]
    [InlineData("[Items]\nItem lost at takeoff = true\n", "larga Bottle (volta ao altar) em (13.")]
    public void AtTakeoffHisItemGoesToTheAltarOrStaysWhereHeStands(string settings, string drop)
    {
        string[] log = new Game(settings).Run(Game.Awake + "goto 0 15 0 0\nwait 4\ngrab 0 Bottle\ne 0\nwait 1\ntakeoff\nwait 1\n");
        Assert.Contains(log, l => l.Contains(drop));
    }

    [Fact]
    public void NeverWakesEarlyAtTheCompany_AndSleepsOnWithoutNavMeshNearTheAltar()
    {
        string[] log = new Game().Run("buy Dingu\nland company\nwait 16\nshow\n");
        Assert.Contains("[Info   :  DinguPet] [Dingu] sem NavMesh perto do altar (Company?): continua dormindo", log);
        Assert.DoesNotContain(log, l => l.Contains("acordou"));
        Assert.Equal("show: Dingu is asleep, altar at (0.0, 0.0, 0.0), sleeping there, snoring", Game.Shows(log)[0]);
    }

    [Fact]
    public void WokenWhileTheShipComesDown_HeRidesAboardAndStepsOffOnLanding()
    {
        // The first show finds him at y 8.0, below the 11.60 where he woke aboard, so he rides
        // down with the ship. The second show finds him on the ground.
        string[] log = new Game().Run("buy Dingu\nland\nwait 6\nshow\nwait 6\nshow\n");
        Assert.Contains(log, l => l.Contains("o altar acordou o Dingu A BORDO em (0.00, 11.60, 1.10)"));
        Assert.Contains(log, l => l.Contains("desceu da nave para o NavMesh em (0.00, 0.00, 1.10)"));
        string[] shows = Game.Shows(log);
        Assert.StartsWith("show: Dingu at (0.0, 8.0, 1.1) outside in the ship", shows[0]);
        Assert.StartsWith("show: Dingu at (-0.7, 0.0, 0.2) outside in the ship", shows[1]);
    }

    [Fact]
    public void AltarButtonSendsHimHomeToWait_RepeatsWithinTwoSecondsIgnored()
    {
        // The button is pressed at 0, 1 and 2.5 seconds. The press at 1 falls within two seconds
        // of the first and is ignored, so the sound and the tip each appear twice.
        string[] log = new Game().Run(Game.Awake + "goto 0 20 0 0\nwait 6\naltar 0\nwait 1\naltar 0\nwait 1.5\naltar 0\nwait 0.5\nshow\n");
        Assert.Equal(2, Game.Count(log, "at Botao"));
        Assert.Equal(2, Game.Count(log, "tip: Dingu: Dingu is back at his altar and waits there. [E] on him: follow me."));
        Assert.StartsWith("show: Dingu at (0.0, 0.0, 1.2) outside in the ship, speed 0.0, guide Host, state Ficando, stay yes", Game.Shows(log)[0]);

        Assert.Contains("tip: Dingu: Dingu is asleep on his altar.", new Game().Run("buy Dingu\nwait 1\naltar 0\nwait 0.5\n"));
    }
}
