/*
 * One time-of-day window with a period in seconds, where begin and end are clock times written as
 * HHMM integers. TryParse reads "begin-end=period" text and never throws. IsActual tests a time
 * against the window, including windows that wrap past midnight.
 */
using System;

namespace ZalleTor.App.Base.Scheduler;

public class ScheduleItem
{
    private int begin;
    public int Begin
    {
        get { return begin; }
        set { begin = value; }
    }

    private int end;
    public int End
    {
        get { return end; }
        set { end = value; }
    }

    private int periodInSeconds;
    public int PeriodInSeconds
    {
        get { return periodInSeconds; }
        set { periodInSeconds = value; }
    }

    public ScheduleItem(int begin, int end, int periodInSeconds)
    {
        this.begin = begin;
        this.end = end;
        this.periodInSeconds = periodInSeconds;
    }

    public static ScheduleItem TryParse(string text)
    {
        if (Logger.Log.IsDebugEnabled)
        {
            Logger.Log.DebugFormat("ScheduleItem.TryParse spuštěno...");
            Logger.Log.DebugFormat("  test = {0}", text);
        }
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        try
        {
            ScheduleItem result = null;
            // Both '-' and '=' act as delimiters. "0800-1600=60" gives 800, 1600 and 60, and
            // "0800=1600-60" parses the same way. Any piece count other than three returns null.
            string[] parsed = text.Split(new char[] { '-', '=' });
            if (parsed.Length == 3)
            {
                int begin = int.Parse(parsed[0]);
                int end = int.Parse(parsed[1]);
                int period = int.Parse(parsed[2]);
                result = new ScheduleItem(begin, end, period);
            }
            else
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("  rozdělení nemá správný počet položek...");
                }
            }
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("ScheduleItem.TryParse hotovo, result = {0}", result);
            }
            return result;
        }
        catch (Exception exception)
        {
            Logger.Log.Error("Chyba parsování ScheduleItem text = " + text, exception);
            return null;
        }
    }

    public bool IsActual(DateTime testTime)
    {
        // Seconds are ignored; 14:35:59 becomes 1435.
        int testValue = testTime.Hour * 100 + testTime.Minute;
        if (begin <= end)
        {
            return (begin <= testValue && testValue <= end);
        }
        else
        {
            // When begin is greater than end, the window wraps past midnight. With begin 2200 and
            // end 0600, 23:00 (2300 >= 2200) and 05:30 (530 <= 600) match, but 12:00 does not.
            return (testValue <= end) || (testValue >= begin);
        }
    }

    public bool IsActualNow
    {
        get { return IsActual(DateTime.Now); }
    }

    public override string ToString()
    {
        // Values are padded to four digits, so a begin of 800 prints as 0800.
        return string.Format("[{0:0000} - {1:0000} perioda = {2}]", this.begin, this.end, this.periodInSeconds);
    }
}
