namespace ZalleTor.App.Base.Recurrence
{
	/// <summary>
	/// Určuje typ opakování.
	/// </summary>
	public enum OccurenceType {

		/// <summary>
		/// Konkrétní den.
		/// </summary>
		OnSpecificDay,

		/// <summary>
		/// Den v týdnu.
		/// </summary>
		OnCustomDay
	}
}
