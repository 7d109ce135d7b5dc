using System;

namespace ZalleTor.App.Base.Package.Timing {
	
	/// <summary>
	/// Enum, určuje typ schedule balíčku.
	/// </summary>
	public enum ScheduleTypeEnum	{

		/// <summary>
		/// Balíček nebude instalován.
		/// </summary>
		None,

		/// <summary>
		/// Balíček bude instalován minutově.
		/// </summary>
		Minutly,

		/// <summary>
		/// Balíček bude instalován hodinově.
		/// </summary>
		Hourly,

		/// <summary>
		/// Balíček bude instalován denně.
		/// </summary>
		Daily,

		/// <summary>
		/// Balíček bude instalován týdně.
		/// </summary>
		Weekly,

		/// <summary>
		/// Balíček bude instalován měsíčně.
		/// </summary>
		Monthly,

		/// <summary>
		/// Balíček bude instalován ročně.
		/// </summary>
		Yearly
		
	}
}
