namespace ZalleTor.App.CoreAPI.Log
{
    /// <summary>
    /// Typ eventu do logu.
    /// </summary>
    public enum ServiceEventEnum
    {
        /// <summary>
        /// Neošetřená výjimka.
        /// </summary>
        UnhandledException,
        /// <summary>
        /// Proběhne instalace balíčků.
        /// </summary>
        InstallationStart,
        /// <summary>
        /// Instalace byla ukončena.
        /// </summary>
        InstallationEnd,
        /// <summary>
        /// Instalace se nezdařila.
        /// </summary>
        InstallationFailed,
        /// <summary>
        /// Došlo k chybě instalace balíčků.
        /// </summary>
        InstallationError,
        /// <summary>
        /// Opakovaná instalace.
        /// </summary>
        InstallationRepeat,
        /// <summary>
        /// Začíná odinstalace.
        /// </summary>
        UnInstallationStart,
        /// <summary>
        /// Odinstalace byla ukončena.
        /// </summary>
        UnInstallationEnd,
        /// <summary>
        /// Odinstalace se nezdařila.
        /// </summary>
        UnInstallationFailed,
        /// <summary>
        /// Došlo k chybě odinstalace.
        /// </summary>
        UnInstallationError,
        /// <summary>
        /// Opakavaná odinstalace.
        /// </summary>
        UnInstallationRepeat,
        /// <summary>
        /// Začíná načítání seznamu aplikací.
        /// </summary>
        ApplicationListRefreshStart,
        /// <summary>
        /// Při načítání seznamu aplikací nastala chyba.
        /// </summary>
        ApplicationListRefreshError,
        /// <summary>
        /// Načítání aplikací skončilo.
        /// </summary>
        ApplicationListRefreshEnd
    }
}
