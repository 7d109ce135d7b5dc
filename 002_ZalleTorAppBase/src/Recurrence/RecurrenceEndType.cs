namespace ZalleTor.App.Base.Recurrence
{
	/// <summary>
	/// Typ konce.
	/// </summary>
	public enum RecurrenceEndType {

		/// <summary>
		/// Bez konce.
		/// </summary>
		NoEndDate,

		/// <summary>
		/// Datum konce.
		/// </summary>
		EndDate,

		/// <summary>
		/// Počet výskytů.
		/// </summary>
		NumberOccurrences
	}
}
