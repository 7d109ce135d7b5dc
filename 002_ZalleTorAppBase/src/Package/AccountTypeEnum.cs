namespace ZalleTor.App.Base.Package {
	/// <summary>
	/// Určuje typ účtu, pod kterým se provádí instalace balíčku.
	/// </summary>
	public enum AccountTypeEnum {

		/// <summary>
		/// Instalace proběhne pod systémovým účtem LocalMachine.
		/// </summary>
		System,

		/// <summary>
		/// Instalace proběhne pod účtem uživatele Local.
		/// </summary>
		User
		
	}
}
