using System;

namespace ZalleTor.App.Base.Package {

	/// <summary>
	/// Enum, určuje způsob instalace balíčku uživatele.
	/// </summary>
	public enum InstallModeUserEnum {

		/// <summary>
		/// Instalace se neprovádí.
		/// </summary>
		Never,

		/// <summary>
		/// Při normální instalaci se balíček automaticky zařadí do instalace.
		/// </summary>
		Automatically,

		/// <summary>
		/// Vždy se balíček do spouštěcího procesu zařadí.
		/// </summary>
		Allways,

		/// <summary>
		/// Balíček se nezařazuje mezi spouštěcí procesy, ale přes serverové scénáře.
		/// </summary>
		OnDemand
	}
}
