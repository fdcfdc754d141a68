using System;
using System.Globalization;

/// <summary>
/// Utility methods for calculating time.
/// </summary>
public static class TimeUtils
{
    public static DateTime ConvertTimestampToDatetime(string timestamp)
    {
        try
        {
            // Needs exactly fourteen digits, year through second, with no separators.
            return DateTime.ParseExact(timestamp, "yyyyMMddHHmmss", 
                CultureInfo.InvariantCulture);
        }
        catch (ArgumentNullException ex)
        {
            LogUtil.Error("TimeUtils.ConvertTimestampToDatetime(): timestamp == null [" + ex.Message + "]");
        }
        catch (FormatException ex)
        {
            LogUtil.Error("TimeUtils.ConvertTimestampToDatetime(): Invalid format of timestamp (" + timestamp + ") [" + ex.Message + "]");
        }
        // Null or malformed input yields DateTime.MinValue rather than an exception, so callers
        // must test for it.
        return DateTime.MinValue;
    }

    /// <summary>
    /// Returns the number of seconds since 2000-01-01 UTC.
    /// </summary>
    public static int SecondsSince2000()
    {
        return SecondsSince2000From(DateTime.UtcNow);
    }

    /// <summary>
    /// Returns the number of seconds from 2000-01-01 to the given date.
    /// </summary>
    /// <param name="endDate">End of the interval.</param>
    public static int SecondsSince2000From(DateTime endDate)
    {
        // The base has no Kind and subtraction ignores Kind, so the result is counted in whatever
        // zone endDate is in. Fractions truncate toward zero.
        return (int) (endDate - new DateTime(2000, 1, 1)).TotalSeconds;
    }

    /// <summary>
    /// Returns the number of days since 2000-01-01 UTC.
    /// </summary>
    public static int DaysSince2000()
    {
        return DaysSince2000From(DateTime.UtcNow);
    }

    public static int DaysSince2000From(DateTime endDate)
    {
        // Partial days are dropped: 1.9 days gives 1.
        return (int)(endDate - new DateTime(2000, 1, 1)).TotalDays;
    }
}
