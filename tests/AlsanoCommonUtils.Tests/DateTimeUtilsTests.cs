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

    [Fact]
    public void MonthAndWeekBoundsAndUnixTime()
    {
        var wednesday = new DateTime(2024, 2, 14, 10, 0, 0);

        Assert.Equal(new DateTime(2024, 2, 1), DateTimeUtils.MonthStartOf(wednesday));
        Assert.Equal(new DateTime(2024, 1, 1), DateTimeUtils.LastMonthStartOf(wednesday));
        Assert.Equal(new DateTime(2024, 2, 29), DateTimeUtils.MonthEndDay(wednesday));
        Assert.True(DateTimeUtils.IsEndOfMonth(new DateTime(2024, 2, 29)) && DateTimeUtils.IsStartOfMonth(new DateTime(2024, 3, 1)));
        Assert.False(DateTimeUtils.IsEndOfMonth(new DateTime(2023, 2, 27)));
        Assert.Equal(new DateTime(2024, 2, 12), DateTimeUtils.WeekStartOfForMondays(wednesday));
        Assert.Equal(new DateTime(2024, 2, 12), DateTimeUtils.WeekStartOfForMondays(new DateTime(2024, 2, 18)));
        Assert.Equal(new DateTime(2024, 2, 11), DateTimeUtils.WeekStartOfForSundays(wednesday));
        Assert.Equal(new DateTime(2024, 2, 18), DateTimeUtils.WeekEndDay(wednesday, DayOfWeek.Monday));
        Assert.Equal(new DateTime(2024, 2, 17), DateTimeUtils.WeekEndDay(wednesday, DayOfWeek.Sunday));
        Assert.Equal(new DateTime(2024, 2, 14, 0, 0, 0, DateTimeKind.Utc), DateTimeUtils.GetUtcDate(wednesday));
        Assert.Equal(1700000000L, DateTimeUtils.ToUnixTime(DateTimeUtils.FromUnixTime(1700000000)));
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), DateTimeUtils.FromUnixTime(1700000000));
        Assert.Equal(new DateTime(2024, 1, 1), DateTimeUtils.MinDateTimeUtc(new[] { wednesday, new DateTime(2024, 1, 1) }));
        Assert.Equal(wednesday, DateTimeUtils.MaxDateTimeUtc(new[] { wednesday, new DateTime(2024, 1, 1) }));
        Assert.Equal(DateTime.MaxValue, DateTimeUtils.MinDateTimeUtc(null));
    }
}
