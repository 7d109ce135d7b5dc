/*
 * Monthly recurrence settings on top of the base recurrence info. They hold an interval count
 * defaulting to 1, a day number defaulting to 0, a week-day position and type, an occurrence type,
 * and a flag for counting days backwards, which defaults to false.
 */
namespace ZalleTor.App.Base.Recurrence;

public class MonthlyRecurrenceInfo : BaseRecurrenceInfo
{
    private int occureEvery = 1;
    public int OccureEvery
    {
        get { return occureEvery; }
        set { occureEvery = value; }
    }

    private int occureOnDay = 0;
    public int OccureOnDay
    {
        get { return occureOnDay; }
        set { occureOnDay = value; }
    }

    private MonthWeekDayPosition monthWeekDay;
    public MonthWeekDayPosition MonthWeekDay
    {
        get { return monthWeekDay; }
        set { monthWeekDay = value; }
    }

    private MonthlyWeekDayType weekDayType;
    public MonthlyWeekDayType WeekDayType
    {
        get { return weekDayType; }
        set { weekDayType = value; }
    }

    private OccurenceType occurenceType;
    public OccurenceType OccurenceType
    {
        get { return occurenceType; }
        set { occurenceType = value; }
    }

    private bool backwardDays = false;
    public bool BackwardDays
    {
        get { return backwardDays; }
        set { backwardDays = value; }
    }
}
