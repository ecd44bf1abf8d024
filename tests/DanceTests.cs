/*
 * Drives the dance end to end: each test runs a script through Game.Run, which starts the example
 * host in a fresh folder and returns its printed lines. It then checks log lines, sound lines and
 * fields read from "show" lines with Game.Number. Before places the guide so the pet ends up
 * facing him. Each script then adds its own emote, bone, wait and walk commands after Before.
 */
using Xunit;

namespace Tests;

public class DanceTests
{
    /// <summary>
    /// Appended after Game.Awake, so the pet is already up. The guide walks to x 10, waits 5 s for
    /// the pet to arrive, then turns toward x 15.
    /// </summary>
    private const string Before = Game.Awake + "goto 0 10 0 0\nwait 5\nface 0 15 0 0\n";

    [Fact]
    public void DancesInFrontOfHisGuide_ImitatesHim_AndStopsWhenHeWalksOff()
    {
        string[] log = new Game().Run(Before + "emote 0 1\nwait 3\nshow\nwait 0.25\nshow\nbone 0 hand.R 0.4 1.9 0.1\nwait 0.2\nshow\n"
                                      + "bone 0 hand.L -0.05 1.3 0.35\nbone 0 hand.R 0.05 1.3 0.35\nwait 0.3\ngoto 0 20 0 0\nwait 2\nshow\n");
        Assert.Contains("[Info   :  DinguPet] [Dingu] dança com Host via jogo 'emote 1'", log);
        string[] shows = Game.Shows(log);
        // in front of the guide (at x 10, facing +x, 1.6 m ahead), dancing, his glow pulsing
        Assert.StartsWith("show: Dingu at (11.5, 0.0, -0.0) outside, speed 0.0, guide Host, state Dancando", shows[0]);
        Assert.Contains("dancing yes", shows[0]);
        // The first two shows are 0.25 s apart. Different glow readings prove the glow is animated
        // while he dances, not a fixed value.
        Assert.NotEqual(Game.Number(shows[0], "glow"), Game.Number(shows[1], "glow"));
        // the guide's right hand up lifts his left front paw
        Assert.Equal(0.03f, Game.Number(shows[1], "front paws"));
        Assert.InRange(Game.Number(shows[2], "front paws"), 0.3f, 1f);
        // The prompt is the stay prompt, so dancing leaves the usual guide controls in place.
        Assert.EndsWith("/0.03), prompt \"Dingu, stay : [E]\"", shows[2]);
        // a clap snaps his jaw
        Assert.Contains(log, l => l.StartsWith("sound: mandibula_") && l.EndsWith("volume 0.40"));
        Assert.Contains("[Info   :  DinguPet] [Dingu] parou de dançar (o guia saiu andando)", log);
        Assert.Contains("dancing no (glow 1.00, front paws 0.03/0.03)", shows[3]);
    }

    [Theory]
    [InlineData("tme", "TooManyEmotes")]
    [InlineData("lea", "LethalEmotesAPI")]
    public void DancesToAnEmoteModsEmote(string mod, string name)
    {
        // The mod command is the first line, ahead of Awake. Each InlineData pairs the command's
        // short code with the name the log prints for that emote mod.
        string[] log = new Game().Run("mod " + mod + "\n" + Before + "emote 0 Dance\nwait 4\nbone 0 hand.R 0.4 1.9 0.1\nwait 0.2\nshow\nstop 0\nwait 1\n");
        Assert.Contains($"[Info   :  DinguPet] [Dingu] dança: {name} ligado", log);
        Assert.Contains($"[Info   :  DinguPet] [Dingu] dança com Host via {name} 'Dance'", log);
        Assert.InRange(Game.Number(Game.Shows(log)[0], "front paws"), 0.3f, 1f);
        Assert.Contains("[Info   :  DinguPet] [Dingu] parou de dançar (o guia parou o emote)", log);
    }
}
