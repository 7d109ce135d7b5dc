/*
 * Describes one scheduled action as a list of schedule definitions plus the next run time derived
 * from them. ComputeNextRunDate turns each definition into a recurrence description through
 * getRecurrenceInfo and setBaseRecurrenceInfo. It asks a RecurrenceGenerator for that
 * description's next date from the given time and keeps the earliest result in NextRunDate.
 * Callers fill ScheduleList through the returned list itself, since the property has no setter.
 */
using System;
using System.Collections.Generic;
using ZalleTor.App.Core.Files;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Timing;
using ZalleTor.App.Base.Recurrence;

namespace ZalleTor.App.Core.Packages.Timing
{
	/// <summary>
	/// Objekt nesoucí informace o naplánované akci.
	/// </summary>
	internal class PackageTimingInfo
	{
		/// <summary>
		/// Konstruktor objektu.
		/// </summary>
		public PackageTimingInfo(PackageTimingInfoId id)
		{
			this.id = id;
		}

		#region Properties

		/// <summary>
		/// ID balíčku.
		/// </summary>
		internal PackageTimingInfoId Id
		{
			get { return id; }
		}

		/// <summary>
		/// Plánovací schéma.
		/// </summary>
		internal List<ScheduleDefinition> ScheduleList
		{
			get {return scheduleList;}
		}

		/// <summary>
		/// Čas příštího spuštění.
		/// </summary>
		internal DateTime NextRunDate
		{
			get { return nextRunDate; }
			set { nextRunDate = value; }
		}
		#endregion

		/// <summary>
		/// Metoda vypočítávajicí čas nejbližší události v naplánovaném schématu.
		/// </summary>
		/// <param name="dateFrom">Čas, od kterého se hledá.</param>
		internal void ComputeNextRunDate(DateTime dateFrom)
		{
			// Starts at the largest date so any real occurrence replaces it. An empty list, or one
			// whose definitions are all skipped, leaves NextRunDate at DateTime.MaxValue.
			DateTime minDate = DateTime.MaxValue;

			RecurrenceGenerator generator = new RecurrenceGenerator();

			foreach (ScheduleDefinition definition in scheduleList)
			{
				// Null for a schedule type the switch does not handle, so such definitions are
				// ignored.
				BaseRecurrenceInfo info = getRecurrenceInfo(definition);
				if (info != null)
				{
                    // A definition whose interval stopped before dateFrom cannot fire again, so it
                    // takes no part in the minimum.
                    if (info.EndType == RecurrenceEndType.EndDate && info.EndDate < dateFrom)
                        continue;

					DateTime currentDate = generator.GetNextRecurrenceDate(info, dateFrom);
					// For example, definitions yielding 10:15 and 11:00 leave 10:15.
					if (currentDate < minDate)
						minDate = currentDate;
				}
			}

			nextRunDate = minDate;
		}

		#region Private 
		private DateTime nextRunDate;
		private PackageTimingInfoId id;
		private List<ScheduleDefinition> scheduleList = new List<ScheduleDefinition>();

		/// <summary>
		/// Maps the schedule type to the matching recurrence class. Every branch first copies the
		/// shared start, end and week settings, then sets Periodicity as the step count, plus any
		/// type-specific fields.
		/// </summary>
		private BaseRecurrenceInfo getRecurrenceInfo(ScheduleDefinition definition)
		{
			BaseRecurrenceInfo info = null;
			switch (definition.ScheduleType)
			{
				case ScheduleTypeEnum.Minutly:
					MinutelyRecurrenceInfo recurenceMinutely = new MinutelyRecurrenceInfo();
					setBaseRecurrenceInfo(recurenceMinutely, definition);
					recurenceMinutely.OccureEvery = definition.Periodicity;
					info = recurenceMinutely;
					break;

				case ScheduleTypeEnum.Hourly:
					HourlyRecurrenceInfo recurenceHourly = new HourlyRecurrenceInfo();
					setBaseRecurrenceInfo(recurenceHourly, definition);
					recurenceHourly.OccureEvery = definition.Periodicity;
					info = recurenceHourly;
					break;

				case ScheduleTypeEnum.Daily:
					DailyRecurrenceInfo recurenceDaily = new DailyRecurrenceInfo();
					setBaseRecurrenceInfo(recurenceDaily, definition);
					recurenceDaily.OccureEvery = definition.Periodicity;
					info = recurenceDaily;
					break;

				case ScheduleTypeEnum.Weekly:
					WeeklyRecurrenceInfo recurenceWeekly = new WeeklyRecurrenceInfo();
					setBaseRecurrenceInfo(recurenceWeekly, definition);
					recurenceWeekly.OccureEvery = definition.Periodicity;

					// A weekly definition without days adds nothing to SelectedDays.
					if (definition.DayOfWeeks != null && definition.DayOfWeeks.Count > 0)
					{
						foreach (DayOfWeek day in definition.DayOfWeeks)
							recurenceWeekly.SelectedDays.Add(day);
					}
					info = recurenceWeekly;
					break;

				case ScheduleTypeEnum.Monthly:
					MonthlyRecurrenceInfo recurenceMonthly = new MonthlyRecurrenceInfo();
					setBaseRecurrenceInfo(recurenceMonthly, definition);
					recurenceMonthly.OccureEvery = definition.Periodicity;
					// Monthly schedules always fire on a fixed day, with BackwardDays taken
					// straight from DayOfMonthBackwards.
					recurenceMonthly.OccurenceType = OccurenceType.OnSpecificDay;
					recurenceMonthly.OccureOnDay = definition.DayOfMonth;
					recurenceMonthly.BackwardDays = definition.DayOfMonthBackwards;
					info = recurenceMonthly;
					break;

				case ScheduleTypeEnum.Yearly:
					YearlyRecurrenceInfo recurenceYearly = new YearlyRecurrenceInfo();
					setBaseRecurrenceInfo(recurenceYearly, definition);
					recurenceYearly.OccureEvery = definition.Periodicity;
					recurenceYearly.OccurenceType = OccurenceType.OnSpecificDay;
					// Only the day and month of DayOfYear are used; its year is ignored.
					recurenceYearly.OccureOnDay = definition.DayOfYear.Day;
					recurenceYearly.OccureOnMonth = definition.DayOfYear.Month;
					info = recurenceYearly;
					break;
			}

			return info;
		}


		private void setBaseRecurrenceInfo(BaseRecurrenceInfo info, ScheduleDefinition definition)
		{
			// Without an interval start the current time is used, so the start moves with every
			// computation.
			DateTime start = definition.IntervalStart != null ? (DateTime)definition.IntervalStart : DateTime.Now;
			DateTime? end = definition.IntervalStop; 
			if (end != null)
			{
				info.EndDate = (DateTime)end;
				info.EndType = RecurrenceEndType.EndDate;
			}
			else
				info.EndType = RecurrenceEndType.NoEndDate;

			info.StartDate = start;
			// The first day of the week comes from the current thread's culture, so weekly results
			// can differ between cultures.
			info.FirstDayOfWeek = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
		}
		#endregion
	}
}
