/*
 * Turns a recurrence settings object into concrete dates. It picks the recurrence class registered
 * for the settings' exact runtime type, creates a fresh instance, and hands it the settings and
 * the no-end cap. It then asks that instance for either all dates or the next date. Null or
 * unregistered settings yield null or DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using ZalleTor.App.Base.Recurrence.Recurrencing;

namespace ZalleTor.App.Base.Recurrence
{
	public class RecurrenceGenerator
	{
		private Dictionary<Type, Type> recurrenceHandlers;

		private int maxOccurencesForNoEnd = 100000;

		public int MaxOccurencesForNoEnd
		{
			get
			{
				return this.maxOccurencesForNoEnd;
			}
			set
			{
				this.maxOccurencesForNoEnd = value;
			}
		}

		public RecurrenceGenerator()
		{
			this.recurrenceHandlers = new Dictionary<Type, Type>();
			this.InitRecurrenceHandlers(this.recurrenceHandlers);
		}

		/// <summary>
		/// Runs from the base constructor, so an override executes before any derived constructor
		/// body. Adding a key that is already present makes Dictionary.Add throw.
		/// </summary>
		protected virtual void InitRecurrenceHandlers(Dictionary<Type, Type> handlers)
		{
			handlers.Add(typeof(MinutelyRecurrenceInfo), typeof(MinutelyRecurrence));
			handlers.Add(typeof(HourlyRecurrenceInfo), typeof(HourlyRecurrence));
			handlers.Add(typeof(DailyRecurrenceInfo), typeof(DailyRecurrence));
			handlers.Add(typeof(WeeklyRecurrenceInfo), typeof(WeeklyRecurrence));
			handlers.Add(typeof(MonthlyRecurrenceInfo), typeof(MonthlyRecurrence));
			handlers.Add(typeof(YearlyRecurrenceInfo), typeof(YearlyRecurrence));
		}

		private BaseRecurrence getRecurrence(Type typeInfo)
		{
			Type type;
			if (this.recurrenceHandlers.TryGetValue(typeInfo, out type))
			{
				// Needs a public parameterless constructor on the handler type. A new instance is
				// created on each call, so no state carries over between calls.
				return (BaseRecurrence)Activator.CreateInstance(type);
			}
			return null;
		}

		public virtual List<DateTime> GetRecurrenceDates(BaseRecurrenceInfo recurrenceInfo)
		{
			if (recurrenceInfo == null)
			{
				return null;
			}
			BaseRecurrence recurrence = this.getRecurrence(recurrenceInfo.GetType());
			if (recurrence != null)
			{
				// Set before RecurrenceInfo and the date call so that the cap applies to
				// open-ended series.
				recurrence.MaxOccurrencesForNoEnd = this.maxOccurencesForNoEnd;
				recurrence.RecurrenceInfo = recurrenceInfo;
				return recurrence.GetDates();
			}
			return null;
		}

		public virtual DateTime GetNextRecurrenceDate(BaseRecurrenceInfo recurrenceInfo, DateTime date)
		{
			if (recurrenceInfo == null)
			{
				return DateTime.MinValue;
			}
			BaseRecurrence recurrence = this.getRecurrence(recurrenceInfo.GetType());
			if (recurrence != null)
			{
				recurrence.MaxOccurrencesForNoEnd = this.maxOccurencesForNoEnd;
				recurrence.RecurrenceInfo = recurrenceInfo;
				return recurrence.GetNextDate(date);
			}
			return DateTime.MinValue;
		}
	}
}
