/*
 * Computes the dates of a yearly recurrence from the YearlyRecurrenceInfo held in RecurrenceInfo.
 * An occurrence is either a fixed day of a month or an ordinal day, weekday, weekend day or named
 * weekday of a month. GetDates and GetNextDate pick the method by OccurenceType. Both kinds walk
 * forward from StartDate in steps of OccureEvery years. Lists stop after MaxOccurrencesForNoEnd
 * dates, after NumberOccurences dates, or once past EndDate. Each occurrence keeps the hour,
 * minute and second of StartDate, and the day is worked out again after every step because
 * AddYears keeps the old day of the month.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.Base.Recurrence.Recurrencing
{
	/// <summary>
	/// Recurrence that recurs at yearly intervals.
	/// </summary>
	class YearlyRecurrence : BaseRecurrence
	{
		/// <summary>
		/// Gets the recurrence info as yearly recurrence info.
		/// </summary>
		private YearlyRecurrenceInfo YearlyInfo
		{
			// The cast runs on every access, so a RecurrenceInfo of another type makes it throw
			// InvalidCastException.
			get { return (YearlyRecurrenceInfo)RecurrenceInfo; }
		}

		/// <summary>
		/// Gets the next occurrence date.
		/// </summary>
		/// <param name="currentDate">The date to start from.</param>
		/// <returns>The date of the next occurrence.</returns>
		internal override DateTime GetNextDate(DateTime currentDate)
		{
			// With no info, this returns DateTime.MinValue, while GetDates returns null.
			if (RecurrenceInfo == null)
				return DateTime.MinValue;

			if (YearlyInfo.OccurenceType == OccurenceType.OnSpecificDay)
			{
				return getNextSpecificDate(currentDate);
			}

			return getNextCustomDayDate(currentDate);
		}


		/// <summary>
		/// Gets all the occurrence dates for this recurrence.
		/// </summary>
		/// <returns>List of dates.</returns>
		internal override List<DateTime> GetDates()
		{
			if (RecurrenceInfo == null)
				return null;

			if (this.YearlyInfo.OccurenceType == OccurenceType.OnSpecificDay)
			{
				return getSpecificDayDates();
			}

			return getCustomDayDates();
		}

		/// <summary>
		/// Gets the custom date.
		/// </summary>
		/// <param name="date">The date.</param>
		/// <returns>The custom date.</returns>
		private DateTime getCustomDate(DateTime date)
		{
			// Only the year and the time of the given date are used; the month always comes from
			// OccureOnMonth.
			int month = YearlyInfo.OccureOnMonth;
			int day = 1;
			int year = date.Year;

			DateTime occurrence = new DateTime(year, month, day, date.Hour, date.Minute, date.Second);
			int daysInMonth = DateTime.DaysInMonth(year, month);

			MonthlyWeekDayType dayType = YearlyInfo.WeekDayType;
			MonthWeekDayPosition weekdayPos = YearlyInfo.MonthWeekDay;

			switch (dayType)
			{
				case MonthlyWeekDayType.Day:
					// For Last, the result is the month's final day; any other position uses its
					// integer value plus one as the day, so value 2 gives the 3rd.
					if (weekdayPos == MonthWeekDayPosition.Last)
					{
						occurrence = new DateTime(year, month, daysInMonth,occurrence.Hour, occurrence.Minute, occurrence.Second);
					}
					else
					{
						occurrence = new DateTime(year, month, (int)weekdayPos + 1, occurrence.Hour, occurrence.Minute, occurrence.Second);
					}
					break;
				case MonthlyWeekDayType.Weekday:
					// Walks from day 1 counting Monday to Friday and stops at match number
					// (position value + 1); for Last it scans the whole month and keeps the latest
					// weekday seen.
					int weekdayCount = 0;
					DateTime lastWorkDay = occurrence;
					do
					{
						if (occurrence.DayOfWeek != DayOfWeek.Saturday && occurrence.DayOfWeek != DayOfWeek.Sunday)
						{
							if (weekdayPos != MonthWeekDayPosition.Last)
							{
								weekdayCount++;
								if (weekdayCount == (int)weekdayPos + 1)
									break;
							}
							else
								lastWorkDay = occurrence;
						}
						occurrence = occurrence.AddDays(1);
						day++;
					}
					while (day <= daysInMonth);

					if (weekdayPos == MonthWeekDayPosition.Last)
						occurrence = lastWorkDay;
					break;
				case MonthlyWeekDayType.WeekendDay:
					// Same walk as the weekday case, but it counts only Saturdays and Sundays.
					int weekendDayCount = 0;
					DateTime lastWeekendDay = occurrence;
					do
					{
						if (occurrence.DayOfWeek == DayOfWeek.Saturday || occurrence.DayOfWeek == DayOfWeek.Sunday)
						{
							if (weekdayPos != MonthWeekDayPosition.Last)
							{
								weekendDayCount++;
								if (weekendDayCount == (int)weekdayPos + 1)
									break;
							}
							else
								lastWeekendDay = occurrence;
						}
						occurrence = occurrence.AddDays(1);
						day++;
					}
					while (day <= daysInMonth);

					if (weekdayPos == MonthWeekDayPosition.Last)
						occurrence = lastWeekendDay;
					break;
				case MonthlyWeekDayType.Sunday:
					occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Sunday, daysInMonth, weekdayPos);
					break;
				case MonthlyWeekDayType.Monday:
					occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Monday, daysInMonth, weekdayPos);
					break;
				case MonthlyWeekDayType.Tuesday:
					occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Tuesday, daysInMonth, weekdayPos);
					break;
				case MonthlyWeekDayType.Wednesday:
					occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Wednesday, daysInMonth, weekdayPos);
					break;
				case MonthlyWeekDayType.Thursday:
					occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Thursday, daysInMonth, weekdayPos);
					break;
				case MonthlyWeekDayType.Friday:
					occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Friday, daysInMonth, weekdayPos);
					break;
				case MonthlyWeekDayType.Saturday:
					occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Saturday, daysInMonth, weekdayPos);
					break;
			}
			return occurrence;
		}

		/// <summary>
		/// Same counting walk for one DayOfWeek. For example, with position value 1 and Tuesday, in
		/// a month starting on a Monday, matches fall on the 2nd and 9th, so the 9th is returned.
		/// </summary>
		private DateTime getCustomWeekday(DateTime date, DayOfWeek weekday, int daysInMonth, MonthWeekDayPosition weekdayPos)
		{
			int day = 1;
			int matchCount = 0;
			DateTime lastOccurrence = date;
			DateTime current=date;

			do
			{
				if (current.DayOfWeek == weekday)
				{
					if (weekdayPos != MonthWeekDayPosition.Last)
					{
						matchCount++;
						if (matchCount == (int)weekdayPos + 1)
							break;
					}
					else
						lastOccurrence = current;
				}
				current = current.AddDays(1);
				day++;
			}
			while (day <= daysInMonth);

			if (weekdayPos == MonthWeekDayPosition.Last)
				current = lastOccurrence;
			return current;
		}
		/// <summary>
		/// Restores OccureOnDay after AddYears has moved the day down to fit a shorter month. For a
		/// target of the 29th starting 2024-02-29 with a step of 1: 2025-02-28 stays unchanged
		/// because February has only 28 days, while 2028-02-28 goes back to the 29th.
		/// </summary>
		private DateTime getCorrectedDate(DateTime date)
		{
			DateTime corrDate = date;
			int day = YearlyInfo.OccureOnDay;
			int daysInMonth = DateTime.DaysInMonth(corrDate.Year, corrDate.Month);

			if (corrDate.Day < day && daysInMonth > corrDate.Day)
			{
				if (day > daysInMonth)
				{
					corrDate = new DateTime(corrDate.Year, corrDate.Month, daysInMonth,corrDate.Hour,corrDate.Minute,corrDate.Second);
				}
				else
				{
					corrDate = new DateTime(corrDate.Year, corrDate.Month, day, corrDate.Hour, corrDate.Minute, corrDate.Second);
				}
			}
			return corrDate;
		}

		private List<DateTime> getCustomDayDates()
		{
			List<DateTime> dates = new List<DateTime>();
			DateTime occurrence = RecurrenceInfo.StartDate;

			switch (RecurrenceInfo.EndType)
			{
				case RecurrenceEndType.NoEndDate:
					for (int i = 0; i < MaxOccurrencesForNoEnd; i++)
					{
						occurrence = this.getCustomDate(occurrence);
						// When this year's computed date falls before StartDate, the first
						// occurrence moves to the next year.
						if (occurrence < RecurrenceInfo.StartDate)
						{
							occurrence = occurrence.AddYears(1);
							occurrence = this.getCustomDate(occurrence);
						}
						dates.Add(occurrence);
						occurrence = occurrence.AddYears(YearlyInfo.OccureEvery);
					}
					break;
				case RecurrenceEndType.NumberOccurrences:
					for (int i = 0; i < this.RecurrenceInfo.NumberOccurences; i++)
					{
						occurrence = this.getCustomDate(occurrence);
						if (occurrence < RecurrenceInfo.StartDate)
						{
							occurrence = occurrence.AddYears(1);
							occurrence = this.getCustomDate(occurrence);
						}
						dates.Add(occurrence);
						occurrence = occurrence.AddYears(YearlyInfo.OccureEvery);
					}
					break;
				case RecurrenceEndType.EndDate:
					// The do-while always adds at least one date. The test checks the previous
					// occurrence shifted by OccureEvery years, before getCustomDate works out the
					// new day.
					do
					{
						occurrence = this.getCustomDate(occurrence);
						if (occurrence < RecurrenceInfo.StartDate)
						{
							occurrence = occurrence.AddYears(1);
							occurrence = this.getCustomDate(occurrence);
						}
						dates.Add(occurrence);
						occurrence = occurrence.AddYears(YearlyInfo.OccureEvery);
					}
					while (occurrence <= RecurrenceInfo.EndDate);
					break;
			}
			return dates;
		}
		private List<DateTime> getSpecificDayDates()
		{
			List<DateTime> dates = new List<DateTime>();
			DateTime occurrence = RecurrenceInfo.StartDate;
			int day = YearlyInfo.OccureOnDay;
			int month = YearlyInfo.OccureOnMonth;
			// A day past the month's end in StartDate's year is moved down to the last day, for
			// example 31 becomes 30 in a 30-day month.
			int daysInMonth = DateTime.DaysInMonth(occurrence.Year, month);
			if (daysInMonth < day)
				day = daysInMonth;
			DateTime dateThisYear = new DateTime(occurrence.Year, month, day, occurrence.Hour, occurrence.Minute, occurrence.Second);

			// The first occurrence is this year's date unless it falls before StartDate, in which
			// case it is the same date one year later.
			if (dateThisYear < occurrence)
			{
				occurrence = dateThisYear.AddYears(1);
			}
			else
			{
				occurrence = dateThisYear;
			}

			switch (RecurrenceInfo.EndType)
			{
				case RecurrenceEndType.NoEndDate:
					for (int i = 0; i < MaxOccurrencesForNoEnd; i++)
					{
						dates.Add(occurrence);
						occurrence = occurrence.AddYears(YearlyInfo.OccureEvery);
						occurrence = this.getCorrectedDate(occurrence);
					}
					break;
				case RecurrenceEndType.NumberOccurrences:
					for (int i = 0; i < RecurrenceInfo.NumberOccurences; i++)
					{
						dates.Add(occurrence);
						occurrence = occurrence.AddYears(YearlyInfo.OccureEvery);
						occurrence = this.getCorrectedDate(occurrence);
					}
					break;
				case RecurrenceEndType.EndDate:
					// As in the custom case, at least one date is always added, but here the loop
					// continues only while the next date is strictly before EndDate.
					do
					{
						dates.Add(occurrence);
						occurrence = occurrence.AddYears(YearlyInfo.OccureEvery);
						occurrence = this.getCorrectedDate(occurrence);
					}
					while (occurrence < RecurrenceInfo.EndDate);
					break;
			}
			return dates;
		}
		/// <summary>
		/// Replays the walk from StartDate until a date falls after the given one. For example,
		/// with a step of 2, a start in 2020 and a given date in mid-2023, it passes the 2020 and
		/// 2022 dates and returns the 2024 one.
		/// </summary>
		private DateTime getNextCustomDayDate(DateTime date)
		{
			DateTime occurrence = RecurrenceInfo.StartDate;
			DateTime next;

			do
			{
				occurrence = this.getCustomDate(occurrence);
				if (occurrence < RecurrenceInfo.StartDate)
				{
					occurrence = occurrence.AddYears(1);
					occurrence = this.getCustomDate(occurrence);
				}
				next = occurrence;
				if (next > date)
					break;
				// The loop bound lies OccureEvery + 1 years past the given date; if the walk gets
				// there, the last computed date is returned.
				occurrence = occurrence.AddYears(YearlyInfo.OccureEvery);
			}
			while (occurrence <= date.AddYears(YearlyInfo.OccureEvery + 1));
			return next;
		}
		/// <summary>
		/// Works like getNextCustomDayDate, but for a fixed month and day, applying
		/// getCorrectedDate after each year step.
		/// </summary>
		private DateTime getNextSpecificDate(DateTime date)
		{
			DateTime occurrence = RecurrenceInfo.StartDate;

			DateTime next;
			int day = YearlyInfo.OccureOnDay;
			int month = YearlyInfo.OccureOnMonth;
			int daysInMonth = DateTime.DaysInMonth(occurrence.Year, month);
			if (daysInMonth < day)
				day = daysInMonth;
			DateTime dateThisYear = new DateTime(occurrence.Year, month, day,occurrence.Hour,occurrence.Minute,occurrence.Second);

			if (dateThisYear < occurrence)
			{
				occurrence = dateThisYear.AddYears(1);
			}
			else
			{
				occurrence = dateThisYear;
			}

			do
			{
				next = occurrence;
				if (next > date)
					break;
				occurrence = occurrence.AddYears(YearlyInfo.OccureEvery);
				occurrence = this.getCorrectedDate(occurrence);
			}
			while (occurrence <= date.AddYears(YearlyInfo.OccureEvery + 1));
			return next;
		}
	}
}
