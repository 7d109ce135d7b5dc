/*
 * Adds an OccureEvery interval, defaulting to 1, to the base recurrence settings.
 */
namespace ZalleTor.App.Base.Recurrence
{
	public class HourlyRecurrenceInfo : BaseRecurrenceInfo
	{
		private int occureEvery = 1;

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
