/*
 * Expands monthly recurrence settings into dates. Dates fall either on a day number of the month,
 * counted from the start or backward from the month end, or on an ordinal weekday such as a second
 * Tuesday or the last weekend day. GetDates and GetNextDate both branch on OccurenceType:
 * OnSpecificDay goes to the specific-day helpers and every other value to the custom-day helpers.
 * Both families step OccureEvery months at a time from the start date and keep its time of day.
 * After each AddMonths, the day is rebuilt within the new month by getCorrectedDate or
 * getCustomDate, because AddMonths clamps the day to shorter months.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.Base.Recurrence.Recurrencing
{
	internal class MonthlyRecurrence : BaseRecurrence
	{
		internal override DateTime GetNextDate(DateTime currentDate)
		{
			if (this.RecurrenceInfo == null)
			{
				return DateTime.MinValue;
			}
			if (((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccurenceType == OccurenceType.OnSpecificDay)
			{
				return this.getNextSpecificDate(currentDate);
			}
			return this.getNextCustomDayDate(currentDate);
		}

		internal override List<DateTime> GetDates()
		{
			if (this.RecurrenceInfo == null)
			{
				return null;
			}
			if (((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccurenceType == OccurenceType.OnSpecificDay)
			{
				return this.getSpecificDayDates();
			}
			return this.getCustomDayDates();
		}

		/// <summary>
		/// Undoes the clamping AddMonths applies after a short month by moving the day back up
		/// toward OccureOnDay. The day is raised only when it is below OccureOnDay and is not
		/// already the month's last day, and it is capped at the month's length. Example with
		/// OccureOnDay 31: Feb 28 plus one month is Mar 28, which becomes Mar 31; Feb 28 plus two
		/// months is Apr 28, which becomes Apr 30. A rebuilt date keeps hours, minutes and seconds
		/// but drops any fraction of a second.
		/// </summary>
		private DateTime getCorrectedDate(DateTime date)
		{
			DateTime result = date;
			int occureOnDay = ((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccureOnDay;
			int daysInMonth = DateTime.DaysInMonth(result.Year, result.Month);
			if (result.Day < occureOnDay && daysInMonth > result.Day)
			{
				if (occureOnDay > daysInMonth)
				{
					result = new DateTime(result.Year, result.Month, daysInMonth, result.Hour, result.Minute, result.Second);
				}
				else
				{
					result = new DateTime(result.Year, result.Month, occureOnDay, result.Hour, result.Minute, result.Second);
				}
			}
			return result;
		}

		/// <summary>
		/// Finds the date in date's month, at date's time of day, that the WeekDayType and
		/// MonthWeekDay position select. Only the year, month and time of the argument are used, so
		/// a day clamped by AddMonths does no harm. The position's numeric value plus one is the
		/// ordinal sought, while Last keeps the final match of a scan over the whole month. A
		/// WeekDayType not handled by the switch leaves the 1st of the month.
		/// </summary>
		private DateTime getCustomDate(DateTime date)
		{
			int year = date.Year;
			DateTime occurrence = new DateTime(year, date.Month, 1, date.Hour, date.Minute, date.Second);
			int day = 1;
			MonthWeekDayPosition monthWeekDay = ((MonthlyRecurrenceInfo)this.RecurrenceInfo).MonthWeekDay;
			int daysInMonth = DateTime.DaysInMonth(year, occurrence.Month);
			switch (((MonthlyRecurrenceInfo)this.RecurrenceInfo).WeekDayType)
			{
			case MonthlyWeekDayType.Day:
				if (monthWeekDay == MonthWeekDayPosition.Last)
				{
					occurrence = new DateTime(year, occurrence.Month, daysInMonth, occurrence.Hour, occurrence.Minute, occurrence.Second);
				}
				else
				{
					occurrence = new DateTime(year, occurrence.Month, (int)monthWeekDay + 1, occurrence.Hour, occurrence.Minute, occurrence.Second);
				}
				break;
			case MonthlyWeekDayType.Weekday:
			{
				// Counts Monday-to-Friday days from the 1st. The loop body runs at most
				// daysInMonth times, so if the ordinal is never reached, occurrence ends on the
				// 1st of the following month.
				int weekdayCount = 0;
				DateTime lastWeekday = occurrence;
				do
				{
					if (occurrence.DayOfWeek != DayOfWeek.Saturday && occurrence.DayOfWeek != DayOfWeek.Sunday)
					{
						if (monthWeekDay == MonthWeekDayPosition.Last)
						{
							lastWeekday = occurrence;
						}
						else if (++weekdayCount == (int)monthWeekDay + 1)
						{
							break;
						}
					}
					occurrence = occurrence.AddDays(1.0);
				}
				while (++day <= daysInMonth);
				if (monthWeekDay == MonthWeekDayPosition.Last)
				{
					occurrence = lastWeekday;
				}
				break;
			}
			case MonthlyWeekDayType.WeekendDay:
			{
				// Same scan as the weekday case, but it counts Saturdays and Sundays. Example: in
				// a month whose 1st is a Saturday, ordinal 2 stops on Sunday the 2nd.
				int weekendDayCount = 0;
				DateTime lastWeekendDay = occurrence;
				do
				{
					if (occurrence.DayOfWeek == DayOfWeek.Saturday || occurrence.DayOfWeek == DayOfWeek.Sunday)
					{
						if (monthWeekDay == MonthWeekDayPosition.Last)
						{
							lastWeekendDay = occurrence;
						}
						else if (++weekendDayCount == (int)monthWeekDay + 1)
						{
							break;
						}
					}
					occurrence = occurrence.AddDays(1.0);
				}
				while (++day <= daysInMonth);
				if (monthWeekDay == MonthWeekDayPosition.Last)
				{
					occurrence = lastWeekendDay;
				}
				break;
			}
			case MonthlyWeekDayType.Sunday:
				occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Sunday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Monday:
				occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Monday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Tuesday:
				occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Tuesday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Wednesday:
				occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Wednesday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Thursday:
				occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Thursday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Friday:
				occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Friday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Saturday:
				occurrence = this.getCustomWeekday(occurrence, DayOfWeek.Saturday, daysInMonth, monthWeekDay);
				break;
			}
			return occurrence;
		}

		/// <summary>
		/// Walks day by day from date, which is the 1st, and counts the days that fall on weekday.
		/// Example: for ordinal 2 and Tuesday in a month whose 1st is a Thursday, the Tuesdays fall
		/// on the 6th and 13th, so the 13th is returned. With Last the whole month is scanned and
		/// the final Tuesday is kept.
		/// </summary>
		private DateTime getCustomWeekday(DateTime date, DayOfWeek weekday, int daysInMonth, MonthWeekDayPosition weekdayPos)
		{
			int day = 1;
			int matchCount = 0;
			DateTime lastOccurrence = date;
			DateTime current = date;
			do
			{
				if (current.DayOfWeek == weekday)
				{
					if (weekdayPos == MonthWeekDayPosition.Last)
					{
						lastOccurrence = current;
					}
					else if (++matchCount == (int)weekdayPos + 1)
					{
						break;
					}
				}
				current = current.AddDays(1.0);
			}
			while (++day <= daysInMonth);
			if (weekdayPos == MonthWeekDayPosition.Last)
			{
				current = lastOccurrence;
			}
			return current;
		}

		/// <summary>
		/// Builds the date list for a fixed day of the month. In forward mode, current is first
		/// aligned to OccureOnDay in the start month, capped at that month's length. If that day is
		/// already before StartDate, current moves one month later. In backward mode current stays
		/// at StartDate, and each date is counted back from the end of current's month.
		/// </summary>
		private List<DateTime> getSpecificDayDates()
		{
			List<DateTime> dates = new List<DateTime>();
			DateTime current = this.RecurrenceInfo.StartDate;
			MonthlyRecurrenceInfo monthlyRecurrenceInfo = (MonthlyRecurrenceInfo)this.RecurrenceInfo;
			int occureOnDay = monthlyRecurrenceInfo.OccureOnDay;
			int daysInMonth = DateTime.DaysInMonth(current.Year, current.Month);
			if (!monthlyRecurrenceInfo.BackwardDays)
			{
				if (daysInMonth < occureOnDay)
				{
					occureOnDay = daysInMonth;
				}
				DateTime startMonthDate = new DateTime(current.Year, current.Month, occureOnDay, current.Hour, current.Minute, current.Second);
				if (startMonthDate < current)
				{
					current = startMonthDate.AddMonths(1);
				}
				else
				{
					current = startMonthDate;
				}
			}
			switch (this.RecurrenceInfo.EndType)
			{
			case RecurrenceEndType.NoEndDate:
				// Stepping past the last year DateTime supports makes AddMonths or the DateTime
				// constructor throw ArgumentOutOfRangeException. The catch ends the loop and keeps
				// the dates already added.
				try
				{
					if (monthlyRecurrenceInfo.BackwardDays)
					{
						int i;
						// With no end date, the count is capped by MaxOccurrencesForNoEnd, which
						// RecurrenceGenerator sets before calling.
						for (i = 0; i < base.MaxOccurrencesForNoEnd; i++)
						{
							// Goes OccureOnDay days back from the 1st of the next month.
							// OccureOnDay 1 gives the month's last day, and 3 gives the
							// third-to-last day, e.g. Jan 29 in January.
							DateTime backwardDate = new DateTime(current.Year, current.Month, 1, current.Hour, current.Minute, current.Second);
							backwardDate = backwardDate.AddMonths(1);
							backwardDate = backwardDate.AddDays(monthlyRecurrenceInfo.OccureOnDay * -1);
							// A month-end date before StartDate is replaced by the date one
							// interval later, and that replacement is the one added.
							if (backwardDate < monthlyRecurrenceInfo.StartDate)
							{
								current = current.AddMonths(monthlyRecurrenceInfo.OccureEvery);
								backwardDate = new DateTime(current.Year, current.Month, 1, current.Hour, current.Minute, current.Second);
								backwardDate = backwardDate.AddMonths(1);
								backwardDate = backwardDate.AddDays(monthlyRecurrenceInfo.OccureOnDay * -1);
							}
							dates.Add(backwardDate);
							current = current.AddMonths(monthlyRecurrenceInfo.OccureEvery);
						}
					}
					else
					{
						int j;
						for (j = 0; j < base.MaxOccurrencesForNoEnd; j++)
						{
							// Each step adds OccureEvery months and then repairs the day with
							// getCorrectedDate, so a series on the 31st returns to the 31st after
							// passing through a 30-day month.
							dates.Add(current);
							current = current.AddMonths(monthlyRecurrenceInfo.OccureEvery);
							current = this.getCorrectedDate(current);
						}
					}
					break;
				}
				catch (ArgumentOutOfRangeException)
				{
					break;
				}
			case RecurrenceEndType.NumberOccurrences:
				if (monthlyRecurrenceInfo.BackwardDays)
				{
					int i;
					// Exactly NumberOccurences dates are produced; a count of zero or less yields
					// an empty list.
					for (i = 0; i < monthlyRecurrenceInfo.NumberOccurences; i++)
					{
						DateTime backwardDate = new DateTime(current.Year, current.Month, 1, current.Hour, current.Minute, current.Second);
						backwardDate = backwardDate.AddMonths(1);
						backwardDate = backwardDate.AddDays(monthlyRecurrenceInfo.OccureOnDay * -1);
						if (backwardDate < monthlyRecurrenceInfo.StartDate)
						{
							current = current.AddMonths(monthlyRecurrenceInfo.OccureEvery);
							backwardDate = new DateTime(current.Year, current.Month, 1, current.Hour, current.Minute, current.Second);
							backwardDate = backwardDate.AddMonths(1);
							backwardDate = backwardDate.AddDays(monthlyRecurrenceInfo.OccureOnDay * -1);
						}
						dates.Add(backwardDate);
						current = current.AddMonths(monthlyRecurrenceInfo.OccureEvery);
					}
				}
				else
				{
					int i;
					for (i = 0; i < monthlyRecurrenceInfo.NumberOccurences; i++)
					{
						dates.Add(current);
						current = current.AddMonths(monthlyRecurrenceInfo.OccureEvery);
						current = this.getCorrectedDate(current);
					}
				}
				break;
			case RecurrenceEndType.EndDate:
				if (monthlyRecurrenceInfo.BackwardDays)
				{
					DateTime backwardDate = new DateTime(current.Year, current.Month, 1, current.Hour, current.Minute, current.Second);
					backwardDate = backwardDate.AddMonths(1);
					backwardDate = backwardDate.AddDays(monthlyRecurrenceInfo.OccureOnDay * -1);
					// If the first month-end date already lies after EndDate, the list stays
					// empty. Otherwise dates are added while the next computed date is on or
					// before EndDate.
					if (backwardDate <= monthlyRecurrenceInfo.EndDate)
					{
						do
						{
							if (backwardDate < monthlyRecurrenceInfo.StartDate)
							{
								current = current.AddMonths(monthlyRecurrenceInfo.OccureEvery);
								backwardDate = new DateTime(current.Year, current.Month, 1, current.Hour, current.Minute, current.Second);
								backwardDate = backwardDate.AddMonths(1);
								backwardDate = backwardDate.AddDays(monthlyRecurrenceInfo.OccureOnDay * -1);
							}
							dates.Add(backwardDate);
							current = current.AddMonths(monthlyRecurrenceInfo.OccureEvery);
							backwardDate = new DateTime(current.Year, current.Month, 1, current.Hour, current.Minute, current.Second);
							backwardDate = backwardDate.AddMonths(1).AddDays(monthlyRecurrenceInfo.OccureOnDay * -1);
						}
						while (backwardDate <= monthlyRecurrenceInfo.EndDate);
					}
				}
				else
				{
					// The aligned first date is added before any EndDate test, so this branch
					// always returns at least one date. The loop stops once the corrected next
					// date passes EndDate.
					while (true)
					{
						dates.Add(current);
						current = current.AddMonths(monthlyRecurrenceInfo.OccureEvery);
						current = this.getCorrectedDate(current);
						if (!(current <= monthlyRecurrenceInfo.EndDate))
						{
							break;
						}
					}
				}
				break;
			}
			return dates;
		}

		/// <summary>
		/// Lists ordinal-weekday dates. Each pass resolves the seed's month with getCustomDate. If
		/// that date is before StartDate, for example when the start lies after the month's second
		/// Tuesday, the pass uses the following month instead. The seed then advances OccureEvery
		/// months, and a clamped day is harmless because only its year, month and time are read.
		/// </summary>
		private List<DateTime> getCustomDayDates()
		{
			List<DateTime> dates = new List<DateTime>();
			DateTime occurrence = this.RecurrenceInfo.StartDate;
			MonthlyRecurrenceInfo monthlyRecurrenceInfo = (MonthlyRecurrenceInfo)this.RecurrenceInfo;
			switch (this.RecurrenceInfo.EndType)
			{
			case RecurrenceEndType.NoEndDate:
				// The catch ends the no-end series when dates leave DateTime's range, as in
				// getSpecificDayDates, and keeps what was collected.
				try
				{
					for (int i = 0; i < base.MaxOccurrencesForNoEnd; i++)
					{
						occurrence = this.getCustomDate(occurrence);
						if (occurrence < monthlyRecurrenceInfo.StartDate)
						{
							occurrence = occurrence.AddMonths(1);
							occurrence = this.getCustomDate(occurrence);
						}
						dates.Add(occurrence);
						occurrence = occurrence.AddMonths(monthlyRecurrenceInfo.OccureEvery);
					}
					break;
				}
				catch (ArgumentOutOfRangeException)
				{
					break;
				}
			case RecurrenceEndType.NumberOccurrences:
				for (int j = 0; j < this.RecurrenceInfo.NumberOccurences; j++)
				{
					occurrence = this.getCustomDate(occurrence);
					if (occurrence < monthlyRecurrenceInfo.StartDate)
					{
						occurrence = occurrence.AddMonths(1);
						occurrence = this.getCustomDate(occurrence);
					}
					dates.Add(occurrence);
					occurrence = occurrence.AddMonths(monthlyRecurrenceInfo.OccureEvery);
				}
				break;
			case RecurrenceEndType.EndDate:
				while (true)
				{
					occurrence = this.getCustomDate(occurrence);
					if (occurrence < monthlyRecurrenceInfo.StartDate)
					{
						occurrence = occurrence.AddMonths(1);
						occurrence = this.getCustomDate(occurrence);
					}
					dates.Add(occurrence);
					occurrence = occurrence.AddMonths(monthlyRecurrenceInfo.OccureEvery);
					// The end test resolves the next month's actual date first, so the comparison
					// with EndDate uses the occurrence's own day, not the seed's. The first
					// occurrence is added unconditionally.
					if (!(this.getCustomDate(occurrence) <= monthlyRecurrenceInfo.EndDate))
					{
						break;
					}
				}
				break;
			}
			return dates;
		}

		/// <summary>
		/// Replays the series from StartDate the same way getCustomDayDates does and returns the
		/// first occurrence strictly after date, so the work grows with the number of intervals
		/// between StartDate and date. If date is before the first occurrence, that first
		/// occurrence is returned. The loop bound, OccureEvery plus one months past date, ends the
		/// walk if no occurrence beyond date turns up, and result then holds the last one computed.
		/// </summary>
		private DateTime getNextCustomDayDate(DateTime date)
		{
			DateTime occurrence = this.RecurrenceInfo.StartDate;
			DateTime result;
			do
			{
				occurrence = this.getCustomDate(occurrence);
				if (occurrence < this.RecurrenceInfo.StartDate)
				{
					occurrence = occurrence.AddMonths(1);
					occurrence = this.getCustomDate(occurrence);
				}
				result = occurrence;
				if (result > date)
				{
					break;
				}
				occurrence = occurrence.AddMonths(((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccureEvery);
			}
			while (occurrence <= date.AddMonths(((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccureEvery + 1));
			return result;
		}

		/// <summary>
		/// Finds the next fixed-day occurrence, starting from StartDatePure. The backward branch
		/// returns the first month-end-relative date on or after date, stepping OccureEvery months.
		/// The forward branch returns the first date strictly after date. Forward example with
		/// OccureOnDay 15, OccureEvery 1 and StartDatePure Jan 20 10:00: the series aligns to Feb
		/// 15 10:00, and for date Mar 15 10:00 the result is Apr 15 10:00, because an equal date is
		/// not after it.
		/// </summary>
		private DateTime getNextSpecificDate(DateTime date)
		{
			DateTime startDatePure = this.RecurrenceInfo.StartDatePure;
			DateTime result;
			MonthlyRecurrenceInfo monthlyRecurrenceInfo = (MonthlyRecurrenceInfo)this.RecurrenceInfo;
			if (monthlyRecurrenceInfo.BackwardDays)
			{
				DateTime backwardDate = new DateTime(startDatePure.Year, startDatePure.Month, 1, startDatePure.Hour, startDatePure.Minute, startDatePure.Second);
				backwardDate = backwardDate.AddMonths(1);
				backwardDate = backwardDate.AddDays(monthlyRecurrenceInfo.OccureOnDay * -1);
				while (true)
				{
					result = backwardDate;
					if (date <= result)
					{
						break;
					}
					startDatePure = startDatePure.AddMonths(monthlyRecurrenceInfo.OccureEvery);
					backwardDate = new DateTime(startDatePure.Year, startDatePure.Month, 1, startDatePure.Hour, startDatePure.Minute, startDatePure.Second);
					backwardDate = backwardDate.AddMonths(1).AddDays(monthlyRecurrenceInfo.OccureOnDay * -1);
				}
			}
			else
			{
				// Same alignment as getSpecificDayDates: the day is capped at the start month's
				// length, and a date earlier than StartDatePure moves one month ahead.
				int occureOnDay = Math.Min(((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccureOnDay, DateTime.DaysInMonth(startDatePure.Year, startDatePure.Month));
				DateTime startMonthDate = new DateTime(startDatePure.Year, startDatePure.Month, occureOnDay, startDatePure.Hour, startDatePure.Minute, startDatePure.Second);
				if (startMonthDate < startDatePure)
				{
					startDatePure = startMonthDate.AddMonths(1);
				}
				else
				{
					startDatePure = startMonthDate;
				}
				do
				{
					result = startDatePure;
					if (result > date)
					{
						break;
					}
					startDatePure = startDatePure.AddMonths(monthlyRecurrenceInfo.OccureEvery);
					startDatePure = this.getCorrectedDate(startDatePure);
				}
				while (startDatePure <= date.AddMonths(monthlyRecurrenceInfo.OccureEvery + 1));
			}
			return result;
		}
	}
}
