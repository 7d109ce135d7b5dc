namespace ZalleTor.App.Base.Package {
	/// <summary>
	/// Určuje stav balíčku.
	/// </summary>
	public enum PackageStateEnum {

		/// <summary>
		/// Balíček je aktivní.
		/// </summary>
		Active,

		/// <summary>
		/// Balíček je zakázán.
		/// </summary>
		Disabled
	}
}
