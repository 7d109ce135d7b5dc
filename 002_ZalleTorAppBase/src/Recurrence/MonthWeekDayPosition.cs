namespace ZalleTor.App.Base.Recurrence
{
	/// <summary>
	/// Pozice dne v týdnu.
	/// </summary>
	public enum MonthWeekDayPosition {

		/// <summary>
		/// Last is its own position, not a fifth occurrence.
		/// </summary>
		First,

		Second,

		Third,

		Fourth,

		Last
	}
}
