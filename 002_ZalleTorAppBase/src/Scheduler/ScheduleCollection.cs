/*
 * Holds an ordered list of time-of-day schedule items, parsed from a semicolon-separated string,
 * and finds the item in effect at a given time. Analyze appends to the existing list, so a second
 * call keeps the items from the first. FindItem returns the first match in list order, and
 * ActualPeriod applies it to the current local time.
 */
using System.Collections.Generic;

namespace ZalleTor.App.Base.Scheduler;

public class ScheduleCollection
{
    private List<ScheduleItem> schedules = new List<ScheduleItem>();

    public ScheduleCollection()
    {
    }

    public ScheduleCollection(string text)
    {
        Analyze(text);
    }

    public void Analyze(string text)
    {
        if (Logger.Log.IsDebugEnabled)
        {
            Logger.Log.DebugFormat("Analyze() spuštěno...");
            Logger.Log.DebugFormat("  text = {0}", text);
        }
        if (!string.IsNullOrEmpty(text))
        {
            string[] parted = text.Split(new char[] { ';' });
            foreach (string part in parted)
            {
                // Unparseable parts yield null and are skipped. For example,
                // "0800-1600=60;bad;1600-0800=300" adds two items.
                var item = ScheduleItem.TryParse(part);
                if (item != null)
                {
                    schedules.Add(item);
                }
            }
        }
        if (Logger.Log.IsDebugEnabled)
        {
            Logger.Log.DebugFormat("Analyze() hotovo, count = {0}", schedules.Count);
            for (int i = 0; i < schedules.Count; i++)
            {
                Logger.Log.DebugFormat(" [{0}] = {1}", i, schedules[i]);
            }
        }
    }

    public ScheduleItem FindItem(System.DateTime time)
    {
        ScheduleItem result = null;
        foreach (ScheduleItem schedule in schedules)
        {
            // When windows overlap, the item added earliest wins.
            if (schedule.IsActual(time))
            {
                result = schedule;
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Null means no item covers the current time.
    /// </summary>
    public int? ActualPeriod
    {
        get
        {
            ScheduleItem item = FindItem(System.DateTime.Now);
            if (item != null)
            {
                return item.PeriodInSeconds;
            }
            else
            {
                return null;
            }
        }
    }
}
