/*
 * Covers carrying items. Each test starts from Outside, with the pet awake and the guide at x 12.
 * It uses grab and e to hand an item over, order it dropped or take it back, and reads the item
 * field and prompt from show lines. The [Items] settings block items by name or turn off heavy
 * slowdown.
 */
using Xunit;

namespace Tests;

public class ItemTests
{
    private const string Outside = Game.Awake + "goto 0 12 0 0\nwait 4\n";

    [Fact]
    public void GivenAnItemHeCarriesIt_DropsItOnOrder_AndByHimselfInTheShip()
    {
        // The Bottle is given and then dropped on order. It is given again, and the guide walks to
        // (-2, 0, 1) so the pet enters the ship, where he drops it on his own.
        string[] log = new Game().Run(Outside + "grab 0 Bottle\nwait 0.1\nshow\ne 0\nwait 0.5\nshow\ne 0\nwait 0.5\nshow\n"
                                      + "grab 0 Bottle\ne 0\nwait 0.5\ngoto 0 -2 0 1\nwait 6\nshow\n");
        string[] shows = Game.Shows(log);
        Assert.EndsWith("item none, dancing no (glow 1.00, front paws 0.03/0.03), prompt \"Give to Dingu : [E]\"", shows[0]);
        Assert.Equal(2, Game.Count(log, "[Dingu] pegou Bottle (peso 1.10, duas mãos False)"));
        Assert.EndsWith("prompt \"Dingu, drop it : [E]\"", shows[1]);
        Assert.Contains("item Bottle", shows[1]);
        Assert.Contains(log, l => l.StartsWith("[Info   :  DinguPet] [Dingu] larga Bottle (o guia pediu) em (1"));
        Assert.Contains("item none", shows[2]);
        // The drop log line must include the ship part of its position.
        Assert.Contains(log, l => l.StartsWith("[Info   :  DinguPet] [Dingu] larga Bottle (entrou na nave) em (") && l.Contains(" na nave ("));
        Assert.Contains("in the ship", shows[3]);
        Assert.Contains("item none", shows[3]);
    }

    [Fact]
    public void APlayerTakesItBackFromHisMouth_TheLadderToo()
    {
        // The second grab by the player pulls the Ladder out of the pet's mouth.
        string[] log = new Game().Run(Outside + "grab 0 Ladder\ne 0\nwait 1\nshow\ngrab 0 Ladder\nwait 0.5\nshow\n");
        Assert.Contains("[Info   :  DinguPet] [Dingu] pegou Ladder (peso 1.30, duas mãos False)", log);
        Assert.Contains("[Info   :  DinguPet] [Dingu] alguém pegou Ladder da boca dele", log);
        string[] shows = Game.Shows(log);
        Assert.Contains("item Ladder", shows[0]);
        Assert.Contains("item none", shows[1]);
    }

    [Fact]
    public void ABlockedItemIsRefused()
    {
        // The blocked list still catches Bottle though it is written "bottle" after a comma and a
        // space.
        string[] log = new Game("[Items]\nBlocked items = Shovel, bottle\n").Run(Outside + "grab 0 Bottle\nwait 0.1\nshow\ne 0\nwait 1\nshow\n");
        string[] shows = Game.Shows(log);
        Assert.EndsWith("prompt \"Dingu won't carry this\"", shows[0]);
        Assert.DoesNotContain(log, l => l.Contains("pegou"));
        Assert.Contains("item none", shows[1]);
    }

    [Theory]
    [InlineData("", 2.6f)]
    [InlineData("[Items]\nHeavy slowdown = false\n", 3.5f)]
    public void AHeavyItemSlowsHimDown(string settings, float speed)
    {
        string[] log = new Game(settings).Run(Outside + "grab 0 Engine\ne 0\nwait 0.5\ngoto 0 20 0 0\nwait 1.5\nshow\n");
        Assert.Contains("[Info   :  DinguPet] [Dingu] pegou Engine (peso 1.90, duas mãos False)", log);
        // With the default setting the Engine (weight 1.90) holds him to 2.6 while following the
        // guide to x 20. With slowdown off he reaches 3.5.
        Assert.Equal(speed, Game.Number(Game.Shows(log)[0], "speed"));
    }
}
