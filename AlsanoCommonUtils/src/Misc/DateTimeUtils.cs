using System;

namespace Alsano.CommonUtils.Misc;

/// <summary>
/// Most helpers stamp results as Utc without converting the input time.
/// </summary>
public static class DateTimeUtils
{
    /// <summary>
    /// Returns the UTC date - start of date(year/month/day) - without the hours/minutes
    /// </summary>
    /// <param name="utcSource">the time to take the date from</param>
    public static DateTime GetUtcDate(DateTime utcSource)
    {
        return new DateTime(utcSource.Year, utcSource.Month, utcSource.Day, 0, 0, 0, DateTimeKind.Utc);
    }

    public static DateTime MinDateTimeUtc(System.Collections.Generic.IEnumerable<DateTime> times)
    {
        // A null sequence and an empty one both return DateTime.MaxValue.
        if (times == null)
            return DateTime.MaxValue;

        long minTicks = DateTime.MaxValue.Ticks;
        foreach (var time in times)
           minTicks = Math.Min(minTicks, time.Ticks);

        // Input Kind is not kept: the result is always marked Utc.
        return new DateTime(minTicks, DateTimeKind.Utc);
    }

    public static DateTime MaxDateTimeUtc(System.Collections.Generic.IEnumerable<DateTime> times)
    {
        if (times == null)
            return DateTime.MinValue;

        long maxTicks = DateTime.MinValue.Ticks;
        foreach (var time in times)
            maxTicks = Math.Max(maxTicks, time.Ticks);

        return new DateTime(maxTicks, DateTimeKind.Utc);
    }

    /// <summary>
    /// return the start of month for the date insert
    /// </summary>
    public static DateTime MonthStartOf(DateTime date)
    {
        //  direct calc
        return new DateTime(date.Year, date.Month, 1,0,0,0,DateTimeKind.Utc);
    }
    
    /// <summary>
    /// return the start of the last month from a date inserted 
    /// </summary>
    public static DateTime LastMonthStartOf(DateTime date)
    {
        return MonthStartOf(date).AddMonths(-1);
    }

    public static bool IsStartOfMonth(DateTime date)
    {
        return date.Day == 1;
    }

    public static bool IsEndOfMonth(DateTime date)
    {
        // True on the last day of a month, e.g. Feb 29 in a leap year.
        return date.AddDays(1).Day == 1;
    }

    public static DateTime MonthEndDay(DateTime date)
    {
        //  direct calc
        var monthFixedDate = date.AddMonths(1);
        var firstDayOfMonthFixedDate = new DateTime(monthFixedDate.Year, monthFixedDate.Month, 1,0,0,0,DateTimeKind.Utc);
        return firstDayOfMonthFixedDate.AddDays(-1);
    }

    /// <summary>
    /// This method assumes that the week starts on Monday and ends on Sunday
    /// </summary>
    public static DateTime WeekStartOfForMondays(DateTime date)
    {
        date = date.Date;

        // Sunday counts as 6 days after Monday.
        int daysSinceMonday = date.DayOfWeek == DayOfWeek.Sunday ? 6 : date.DayOfWeek - DayOfWeek.Monday;

        return date.AddDays(-daysSinceMonday);
    }

    public static DateTime WeekStartOfForSundays(DateTime date)
    {
        date = date.Date;
        int daysSinceSunday = date.DayOfWeek - DayOfWeek.Sunday;
        return date.AddDays(-daysSinceSunday);
    }
    
    public static DateTime WeekEndDay(DateTime date, DayOfWeek weekStartDay )
    {
        // The end day is the day before weekStartDay; e.g. for a Monday start, a Wednesday date
        // gives (0 - 3 + 7) % 7 = 4 days to Sunday.
        int diff = (((int)weekStartDay+6) % 7 - (int)date.DayOfWeek + 7) % 7;
        
        return date.Date.AddDays(diff); 
    }

    public static DateTime FromUnixTime(long unixTime)
    {
        return DateTime.UnixEpoch.AddSeconds(unixTime);
    }

    public static long ToUnixTime(DateTime date)
    {
        // The Kind of date is not checked, so a local time is measured as if it were UTC.
        return Convert.ToInt64((date - DateTime.UnixEpoch).TotalSeconds);
    }

    /// <summary>
    /// return the date without any time from DateTime.Now
    /// </summary>
    public static DateTime GetNetDateNow()
    {
        return GetNetDate(DateTime.Now);
    }
    
    /// <summary>
    /// return the current day, with day = 1
    /// </summary>
    public static DateTime GetNetDayNow()
    {
        return GetNetDay(DateTime.Now);
    }

    public static DateTime GetNetDate(DateTime date)
    {
        return date.Date;
    }
    
    public static DateTime GetNetDay(DateTime date)
    {
        return GetNetDate(date).AddDays(-date.Day+1);
    }

}
