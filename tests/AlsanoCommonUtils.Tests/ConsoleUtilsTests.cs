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
}
