using ZalleTor.App.Base.Package;

namespace ZalleTor.App.Core.Packages.Installations
{
	/// <summary>
	/// Skupina typů chyb instalace.
	/// </summary>
	internal enum InstallationErrorEnum
	{
		/// <summary>
		/// Uživatel není přihlášen.
		/// </summary>
		UserNotLogged,

		/// <summary>
		/// Chyba při přípravě instalace.
		/// </summary>
		PrepareException,

		/// <summary>
		/// Chybná definice balíčku.
		/// </summary>
		DefinitionError,

		/// <summary>
		/// Neshoda v porovnání landing zóny a definice balíčku.
		/// </summary>
		FilesNotFit,

		/// <summary>
		/// Chyba zpracování kontrolního skriptu.
		/// </summary>
		CheckScriptError,

		/// <summary>
		/// Chyba získání životaschopných závislostí.
		/// </summary>
		DependecyError,

		/// <summary>
		/// Chyba získání souborů a definic.
		/// </summary>
		NetworkDataError,

		/// <summary>
		/// Chyba instalačních dat.
		/// </summary>
		InstallationDataError,

		/// <summary>
		/// Chyba serverové session.
		/// </summary>
		ServerSessionError,

		/// <summary>
		/// Chyba spuštění procesu.
		/// </summary>
		ProcessExecutionFailed,

		/// <summary>
		/// Chyba při získání kapacit disků.
		/// </summary>
		StorageSpaceError
	}

	/// <summary>
	/// Metoda manažeru obsluhující událost spojenou s instalací.
	/// </summary>
	/// <param name="sender">Odesílatel události.</param>
	/// <param name="e">Přenášená data.</param>
	internal delegate void InstallationHandler(object sender, InstallationEventArgs e);
}
