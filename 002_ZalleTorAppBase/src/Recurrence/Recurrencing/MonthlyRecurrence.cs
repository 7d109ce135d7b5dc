using System;
using System.Collections.Generic;

namespace ZalleTor.App.Base.Recurrence.Recurrencing
{
	/// <summary>
	/// Computes monthly dates either on a fixed day of the month or on a position such as first
	/// weekday or last Friday, chosen by OccurenceType.
	/// </summary>
	internal class MonthlyRecurrence : BaseRecurrence
	{
		/// <summary>
		/// Returns DateTime.MinValue when no recurrence info is set, so callers must treat MinValue
		/// as "no date".
		/// </summary>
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
		/// Pulls a date that AddMonths clamped back up toward OccureOnDay. Example: day 31 goes to
		/// Feb 28, then adding a month gives Mar 28, which this moves to Mar 31.
		/// </summary>
		private DateTime getCorrectedDate(DateTime date)
		{
			DateTime result = date;
			int occureOnDay = ((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccureOnDay;
			int num = DateTime.DaysInMonth(result.Year, result.Month);
			// Changes only dates that fall before the wanted day and are not already on the
			// month's last day.
			if (result.Day < occureOnDay && num > result.Day)
			{
				if (occureOnDay > num)
				{
					result = new DateTime(result.Year, result.Month, num, result.Hour, result.Minute, result.Second);
				}
				else
				{
					result = new DateTime(result.Year, result.Month, occureOnDay, result.Hour, result.Minute, result.Second);
				}
			}
			return result;
		}

		/// <summary>
		/// Always starts from the first of the month of the given date, keeping its time of day, so
		/// the input day is ignored.
		/// </summary>
		private DateTime getCustomDate(DateTime date)
		{
			int year = date.Year;
			DateTime dateTime = new DateTime(year, date.Month, 1, date.Hour, date.Minute, date.Second);
			int num = 1;
			MonthWeekDayPosition monthWeekDay = ((MonthlyRecurrenceInfo)this.RecurrenceInfo).MonthWeekDay;
			int daysInMonth = DateTime.DaysInMonth(year, dateTime.Month);
			switch (((MonthlyRecurrenceInfo)this.RecurrenceInfo).WeekDayType)
			{
			case MonthlyWeekDayType.Day:
				if (monthWeekDay == MonthWeekDayPosition.Last)
				{
					dateTime = new DateTime(year, dateTime.Month, daysInMonth, dateTime.Hour, dateTime.Minute, dateTime.Second);
				}
				else
				{
					// The position maps to a day number: First gives day 1, Second gives day 2,
					// and so on.
					dateTime = new DateTime(year, dateTime.Month, (int)monthWeekDay + 1, dateTime.Hour, dateTime.Minute, dateTime.Second);
				}
				break;
			case MonthlyWeekDayType.Weekday:
			{
				int num2 = 0;
				DateTime result = dateTime;
				// For Last, the loop runs through the whole month, keeping the latest match. For
				// other positions it stops on the Nth match.
				do
				{
					if (dateTime.DayOfWeek != DayOfWeek.Saturday && dateTime.DayOfWeek != DayOfWeek.Sunday)
					{
						if (monthWeekDay == MonthWeekDayPosition.Last)
						{
							result = dateTime;
						}
						else if (++num2 == (int)monthWeekDay + 1)
						{
							break;
						}
					}
					dateTime = dateTime.AddDays(1.0);
				}
				while (++num <= daysInMonth);
				if (monthWeekDay == MonthWeekDayPosition.Last)
				{
					dateTime = result;
				}
				break;
			}
			case MonthlyWeekDayType.WeekendDay:
			{
				int num3 = 0;
				DateTime result2 = dateTime;
				do
				{
					if (dateTime.DayOfWeek == DayOfWeek.Saturday || dateTime.DayOfWeek == DayOfWeek.Sunday)
					{
						if (monthWeekDay == MonthWeekDayPosition.Last)
						{
							result2 = dateTime;
						}
						else if (++num3 == (int)monthWeekDay + 1)
						{
							break;
						}
					}
					dateTime = dateTime.AddDays(1.0);
				}
				while (++num <= daysInMonth);
				if (monthWeekDay == MonthWeekDayPosition.Last)
				{
					dateTime = result2;
				}
				break;
			}
			case MonthlyWeekDayType.Sunday:
				dateTime = this.getCustomWeekday(dateTime, DayOfWeek.Sunday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Monday:
				dateTime = this.getCustomWeekday(dateTime, DayOfWeek.Monday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Tuesday:
				dateTime = this.getCustomWeekday(dateTime, DayOfWeek.Tuesday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Wednesday:
				dateTime = this.getCustomWeekday(dateTime, DayOfWeek.Wednesday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Thursday:
				dateTime = this.getCustomWeekday(dateTime, DayOfWeek.Thursday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Friday:
				dateTime = this.getCustomWeekday(dateTime, DayOfWeek.Friday, daysInMonth, monthWeekDay);
				break;
			case MonthlyWeekDayType.Saturday:
				dateTime = this.getCustomWeekday(dateTime, DayOfWeek.Saturday, daysInMonth, monthWeekDay);
				break;
			}
			return dateTime;
		}

		/// <summary>
		/// Walks at most daysInMonth days from the given first of the month. Position Last keeps
		/// the final match, and any other position stops at match number (position + 1).
		/// </summary>
		private DateTime getCustomWeekday(DateTime date, DayOfWeek weekday, int daysInMonth, MonthWeekDayPosition weekdayPos)
		{
			int num = 1;
			int num2 = 0;
			DateTime result = date;
			DateTime dateTime = date;
			do
			{
				if (dateTime.DayOfWeek == weekday)
				{
					if (weekdayPos == MonthWeekDayPosition.Last)
					{
						result = dateTime;
					}
					else if (++num2 == (int)weekdayPos + 1)
					{
						break;
					}
				}
				dateTime = dateTime.AddDays(1.0);
			}
			while (++num <= daysInMonth);
			if (weekdayPos == MonthWeekDayPosition.Last)
			{
				dateTime = result;
			}
			return dateTime;
		}

		private List<DateTime> getSpecificDayDates()
		{
			List<DateTime> list = new List<DateTime>();
			DateTime dateTime = this.RecurrenceInfo.StartDate;
			MonthlyRecurrenceInfo monthlyRecurrenceInfo = (MonthlyRecurrenceInfo)this.RecurrenceInfo;
			int occureOnDay = monthlyRecurrenceInfo.OccureOnDay;
			int num = DateTime.DaysInMonth(dateTime.Year, dateTime.Month);
			// In forward mode the first date is the wanted day in the start month, or the same day
			// a month later if that is already past. Example: start Mar 20 with day 15 gives Apr
			// 15.
			if (!monthlyRecurrenceInfo.BackwardDays)
			{
				if (num < occureOnDay)
				{
					occureOnDay = num;
				}
				DateTime dateTime2 = new DateTime(dateTime.Year, dateTime.Month, occureOnDay, dateTime.Hour, dateTime.Minute, dateTime.Second);
				if (dateTime2 < dateTime)
				{
					dateTime = dateTime2.AddMonths(1);
				}
				else
				{
					dateTime = dateTime2;
				}
			}
			switch (this.RecurrenceInfo.EndType)
			{
			case RecurrenceEndType.NoEndDate:
				// AddMonths or the DateTime constructor throw past year 9999. The catch keeps the
				// dates gathered up to that point.
				try
				{
					if (monthlyRecurrenceInfo.BackwardDays)
					{
						int i;
						for (i = 0; i < base.MaxOccurrencesForNoEnd; i++)
						{
							// In backward mode the date counts back from the start of the next
							// month. Example: OccureOnDay 1 in March gives Mar 31, and 2 gives Mar
							// 30.
							DateTime dateTime3 = new DateTime(dateTime.Year, dateTime.Month, 1, dateTime.Hour, dateTime.Minute, dateTime.Second);
							dateTime3 = dateTime3.AddMonths(1);
							dateTime3 = dateTime3.AddDays((double)(monthlyRecurrenceInfo.OccureOnDay * -1));
							// If the backward date lands before StartDate, that month is skipped
							// and the next interval is used.
							if (dateTime3 < monthlyRecurrenceInfo.StartDate)
							{
								dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
								dateTime3 = new DateTime(dateTime.Year, dateTime.Month, 1, dateTime.Hour, dateTime.Minute, dateTime.Second);
								dateTime3 = dateTime3.AddMonths(1);
								dateTime3 = dateTime3.AddDays((double)(monthlyRecurrenceInfo.OccureOnDay * -1));
							}
							list.Add(dateTime3);
							dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
						}
					}
					else
					{
						int j;
						for (j = 0; j < base.MaxOccurrencesForNoEnd; j++)
						{
							list.Add(dateTime);
							dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
							dateTime = this.getCorrectedDate(dateTime);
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
					int i2;
					for (i2 = 0; i2 < monthlyRecurrenceInfo.NumberOccurences; i2++)
					{
						DateTime dateTime4 = new DateTime(dateTime.Year, dateTime.Month, 1, dateTime.Hour, dateTime.Minute, dateTime.Second);
						dateTime4 = dateTime4.AddMonths(1);
						dateTime4 = dateTime4.AddDays((double)(monthlyRecurrenceInfo.OccureOnDay * -1));
						if (dateTime4 < monthlyRecurrenceInfo.StartDate)
						{
							dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
							dateTime4 = new DateTime(dateTime.Year, dateTime.Month, 1, dateTime.Hour, dateTime.Minute, dateTime.Second);
							dateTime4 = dateTime4.AddMonths(1);
							dateTime4 = dateTime4.AddDays((double)(monthlyRecurrenceInfo.OccureOnDay * -1));
						}
						list.Add(dateTime4);
						dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
					}
				}
				else
				{
					int i3;
					for (i3 = 0; i3 < monthlyRecurrenceInfo.NumberOccurences; i3++)
					{
						list.Add(dateTime);
						dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
						dateTime = this.getCorrectedDate(dateTime);
					}
				}
				break;
			case RecurrenceEndType.EndDate:
				if (monthlyRecurrenceInfo.BackwardDays)
				{
					DateTime dateTime5 = new DateTime(dateTime.Year, dateTime.Month, 1, dateTime.Hour, dateTime.Minute, dateTime.Second);
					dateTime5 = dateTime5.AddMonths(1);
					dateTime5 = dateTime5.AddDays((double)(monthlyRecurrenceInfo.OccureOnDay * -1));
					// Returns an empty list when the first backward date is already after EndDate.
					if (dateTime5 <= monthlyRecurrenceInfo.EndDate)
					{
						do
						{
							if (dateTime5 < monthlyRecurrenceInfo.StartDate)
							{
								dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
								dateTime5 = new DateTime(dateTime.Year, dateTime.Month, 1, dateTime.Hour, dateTime.Minute, dateTime.Second);
								dateTime5 = dateTime5.AddMonths(1);
								dateTime5 = dateTime5.AddDays((double)(monthlyRecurrenceInfo.OccureOnDay * -1));
							}
							list.Add(dateTime5);
							dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
							dateTime5 = new DateTime(dateTime.Year, dateTime.Month, 1, dateTime.Hour, dateTime.Minute, dateTime.Second);
							dateTime5 = dateTime5.AddMonths(1).AddDays((double)(monthlyRecurrenceInfo.OccureOnDay * -1));
						}
						while (dateTime5 <= monthlyRecurrenceInfo.EndDate);
					}
				}
				else
				{
					// The start date is always added, even when it lies after EndDate.
					while (true)
					{
						list.Add(dateTime);
						dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
						dateTime = this.getCorrectedDate(dateTime);
						if (!(dateTime <= monthlyRecurrenceInfo.EndDate))
						{
							break;
						}
					}
				}
				break;
			}
			return list;
		}

		/// <summary>
		/// Computes dates by weekday position. When a computed date lands before StartDate, that
		/// month is replaced with the next one.
		/// </summary>
		private List<DateTime> getCustomDayDates()
		{
			List<DateTime> list = new List<DateTime>();
			DateTime dateTime = this.RecurrenceInfo.StartDate;
			MonthlyRecurrenceInfo monthlyRecurrenceInfo = (MonthlyRecurrenceInfo)this.RecurrenceInfo;
			switch (this.RecurrenceInfo.EndType)
			{
			case RecurrenceEndType.NoEndDate:
				try
				{
					for (int i = 0; i < base.MaxOccurrencesForNoEnd; i++)
					{
						dateTime = this.getCustomDate(dateTime);
						if (dateTime < monthlyRecurrenceInfo.StartDate)
						{
							dateTime = dateTime.AddMonths(1);
							dateTime = this.getCustomDate(dateTime);
						}
						list.Add(dateTime);
						dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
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
					dateTime = this.getCustomDate(dateTime);
					if (dateTime < monthlyRecurrenceInfo.StartDate)
					{
						dateTime = dateTime.AddMonths(1);
						dateTime = this.getCustomDate(dateTime);
					}
					list.Add(dateTime);
					dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
				}
				break;
			case RecurrenceEndType.EndDate:
				// The first date is always added, even when it lies after EndDate.
				while (true)
				{
					dateTime = this.getCustomDate(dateTime);
					if (dateTime < monthlyRecurrenceInfo.StartDate)
					{
						dateTime = dateTime.AddMonths(1);
						dateTime = this.getCustomDate(dateTime);
					}
					list.Add(dateTime);
					dateTime = dateTime.AddMonths(monthlyRecurrenceInfo.OccureEvery);
					if (!(this.getCustomDate(dateTime) <= monthlyRecurrenceInfo.EndDate))
					{
						break;
					}
				}
				break;
			}
			return list;
		}

		/// <summary>
		/// Returns the first occurrence strictly after date. The search stops once the candidate
		/// passes date plus OccureEvery + 1 months, and then returns the last candidate found.
		/// </summary>
		private DateTime getNextCustomDayDate(DateTime date)
		{
			DateTime value = date;
			DateTime startDate = this.RecurrenceInfo.StartDate;
			DateTime result;
			do
			{
				startDate = this.getCustomDate(startDate);
				if (startDate < this.RecurrenceInfo.StartDate)
				{
					startDate = startDate.AddMonths(1);
					startDate = this.getCustomDate(startDate);
				}
				result = startDate;
				if (result > value)
				{
					break;
				}
				startDate = startDate.AddMonths(((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccureEvery);
			}
			while (startDate <= value.AddMonths(((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccureEvery + 1));
			return result;
		}

		private DateTime getNextSpecificDate(DateTime date)
		{
			// Uses StartDatePure as the base. The backward branch returns the first date that is
			// equal to or after date, while the forward branch requires a date strictly after it.
			DateTime startDatePure = this.RecurrenceInfo.StartDatePure;
			DateTime result;
			MonthlyRecurrenceInfo monthlyRecurrenceInfo = (MonthlyRecurrenceInfo)this.RecurrenceInfo;
			if (monthlyRecurrenceInfo.BackwardDays)
			{
				DateTime dateTime = new DateTime(startDatePure.Year, startDatePure.Month, 1, startDatePure.Hour, startDatePure.Minute, startDatePure.Second);
				dateTime = dateTime.AddMonths(1);
				dateTime = dateTime.AddDays((double)(monthlyRecurrenceInfo.OccureOnDay * -1));
				while (true)
				{
					result = dateTime;
					if (date <= result)
					{
						break;
					}
					startDatePure = startDatePure.AddMonths(monthlyRecurrenceInfo.OccureEvery);
					dateTime = new DateTime(startDatePure.Year, startDatePure.Month, 1, startDatePure.Hour, startDatePure.Minute, startDatePure.Second);
					dateTime = dateTime.AddMonths(1).AddDays((double)(monthlyRecurrenceInfo.OccureOnDay * -1));
				}
			}
			else
			{
				DateTime d = date;
				int occureOnDay = Math.Min(((MonthlyRecurrenceInfo)this.RecurrenceInfo).OccureOnDay, DateTime.DaysInMonth(startDatePure.Year, startDatePure.Month));
				DateTime dateTime2 = new DateTime(startDatePure.Year, startDatePure.Month, occureOnDay, startDatePure.Hour, startDatePure.Minute, startDatePure.Second);
				if (dateTime2 < startDatePure)
				{
					startDatePure = dateTime2.AddMonths(1);
				}
				else
				{
					startDatePure = dateTime2;
				}
				do
				{
					result = startDatePure;
					if (result > d)
					{
						break;
					}
					startDatePure = startDatePure.AddMonths(monthlyRecurrenceInfo.OccureEvery);
					startDatePure = this.getCorrectedDate(startDatePure);
				}
				while (startDatePure <= d.AddMonths(monthlyRecurrenceInfo.OccureEvery + 1));
			}
			return result;
		}
	}
}
