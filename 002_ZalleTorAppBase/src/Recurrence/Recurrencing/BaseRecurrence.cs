/*
 * Base for recurrence calculators. A subclass reads its settings from RecurrenceInfo and returns
 * either the first date not before a given moment or the whole list of dates.
 * MaxOccurrencesForNoEnd caps the length of an open-ended series.
 */
using System;
using System.Collections.Generic;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Base.Recurrence.Recurrencing
{
    abstract class BaseRecurrence
    {
        private BaseRecurrenceInfo recurrenceInfo;

        private int maxOccurrencesForNoEnd;

        abstract internal DateTime GetNextDate(DateTime currentDate);
        abstract internal List<DateTime> GetDates();

        #region Properties
            
        internal BaseRecurrenceInfo RecurrenceInfo
        {
            get { return this.recurrenceInfo; }
            set { this.recurrenceInfo = value; }
        }

        internal int MaxOccurrencesForNoEnd
        {
            get { return this.maxOccurrencesForNoEnd; }
            set { this.maxOccurrencesForNoEnd = value; }
        }
        #endregion
    }
}
