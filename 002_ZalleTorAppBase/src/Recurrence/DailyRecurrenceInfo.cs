namespace ZalleTor.App.Base.Recurrence
{
	/// <summary>
	/// A daily recurrence.
	/// </summary>
	public class DailyRecurrenceInfo:BaseRecurrenceInfo
	{
		/// <summary>
		/// Defaults to 1, every day, until set.
		/// </summary>
		private int occureEvery=1;
		
		private bool weekdaysOnly;
		/// <summary>
		/// Gets and sets if only the weekdays are to be used.
		/// </summary>
		public bool WeekdaysOnly
		{
			get { return this.weekdaysOnly; }
			set { this.weekdaysOnly = value; }
		}

		/// <summary>
		/// Gets and sets the number of days to occur every day.
		/// </summary>
		public int OccureEvery
		{
			get
			{
				return this.occureEvery;
			}
			set
			{
				this.occureEvery = value;
			}
		}

	}
}
