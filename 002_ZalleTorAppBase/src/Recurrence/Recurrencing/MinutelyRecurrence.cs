/*
 * Computes minute-based recurrence dates from the MinutelyRecurrenceInfo held in RecurrenceInfo,
 * stepping forward from StartDate by OccureEvery minutes.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.Base.Recurrence.Recurrencing {
	class MinutelyRecurrence : BaseRecurrence {

		internal override DateTime GetNextDate(DateTime currentDate) {
			if (RecurrenceInfo == null)
				return DateTime.MinValue;		// chybný stav
			MinutelyRecurrenceInfo rec = (MinutelyRecurrenceInfo)this.RecurrenceInfo;
			DateTime candidate = rec.StartDate;

			DateTime next;
			// Returns the first step at or after currentDate, or StartDate itself when it is not
			// earlier. For example, start 10:00, every 15 minutes and current 10:20 steps through
			// 10:00 and 10:15, then returns 10:30.
			do {
				next = candidate;
				if (next >= currentDate)
					break;

				candidate = candidate.AddMinutes(rec.OccureEvery);
			} while (next <= currentDate);

			return next;
		}	// end GetNextDate()


		internal override List<DateTime> GetDates() {
			if (RecurrenceInfo == null)
				return null;		// chybný stav

			return getEveryDates();
		}	// end GetDates()


		private List<DateTime> getEveryDates() {
			List<DateTime> dates = new List<DateTime>();

			DateTime currentDate = RecurrenceInfo.StartDate;

			switch (RecurrenceInfo.EndType) {
				case RecurrenceEndType.NoEndDate:
					// With no end date, the list is capped at MaxOccurrencesForNoEnd entries.
					for (int ii = 0; ii < MaxOccurrencesForNoEnd; ii++) {
						dates.Add(currentDate);
						currentDate = currentDate.AddMinutes(((MinutelyRecurrenceInfo)RecurrenceInfo).OccureEvery);
					}
					break;
				case RecurrenceEndType.NumberOccurrences:
					for (int ii = 0; ii < RecurrenceInfo.NumberOccurences; ii++) {
						dates.Add(currentDate);
						currentDate = currentDate.AddMinutes(((MinutelyRecurrenceInfo)RecurrenceInfo).OccureEvery);
					}
					break;
				case RecurrenceEndType.EndDate:
					// The do-while adds StartDate even when it already lies past EndDate, then
					// adds each later step up to and including EndDate.
					do {
						dates.Add(currentDate);
						currentDate = currentDate.AddMinutes(((MinutelyRecurrenceInfo)RecurrenceInfo).OccureEvery);
					} while (currentDate <= RecurrenceInfo.EndDate);
					break;
			}

			return dates;
		}	// end getEveryDates


	}	// end class MinutelyRecurrence
}
