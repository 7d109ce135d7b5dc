using System;

namespace ZalleTor.App.Base {

	/// <summary>
	/// Třída, která obsahuje společné konstanty pro serverovou a klientskou část.
	/// </summary>
	public class CommonConstants {

		/// <summary>
		/// Exitcode, kterým agent informuje, že proces proběhl v pořádku.
		/// </summary>
		public const int PROCESS_RIGHT_EXITCODE = 0;

		/// <summary>
		/// Konstanta pro indikaci, že se jedná o výchozí úložiště.
		/// </summary>
		public const String STORAGE_DEFAULT_CONSTANT = "%DEFAULT%";

        /// <summary>
        /// Přípona takového souboru na klientovi, jako je potřeba smazat.
        /// </summary>
        public const String FILE_DELETE_EXTENSION_PATTERN = ".$delete$";

		/// <summary>
		/// Exitcode instalačního skriptu, pokud je třeba instalace pokračovat.
		/// </summary>
		public const int CHECKSCRIPT_EXITCODE_CONTINUE = 0;

		/// <summary>
		/// Exitcode instalačního skriptu, pokud NENÍ třeba instalace spouštět.
		/// </summary>
		public const int CHECKSCRIPT_EXITCODE_INSTALLED = 1;
	}
}
