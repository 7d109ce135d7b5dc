/*
 * Produces the dates of a daily recurrence from the DailyRecurrenceInfo held in RecurrenceInfo.
 * Depending on WeekdaysOnly, the series is either every OccureEvery days from StartDate or every
 * weekday from StartDate on. GetNextDate walks the series from StartDate to the first date not
 * before a given date, and GetDates lists the series up to its end rule. Both rely on
 * getNextWeekday to skip Saturdays and Sundays.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.Base.Recurrence.Recurrencing
{
    internal class DailyRecurrence : BaseRecurrence
    {
        internal override DateTime GetNextDate(DateTime currentDate)
        {
            if (RecurrenceInfo == null)
                return DateTime.MinValue;

            // Weekday mode ignores OccureEvery, so the series is every Monday to Friday. A date
            // equal to currentDate counts as the next one.
            if (((DailyRecurrenceInfo)RecurrenceInfo).WeekdaysOnly)
            {
                DateTime weekday = getNextWeekday(RecurrenceInfo.StartDate, true);
                while (weekday < currentDate)
                    weekday = getNextWeekday(weekday, false);
                return weekday;
            }

            DailyRecurrenceInfo recInfo = (DailyRecurrenceInfo)RecurrenceInfo;

            DateTime iterator = recInfo.StartDate;
            DateTime retVal;

            // Steps from StartDate in strides of OccureEvery days until a date reaches
            // currentDate. Example: start on the 1st, every 3 days, current date the 5th gives the
            // 1st, then the 4th, and the 7th is returned.
            do
            {
                retVal = iterator;

                if (retVal >= currentDate)
                    break;
                else
                    iterator = iterator.AddDays(recInfo.OccureEvery);

            } while (retVal <= currentDate);

            return retVal;
        }

        internal override List<DateTime> GetDates()
        {
            if (RecurrenceInfo == null)
                return null;

            if (((DailyRecurrenceInfo)RecurrenceInfo).WeekdaysOnly)
                return getWeekdayDates();

            return getEveryDates();
        }

        /// <summary>
        /// With includeDateFrom, a weekday is returned as it is. Otherwise the search moves at
        /// least one day ahead and then past Saturday and Sunday, so a Friday gives the next
        /// Monday, and an included Saturday also gives the next Monday.
        /// </summary>
        private DateTime getNextWeekday(DateTime dateFrom, bool includeDateFrom)
        {
            DateTime retVal = dateFrom;

            if (includeDateFrom)
                if (dateFrom.DayOfWeek != DayOfWeek.Saturday && dateFrom.DayOfWeek != DayOfWeek.Sunday)
                    return retVal;

            do
            {
                retVal = retVal.AddDays(1);
            } while (retVal.DayOfWeek == DayOfWeek.Saturday || retVal.DayOfWeek == DayOfWeek.Sunday);

            return retVal;
        }

        private List<DateTime> getWeekdayDates()
        {
            List<DateTime> retVal = new List<DateTime>();
            DateTime iterator = getNextWeekday(RecurrenceInfo.StartDate, true);

            switch (RecurrenceInfo.EndType)
            {
                case RecurrenceEndType.NoEndDate:
                    // With no end date, the list is cut at MaxOccurrencesForNoEnd entries.
                    for (int i = 0; i < MaxOccurrencesForNoEnd; i++)
                    {
                        retVal.Add(iterator);
                        iterator = getNextWeekday(iterator, false);
                    }
                    break;

                case RecurrenceEndType.NumberOccurrences:
                    for (int i = 0; i < RecurrenceInfo.NumberOccurences; i++)
                    {
                        retVal.Add(iterator);
                        iterator = getNextWeekday(iterator, false);
                    }
                    break;

                case RecurrenceEndType.EndDate:
                    // The first date is added before the test, so the list has at least one entry.
                    // Later dates are added while they fall on or before EndDate.
                    do
                    {
                        retVal.Add(iterator);
                        iterator = getNextWeekday(iterator, false);
                    } while (iterator <= RecurrenceInfo.EndDate);
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Uses the same end rules as the weekday list, but the dates step by OccureEvery days from
        /// StartDate itself, whatever day of the week it is.
        /// </summary>
        private List<DateTime> getEveryDates()
        {
            List<DateTime> retVal = new List<DateTime>();
            DateTime iterator = RecurrenceInfo.StartDate;

            switch (RecurrenceInfo.EndType)
            {
                case RecurrenceEndType.NoEndDate:
                    for (int i = 0; i < MaxOccurrencesForNoEnd; i++)
                    {
                        retVal.Add(iterator);
                        iterator = iterator.AddDays(((DailyRecurrenceInfo)RecurrenceInfo).OccureEvery);
                    }
                    break;
                case RecurrenceEndType.NumberOccurrences:
                    for (int i = 0; i < RecurrenceInfo.NumberOccurences; i++)
                    {
                        retVal.Add(iterator);
                        iterator = iterator.AddDays(((DailyRecurrenceInfo)RecurrenceInfo).OccureEvery);
                    }
                    break;
                case RecurrenceEndType.EndDate:
                    do
                    {
                        retVal.Add(iterator);
                        iterator = iterator.AddDays(((DailyRecurrenceInfo)RecurrenceInfo).OccureEvery);
                    } while (iterator <= RecurrenceInfo.EndDate);

                    break;
            }
            return retVal;
        }
    }
}
