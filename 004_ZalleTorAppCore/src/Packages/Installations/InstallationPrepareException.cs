using System;

namespace ZalleTor.App.Core.Packages.Installations
{
	/// <summary>
	/// Výjimka pro chyby při přípravě na instalaci.
	/// </summary>
	class InstallationPrepareException : Exception
	{
		/// <summary>
		/// Typ výjimky dle chovaní správce instalací.
		/// </summary>
		internal enum TypeEnum
		{
			/// <summary>
			/// Překonatelná chyba.
			/// </summary>
			/// <remarks>
			/// Chyba bude logována, <see cref="Packages.Installations.Environment.IsError"/> nastaven na true.
			/// Bude je pokračováno s dalšími balíčky.
			/// </remarks>
			Superable,
			/// <summary>
			/// Nepřekonatelná chyba, která je ignorovatelná.
			/// </summary>
			/// <remarks>
			/// Chyba bude logována, ale ignorována. Aktuální balíček bude odstraněn z instalačního procesu,
			/// budou procesovány ostatní.
			/// </remarks>
			Ignorable,
			/// <summary>
			/// Fatální chyba.
			/// </summary>
			/// <remarks>
			/// Chyba bude logována. <see cref="Packages.Installations.Environment.IsError"/> bude nastaven na false,
			/// nebudu procesovány ostatní balíčky, žádné instalace proběhnou.
			/// </remarks>
			Fatal
		}

		/// <summary>
		/// Typ výjimky.
		/// </summary>
		private TypeEnum type;
		/// <summary>
		/// Typ vyjimky dle chovaní správce instalací.
		/// </summary>
		internal TypeEnum Type
		{
			get { return type; }
			set { type = value; }
		}

		/// <summary>
		/// Typ dle <see cref="InstallationErrorEnum"/>.
		/// </summary>
		private InstallationErrorEnum errorType;
		/// <summary>
		/// Typ dle <see cref="InstallationErrorEnum"/>.
		/// </summary>
		internal InstallationErrorEnum ErrorType
		{
			get { return this.errorType; }
		}

		/// <summary>
		/// Vytvoří novou instanci <see cref="InstallationPrepareException"/>.
		/// </summary>
		/// <param name="message">Chybová správa.</param>
		/// <param name="errorType">ChybovýTyp.</param>
		/// <param name="type">Typ výjimky.</param>
		public InstallationPrepareException(
			string message, InstallationErrorEnum errorType, TypeEnum type)
			: base(message)
		{
			this.errorType = errorType;
			this.type = type;
		}

		/// <summary>
		/// Vytvoří novou instanci <see cref="InstallationPrepareException"/>.
		/// </summary>
		/// <param name="message">Chybová správa.</param>
		/// <param name="errorType">ChybovýTyp.</param>
		/// <param name="innerException">Vstupní výjimka.</param>
		/// <param name="type">Typ výjimky.</param>
		public InstallationPrepareException(
			string message, InstallationErrorEnum errorType, Exception innerException, TypeEnum type)
			: base(message, innerException)
		{
			this.errorType = errorType;
			this.type = type;
		}
	}
}
