namespace ZalleTor.App.Core.Files.Storage
{
	/// <summary>
	/// Typ výjimky v namespace File\Storage.
	/// </summary>
	public enum StorageExceptionTypeEnum
	{
		/// <summary>
		/// Nesouhlasí definice.
		/// </summary>
		DefinitionNotFits,

		/// <summary>
		/// Neshoda v porovnání landing zóny a definice balíčku, nebo způsob operace.
		/// </summary>
        FilesNotFit,

		/// <summary>
		/// Nedostatek místa na disku.
		/// </summary>
		StorageSpaceError,

		/// <summary>
		/// Chyba definice.
		/// </summary>
		DefinitionError
	}
}
