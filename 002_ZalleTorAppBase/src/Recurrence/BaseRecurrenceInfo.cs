using System;
using ZalleTor.App.Base.Recurrence.Recurrencing;

namespace ZalleTor.App.Base.Recurrence
{
	/// <summary>
	/// Base recurrence
	/// </summary>
	public abstract class BaseRecurrenceInfo
	{
		private DateTime startDate;
		private DateTime endDate;
		private int numberOccurrences;
		private RecurrenceEndType endType;
		private DayOfWeek firstDayOfWeek;

		/// <summary>
		/// Gets and sets the starting date of the recurrence period.
		/// Time part is required!
		/// </summary>
		public DateTime StartDate
		{
			get { return this.startDate; }
			set { this.startDate = value; }
		}

		public DateTime StartDatePure
		{
			get
			{
				// Copies to whole seconds: milliseconds are dropped and Kind becomes Unspecified.
				return new DateTime(startDate.Year,startDate.Month,startDate.Day,startDate.Hour,startDate.Minute,startDate.Second);
			}
		}

		/// <summary>
		/// Gets and sets the ending date of the recurrence period.
		/// Time part is required!
		/// </summary>
		public DateTime EndDate
		{
			get { return this.endDate; }
			set { this.endDate = value; }
		}

		public DateTime EndDatePure
		{
			get
			{
				return new DateTime(endDate.Year,endDate.Month,endDate.Day,endDate.Hour,endDate.Minute,endDate.Second);
			}
		}

		/// <summary>
		/// Gets and sets the number of occurrences.
		/// </summary>
		public int NumberOccurences
		{
			get { return this.numberOccurrences; }
			set { this.numberOccurrences = value; }
		}

		/// <summary>
		/// Gets and sets the type of occurrence end type.
		/// </summary>
		public RecurrenceEndType EndType
		{
			get { return this.endType; }
			set { this.endType = value; }
		}

		/// <summary>
		/// Gets and sets the first day of the week.
		/// </summary>
		public DayOfWeek FirstDayOfWeek
		{
			get { return this.firstDayOfWeek; }
			set { this.firstDayOfWeek = value; }
		}

		/// <summary>
		/// Gets the last day of the week.
		/// </summary>
		public DayOfWeek LastDayOfWeek
		{
			get
			{
				// DayOfWeek runs from Sunday 0 to Saturday 6, so the day before Sunday wraps to
				// Saturday. Example: Monday (1) gives Sunday (0).
				if (this.firstDayOfWeek == DayOfWeek.Sunday)
					return DayOfWeek.Saturday;
				else
					return this.firstDayOfWeek - 1;
			}
		}
	}
}
