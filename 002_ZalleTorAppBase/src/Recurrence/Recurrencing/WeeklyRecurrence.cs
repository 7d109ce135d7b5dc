/*
 * Produces the dates of a weekly recurrence on the days in SelectedDays, repeating every
 * OccureEvery weeks. getNextDay finds the next selected day after a date, and both GetNextDate and
 * the list built by GetDates come from repeated calls to it.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.Base.Recurrence.Recurrencing
{
    internal class WeeklyRecurrence : BaseRecurrence
    {
        internal override DateTime GetNextDate(DateTime currentDate)
        {
            if (RecurrenceInfo == null)
                return DateTime.MinValue;

            return getNextDay(currentDate, false, true);
        }

        internal override List<DateTime> GetDates()
        {
            if (RecurrenceInfo == null)
                return null;

            return getEveryDates();
        }

        private DateTime getNextDay(DateTime dateFrom, bool includeDateFrom, bool useStartDate)
        {
            DateTime retVal;

            if (useStartDate)
                retVal = RecurrenceInfo.StartDate;
            else
                retVal = dateFrom;

            // On the GetNextDate path the search starts at StartDate, which is returned at once if
            // it is a selected day later than dateFrom.
            if (useStartDate && ((WeeklyRecurrenceInfo)RecurrenceInfo).SelectedDays.Contains(retVal.DayOfWeek) && retVal > dateFrom)
                return retVal;

            // Including dateFrom steps back one day, so the loop's first step lands on dateFrom
            // itself. The acceptance test then drops the later-than check, and the week skip is
            // turned off.
            if (includeDateFrom)
                retVal = retVal.AddDays(-1);

            DateTime? retDate = null;

            do
            {
                // On reaching LastDayOfWeek, OccureEvery - 1 whole weeks are skipped. Example:
                // with Monday and Wednesday selected, every 2 weeks and a week ending on Sunday, a
                // search from a Wednesday reaches Sunday, jumps 7 days, and returns the Monday 12
                // days later.
                if (retVal.DayOfWeek == RecurrenceInfo.LastDayOfWeek &&
                    ((WeeklyRecurrenceInfo)RecurrenceInfo).OccureEvery > 1 && !includeDateFrom)
                    retVal = retVal.AddDays((((WeeklyRecurrenceInfo)RecurrenceInfo).OccureEvery - 1) * 7);

                retVal = retVal.AddDays(1);

                if (((WeeklyRecurrenceInfo)RecurrenceInfo).SelectedDays.Contains(retVal.DayOfWeek) && (retVal > dateFrom || includeDateFrom))
                    retDate = retVal;
            } while (retDate == null);

            return retDate.Value;
        }

        private List<DateTime> getEveryDates()
        {
            List<DateTime> retVal = new List<DateTime>();
            DateTime iterator = getNextDay(RecurrenceInfo.StartDate, true, false);

            switch (RecurrenceInfo.EndType)
            {
                case RecurrenceEndType.NoEndDate:
                    for (int i = 0; i < MaxOccurrencesForNoEnd; i++)
                    {
                        retVal.Add(iterator);
                        iterator = getNextDay(iterator, false, false);
                    }
                    break;

                case RecurrenceEndType.NumberOccurrences:
                    for (int i = 0; i < RecurrenceInfo.NumberOccurences; i++)
                    {
                        retVal.Add(iterator);
                        iterator = getNextDay(iterator, false, false);
                    }
                    break;

                case RecurrenceEndType.EndDate:
                    do
                    {
                        retVal.Add(iterator);
                        iterator = getNextDay(iterator, false, false);
                    } while (iterator < RecurrenceInfo.EndDate);
                    break;
            }
            return retVal;
        }
    }
}
