using System;

namespace ZalleTor.App.Base.Package.Installations {

	/// <summary>
	/// Enum, kde jsou uloženy kódy o chybách instalace.
	/// </summary>
	public enum InstallExitCodeEnum {

		/// <summary>
		/// Balíček nesmí být instalován.
		/// </summary>
		NeverInstall = -10000,

		/// <summary>
		/// Nepřihlášen žádný aktivní uživatel.
		/// </summary>
		NoUserLogged = -10001,

		/// <summary>
		/// Uživatel není přihlášen.
		/// </summary>
		UserIsNotLogged = -10002,

		/// <summary>
		/// Došly pokusy na instalaci.
		/// </summary>
		AttemptsCountExpired = -10003,

		/// <summary>
		/// Chyba provedení - Prepressibe.
		/// </summary>
		PrepareError = -10004,

		/// <summary>
		/// Chyba provedení - při spouštění procesu native instalace došlo k chybě.
		/// </summary>
		ProcessExecutionError = -10005,

		/// <summary>
		/// Prázdný result.
		/// </summary>
		EmptyResult = -99999
	}
}
