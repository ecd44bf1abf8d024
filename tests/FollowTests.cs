/*
 * Exercises how the pet picks, follows and rejoins a guide. Each test runs a script through Game,
 * sometimes with [Follow] settings. It matches log lines and fields of show lines, and Game.Number
 * reads speeds out of shows. The guide changes by sight, by death or leaving, by pressing E and by
 * the call key. Each change is checked through its log line and the show that follows.
 */
using Xunit;

namespace Tests;

public class FollowTests
{
    [Fact]
    public void TakesWhomHeSeesFirst_NotThroughWalls()
    {
        // Host inside the factory, Bob outside behind the ship's wall: nobody in sight when he wakes
        string[] log = new Game().Run(Game.Awake + "store Dingu\nenter 0\njoin 1 Bob 80\ngoto 1 20 0 10\nwait 6\nbuy Dingu\nwait 8\nshow\n"
                                      + "goto 1 20 0 0\nwait 5\nshow\n");
        string[] shows = Game.Shows(log);
        Assert.Contains("guide none, state Procurando", shows[0]);
        Assert.Contains(log, l => l.StartsWith("[Info   :  DinguPet] [Dingu] guia = Bob (#1, avistou primeiro, "));
        Assert.Contains("guide Bob, state Seguindo", shows[1]);
    }

    [Fact]
    public void WalksTrotsOrRunsByDistance()
    {
        // Speeds of 1, 2 and 3 keep the gaits apart. The shows at 1 s, 4 s and 8 s after the guide
        // heads for x 60 must read walk (still rising, 0.5 to 1), trot and run.
        string[] log = new Game("[Follow]\nWalk speed = 1\nTrot speed = 2\nRun speed = 3\n")
            .Run(Game.Awake + "goto 0 60 0 0\nwait 1\nshow\nwait 3\nshow\nwait 4\nshow\n");
        string[] shows = Game.Shows(log);
        Assert.InRange(Game.Number(shows[0], "speed"), 0.5f, 1f);
        Assert.Equal(2f, Game.Number(shows[1], "speed"));
        Assert.Equal(3f, Game.Number(shows[2], "speed"));
    }

    [Theory]
    [InlineData("", "goto 0 12 0 0\nwait 9\n", "teleporte (atrás do guia: preso) para (10.")]
    [InlineData("Stuck seconds = 100\nTeleport distance = 10\n", "goto 0 15 0 0\nwait 6\n", "teleporte (atrás do guia: longe (13 m)) para (10.")]
    public void TeleportsBehindHisGuideWhenStuckOrFar(string settings, string script, string teleport)
    {
        // All speeds at zero keep him rooted, so a teleport is the only way he can reach the
        // guide. Each expected text stops at "(10." so any x starting with 10. matches.
        string[] log = new Game("[Follow]\nWalk speed = 0\nTrot speed = 0\nRun speed = 0\n" + settings).Run(Game.Awake + script);
        Assert.Contains(log, l => l.Contains(teleport));
    }

    [Fact]
    public void ADeadOrGoneGuideIsReplacedByTheNearest()
    {
        // The guide dies and then the next guide leaves. Each time the nearest player takes over.
        // The mourning line plays once, for the death only, not for the leave.
        string[] log = new Game().Run(Game.Awake + "join 1 Bob 80\njoin 2 Carl 80\ngoto 2 -4 0 2\nwait 1\ndie 0\nwait 1\nshow\nleave 1\nwait 1\nshow\n");
        Assert.Contains("[Info   :  DinguPet] [Dingu] guia = Bob (#1, Host morreu/saiu: vai até o mais próximo)", log);
        Assert.Contains("[Info   :  DinguPet] [Dingu] guia = Carl (#2, Bob morreu/saiu: vai até o mais próximo)", log);
        Assert.Equal(1, Game.Count(log, "sound: voz_luto"));
        string[] shows = Game.Shows(log);
        Assert.Contains("guide Bob", shows[0]);
        Assert.Contains("guide Carl", shows[1]);
    }

    [Fact]
    public void FollowsHisGuideInAndOutThroughTheEntrance()
    {
        string[] log = new Game().Run(Game.Awake + "goto 0 37 0 0\nwait 12\nenter 0\nwait 3\nshow\nexit 0\nwait 8\nshow\n");
        // Crossing entrance #0 moves him to (41.5, -100, 0) inside and back to (38.5, 0, 0)
        // outside, and the shows confirm each position.
        Assert.Contains("[Info   :  DinguPet] [Dingu] teleporte (atravessou a porta #0) para (41.50, -100.00, 0.00) dentro", log);
        Assert.Contains("[Info   :  DinguPet] [Dingu] teleporte (atravessou a porta #0) para (38.50, 0.00, 0.00) fora", log);
        string[] shows = Game.Shows(log);
        Assert.StartsWith("show: Dingu at (41.5, -100.0, 0.0) inside", shows[0]);
        Assert.StartsWith("show: Dingu at (38.5, 0.0, 0.0) outside", shows[1]);
    }

    [Fact]
    public void PressingELeadsHim_OnlyTheGuideTogglesStay()
    {
        // After local 1 the prompts in the shows are the ones player 1 sees. Bob's first e takes
        // the lead and his second toggles stay. Player 0's e then takes the lead back and clears
        // stay.
        string[] log = new Game().Run(Game.Awake + "join 1 Bob 80\nlocal 1\nwait 0.5\nshow\ne 1\nwait 0.5\nshow\ne 1\nwait 0.5\nshow\ne 0\nwait 0.5\nshow\n");
        Assert.Contains("[Info   :  DinguPet] [Dingu] guia = Bob (#1, [E])", log);
        Assert.Contains("[Info   :  DinguPet] [Dingu] fica aqui (Bob)", log);
        Assert.Contains("tip: Dingu: Dingu will wait here.", log);
        Assert.Contains("[Info   :  DinguPet] [Dingu] guia = Host (#0, [E])", log);
        string[] shows = Game.Shows(log);
        Assert.Contains("guide Host, state Seguindo, stay no", shows[0]);
        Assert.EndsWith("prompt \"Lead Dingu : [E]\"", shows[0]);
        Assert.EndsWith("prompt \"Dingu, stay : [E]\"", shows[1]);
        Assert.Contains("guide Bob, state Ficando, stay yes", shows[2]);
        Assert.EndsWith("prompt \"Dingu, follow me : [E]\"", shows[2]);
        Assert.Contains("guide Host, state Seguindo, stay no", shows[3]);
    }

    [Fact]
    public void CallKeyBringsHimFromFar_NotWhileAsleepOrDead()
    {
        // The first key comes before Awake, while he sleeps on the altar, and yields only the
        // asleep tip. The guide's e makes him stay, and the guide walks 40 m off. The next key
        // teleports him behind the guide and clears stay. After the guide dies the key does
        // nothing, so "Host chamou" appears exactly once.
        string[] log = new Game().Run("key 0\n" + Game.Awake + "e 0\nwait 0.5\ngoto 0 40 0 0\nwait 10\nkey 0\nwait 0.5\nshow\ndie 0\nkey 0\nwait 0.5\n");
        Assert.Contains("tip: Dingu: Dingu is asleep on his altar.", log);
        Assert.Contains(log, l => l.StartsWith("[Info   :  DinguPet] [Dingu] teleporte (atrás do guia: chamado) para (36."));
        Assert.Equal(1, Game.Count(log, "Host chamou"));
        Assert.Contains("tip: Dingu: Dingu is coming.", log);
        Assert.Contains("guide Host, state Seguindo, stay no", Game.Shows(log)[0]);
    }
}
