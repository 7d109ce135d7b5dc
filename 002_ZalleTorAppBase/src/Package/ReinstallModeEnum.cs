namespace ZalleTor.App.Base.Package {
	/// <summary>
	/// Určuje reinstalační mód - kdy se balíček reinstaluje.
	/// </summary>
	public enum ReinstallModeEnum {

		/// <summary>
		/// Balíček je vždy znovu instalován.
		/// </summary>
		AllwaysReinstall,

		/// <summary>
		/// Změna v souboru (např. datum modifikace) se ignoruje.
		/// </summary>
		IgnoreFileChange,

		/// <summary>
		/// Ignoruje změnu verze souboru (ale projeví se ostatní změny).
		/// </summary>
		IgnoreVersionChange,

		/// <summary>
		/// Ignoruje všechny změny - i v celkovém počtu souborů v instalační struktuře.
		/// </summary>
		IgnoreAllChanges
		
	}
}
