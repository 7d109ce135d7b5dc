/*
 * Weekly recurrence settings: an interval count defaulting to 1 and a list of chosen weekdays.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.Base.Recurrence;

public class WeeklyRecurrenceInfo : BaseRecurrenceInfo
{
    private int occureEvery = 1;
    public int OccureEvery
    {
        get
        {
            return occureEvery;
        }
        set
        {
            occureEvery = value;
        }
    }

    /// <summary>
    /// This list has no setter and starts empty, so callers add to or clear the existing instance.
    /// </summary>
    private List<DayOfWeek> selectedDays = new List<DayOfWeek>();
    public List<DayOfWeek> SelectedDays
    {
        get
        {
            return selectedDays;
        }
    }
}
