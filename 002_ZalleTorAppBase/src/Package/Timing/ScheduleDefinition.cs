/*
 * Holds a timing definition: an optional interval start and stop, a schedule type, a periodicity,
 * and day-of-week, day-of-month and day-of-year settings. Equality compares every one of these
 * fields, and the hash uses only a subset of them.
 */
using System;

namespace ZalleTor.App.Base.Package.Timing;

[Serializable]
public class ScheduleDefinition : IEquatable<ScheduleDefinition>
{
    private DateTime? intervalStart = null;
    public DateTime? IntervalStart
    {
        get { return intervalStart; }
        set { intervalStart = value; }
    }

    private DateTime? intervalStop = null;
    public DateTime? IntervalStop
    {
        get { return intervalStop; }
        set { intervalStop = value; }
    }

    private ScheduleTypeEnum scheduleType;
    public ScheduleTypeEnum ScheduleType
    {
        get { return scheduleType; }
        set { scheduleType = value; }
    }


    /// <summary>
    /// Defaults to 1, as does dayOfMonth below.
    /// </summary>
    private int periodicity = 1;
    public int Periodicity
    {
        get { return periodicity; }
        set { periodicity = value; }
    }

    /// <summary>
    /// Starts as a fresh instance rather than null, although the setter can still assign null.
    /// </summary>
    private DaysOfWeek dayOfWeeks = new DaysOfWeek();
    public DaysOfWeek DayOfWeeks
    {
        get { return dayOfWeeks; }
        set { dayOfWeeks = value; }
    }

    private int dayOfMonth = 1;
    public int DayOfMonth
    {
        get { return dayOfMonth; }
        set { dayOfMonth = value; }
    }

    private bool dayOfMonthBackwards = false;
    public bool DayOfMonthBackwards
    {
        get { return dayOfMonthBackwards; }
        set { dayOfMonthBackwards = value; }
    }

    private DateTime dayOfYear;
    public DateTime DayOfYear
    {
        get { return dayOfYear; }
        set { dayOfYear = value; }
    }

    /// <summary>
    /// Nullable interval bounds compare as equal when both are null and as unequal when only one is
    /// null.
    /// </summary>
    public bool Equals(ScheduleDefinition other)
    {
        if (other == null)
        {
            return false;
        }
        if (this.dayOfMonth != other.dayOfMonth
            || this.dayOfMonthBackwards != other.dayOfMonthBackwards
            || this.dayOfYear != other.dayOfYear
            || this.intervalStart != other.intervalStart
            || this.intervalStop != other.intervalStop
            || this.periodicity != other.periodicity
            || this.scheduleType != other.scheduleType)
        {
            return false;
        }
        // A null dayOfWeeks on this side matches only a null on the other side. Otherwise the
        // result comes from DaysOfWeek.Equals.
        if (this.dayOfWeeks == null
            ? other.dayOfWeeks != null
            : !this.dayOfWeeks.Equals(other.dayOfWeeks))
        {
            return false;
        }
        
        return true;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as ScheduleDefinition);
    }

    /// <summary>
    /// The hash uses only intervalStart, or scheduleType when there is no start. Equal definitions
    /// share both values, so they always hash alike. Two definitions with the same start but
    /// different periodicity collide yet compare unequal, which the hashing contract allows.
    /// </summary>
    public override int GetHashCode()
    {
        if (this.intervalStart.HasValue)
        {
            return this.intervalStart.Value.GetHashCode();
        }
        else
        {
            return this.scheduleType.GetHashCode();
        }
    }
}
