using Alsano.CommonUtils.Misc;

namespace Alsano.CommonUtils.Tests;

[Collection("Console")]
public class ConsoleUtilsTests
{
    private static void ShowDailyReport()
    {
    }

    [Fact]
    public void UserActionDescribesItselfFromItsMethodName()
    {
        Assert.Equal("Show Daily Report", new ConsoleUtils.UserAction(ShowDailyReport).Description);
    }

    [Fact]
    public void RatMenuNeverPicksAWeightZeroEntryAndThrowsWhenAllWeightsAreZero()
    {
        var picks = new List<int>();
        ConsoleCollection.Run("", () =>
        {
            for (int i = 0; i < 200; i++)
                picks.Add(ConsoleUtils.ShowRatMenu("", true, 0, 0, 1, 0, "never", 2, 5, "always"));
        });

        Assert.All(picks, pick => Assert.Equal(2, pick));
        Assert.Throws<Exception>(() => ConsoleCollection.Run("", () => ConsoleUtils.ShowRatMenu("", true, 0, 0, 1, 0, "a", 2, 0, "b")));
    }
}
