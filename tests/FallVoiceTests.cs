/*
 * Covers falls and the voice. Settings are written to the config file before the host starts, and
 * the log is then searched for log lines, tips and "sound:" lines. Stroll keeps the guide walking
 * back and forth so a trip can happen, and short fall settings make one happen within the script.
 * The voice tests count and compare sound lines. The footstep test slices the log between
 * successive show lines to see what played in each stretch.
 */
using System.Linq;
using Xunit;

namespace Tests;

public class FallVoiceTests
{
    /// <summary>Awake, then a minute and more of walking about with his guide.</summary>
    private static readonly string Stroll = Game.Awake + string.Concat(Enumerable.Repeat("goto 0 30 0 20\nwait 12\ngoto 0 -30 0 -20\nwait 12\n", 3));

    [Fact]
    public void TripsWhileWalking_AndGetsUpAloneOrHelped()
    {
        // A trip setting of 0.02 minutes (1.2 s) makes a fall show up within the stroll. Three
        // seconds of get-up-alone time lets him right himself with no help.
        string[] alone = new Game("[Falls]\nTrip minutes = 0.02\nGet up alone seconds = 3\n").Run(Stroll);
        Assert.Contains("[Info   :  DinguPet] [Dingu] tropeçou e caiu de costas", alone);
        Assert.Contains("sound: tombo_1 at Dingu(Clone), volume 0.80", alone);
        Assert.Contains("tip: Dingu: Dingu fell on his back! Hold [E] on him to help him up.", alone);
        Assert.Contains("[Info   :  DinguPet] [Dingu] levantou (conseguiu se virar sozinho)", alone);
        Assert.Contains("sound: voz_sozinho_1 at Voz, volume 1.00", alone);

        // With get-up-alone at 0 he stays down. The call key then only gives the help-first tip,
        // and it is the guide's e that gets him up.
        string[] helped = new Game("[Falls]\nTrip minutes = 0.02\nGet up alone seconds = 0\n").Run(Stroll + "key 0\nwait 5\nshow\ne 0\nwait 1\nshow\n");
        Assert.Contains("tip: Dingu: Dingu is on his back! Help him up first.", helped);
        Assert.Contains("[Info   :  DinguPet] [Dingu] levantou (Host ajudou)", helped);
        Assert.Contains("sound: levantar_1 at Voz, volume 0.80", helped);
        string[] shows = Game.Shows(helped);
        Assert.Contains("state Caido, stay no, fallen yes", shows[0]);
        Assert.EndsWith("prompt \"Help Dingu up : [E]\"", shows[0]);
        Assert.Contains("fallen no", shows[1]);
    }

    [Fact]
    public void VoiceKeepsPriorityWaitAndNeverTheSameTakeTwice()
    {
        // Trace of the timings: hit at 14 s, call key at 14.1, guide dies at 14.2, then hits at
        // 17.2, 21.2 and 28.2 s.
        string[] log = new Game().Run("buy Dingu\nland\nwait 14\nhit 0\nwait 0.1\nkey 0\nwait 0.1\ndie 0\nwait 3\nhit 0\nwait 4\nhit 0\nwait 7\nhit 0\n");
        // the call's line doesn't cut the bell's, the mourning does
        Assert.Contains("[Info   :  DinguPet] [Dingu] Host chamou", log);
        Assert.DoesNotContain(log, l => l.StartsWith("sound: voz_vindo"));
        Assert.Contains(log, l => l.StartsWith("sound: voz_luto"));
        // a bell each hit, but its line at most every 6 s, with the other take each time
        Assert.Equal(4, Game.Count(log, "sound: sino_"));
        string[] lines = log.Where(l => l.StartsWith("sound: voz_sino_")).ToArray();
        Assert.Equal(3, lines.Length);
        // Consecutive lines must differ, which checks that a take never repeats back to back.
        Assert.NotEqual(lines[0], lines[1]);
        Assert.NotEqual(lines[1], lines[2]);
    }

    [Fact]
    public void StandingStillHeMurmursAndLectures()
    {
        // Chant spacing is 2 to 3 s, so about 48 s standing still after waking gives both the
        // murmur and the lecture takes their turn.
        string[] log = new Game("[Voice]\nChant min seconds = 2\nChant max seconds = 3\n").Run("buy Dingu\nland\nwait 60\n");
        Assert.Contains(log, l => l.StartsWith("sound: voz_murmurio_"));
        Assert.Contains(log, l => l.StartsWith("sound: voz_sermao_"));
    }

    [Fact]
    public void OrganStylePlaysTheGenericTakes()
    {
        // With the Organ style only the generic fala_ takes play on the Voz source; no voz_ take
        // may appear.
        string[] log = new Game("[Voice]\nVoice style = Organ\n").Run(Game.Awake + "hit 0\nwait 1\n");
        Assert.Contains(log, l => l.StartsWith("sound: fala_") && l.EndsWith("at Voz, volume 1.00"));
        Assert.DoesNotContain(log, l => l.StartsWith("sound: voz_"));
    }

    [Fact]
    public void FootstepsWhileHeWalks_ABellWhenHit_AndNoHarm()
    {
        string[] log = new Game("[Sound]\nFootsteps volume = 0.3\n").Run(Game.Awake + "wait 2\nshow\nwait 3\nshow\ngoto 0 12 0 0\nwait 3\nshow\nhit 0\nhit 0\nhit 0\nwait 1\nshow\n");
        // These are the indexes of the show lines. log[at[0]..at[1]] is what printed during the 3
        // s he stood still. log[at[1]..at[2]] covers the guide's walk to x 12, where footsteps
        // must play at the configured 0.30 volume.
        int[] at = Enumerable.Range(0, log.Length).Where(i => log[i].StartsWith("show:")).ToArray();
        Assert.DoesNotContain(log[at[0]..at[1]], l => l.StartsWith("sound: passo_"));
        Assert.Contains(log[at[1]..at[2]], l => l.StartsWith("sound: passo_") && l.EndsWith("at Dingu(Clone), volume 0.30"));
        Assert.Equal(3, Game.Count(log, "sound: sino_"));
        // After three hits he is still following his guide, which is the "no harm" half of the
        // test.
        Assert.Contains("guide Host, state Seguindo", Game.Shows(log)[3]);
    }
}
