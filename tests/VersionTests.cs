/*
 * Joins players announcing protocol 79, no protocol and 80. Only the mismatched and the missing
 * versions produce warnings. Dan joins a second time and the show must not change, so a joining
 * copy receives the current state, including stay.
 */
using Xunit;

namespace Tests;

public class VersionTests
{
    [Fact]
    public void WarnsAboutOtherOrNoProtocolVersions_AndAJoiningCopyGetsTheState()
    {
        string[] log = new Game().Run("join 1 Bob 79\n" + Game.Awake + "join 2 Carl\njoin 3 Dan 80\nwait 3\ne 0\nwait 0.5\ne 0\nwait 0.5\nshow\njoin 3 Dan 80\nshow\n");
        Assert.Contains("[Warning:  DinguPet] [Dingu] Bob está com outro DinguPet (protocolo 79, o host tem 80)", log);
        Assert.Contains("[Warning:  DinguPet] [Dingu] Carl parece estar com um DinguPet antigo (sem a voz nova e a dança)", log);
        Assert.Contains("tip: Dingu: Carl seems to have an older DinguPet (no new voice or dance). Everyone should use the same version.", log);
        // Dan's matching protocol must produce no version line naming him.
        Assert.DoesNotContain(log, l => l.Contains("Dan ") && l.Contains("DinguPet ("));
        string[] shows = Game.Shows(log);
        Assert.Contains("stay yes", shows[0]);
        Assert.Equal(shows[0], shows[1]);
    }
}
