/*
 * Hourly recurrence, in which dates start at StartDate and advance by OccureEvery hours.
 * GetNextDate walks forward to the first date at or after a given moment. GetDates lists dates
 * until a count, an end date or the no-end cap is reached. They return DateTime.MinValue and null
 * respectively when RecurrenceInfo is unset, and both cast RecurrenceInfo to HourlyRecurrenceInfo,
 * so it must be of that type.
 */
using System.Collections.Generic;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Base.Recurrence.Recurrencing
{
    class HourlyRecurrence : BaseRecurrence
    {
        #region BaseRecurrence Members

        internal override System.DateTime GetNextDate(System.DateTime currentDate)
        {
            if (this.RecurrenceInfo == null)
                return System.DateTime.MinValue;

            HourlyRecurrenceInfo info = (HourlyRecurrenceInfo)this.RecurrenceInfo;

            // Walks from StartDate one step at a time, so the number of iterations grows with the
            // gap to currentDate. For example, with a start of 08:00, a step of 3 hours and a
            // current time of 13:30, the loop visits 08:00, 11:00 and 14:00 and returns 14:00. A
            // StartDate at or after currentDate is returned unchanged.
            System.DateTime candidate = info.StartDate;
            System.DateTime next;
            do
            {
                next = candidate;
                //jestliže je next (StartTime) vetší nebo rovno currentDate tak break;
                if (next >= currentDate) break;

                candidate = candidate.AddHours(info.OccureEvery);

            } while (next <= currentDate);

            return next;
        }

        internal override List<System.DateTime> GetDates()
        {
            if (this.RecurrenceInfo == null)
                return null;

            return this.getEveryDates();
        }

        private List<System.DateTime> getEveryDates()
        {
            List<System.DateTime> retVal = new List<System.DateTime>();
            System.DateTime currentDate = this.RecurrenceInfo.StartDate;
            // Each handled branch adds StartDate first. In the EndDate branch, do-while means
            // StartDate is included even when it lies after EndDate. Any other EndType value
            // yields an empty list.
            switch (this.RecurrenceInfo.EndType)
            {
                case RecurrenceEndType.NoEndDate:
                    for (int i = 0; i < this.MaxOccurrencesForNoEnd; i++)
                    {
                        retVal.Add(currentDate);
                        currentDate = currentDate.AddHours(((HourlyRecurrenceInfo)this.RecurrenceInfo).OccureEvery);
                    }
                    break;
                case RecurrenceEndType.NumberOccurrences:
                    for (int i = 0; i < this.RecurrenceInfo.NumberOccurences; i++)
                    {
                        retVal.Add(currentDate);
                        currentDate = currentDate.AddHours(((HourlyRecurrenceInfo)this.RecurrenceInfo).OccureEvery);
                    }
                    break;
                case RecurrenceEndType.EndDate:
                    do
                    {
                        retVal.Add(currentDate);
                        currentDate = currentDate.AddHours(((HourlyRecurrenceInfo)this.RecurrenceInfo).OccureEvery);
                    } while (currentDate <= this.RecurrenceInfo.EndDate);
                    break;
            }

            return retVal;
        }

        #endregion
    }
}
