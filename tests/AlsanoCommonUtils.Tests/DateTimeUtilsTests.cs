using Alsano.CommonUtils.Misc;

namespace Alsano.CommonUtils.Tests;

public class DateTimeUtilsTests
{
    [Fact]
    public void GetNetDateIsMidnightOfTheDayWithItsKind()
    {
        var time = new DateTime(2024, 5, 6, 13, 14, 15, 16, DateTimeKind.Utc).AddTicks(1234);

        var date = DateTimeUtils.GetNetDate(time);

        Assert.Equal(new DateTime(2024, 5, 6, 0, 0, 0, DateTimeKind.Utc), date);
        Assert.Equal(DateTimeKind.Utc, date.Kind);
        Assert.Equal(new DateTime(2024, 5, 1), DateTimeUtils.GetNetDay(time));
        Assert.Equal(DateTime.Today, DateTimeUtils.GetNetDateNow());
    }
}
