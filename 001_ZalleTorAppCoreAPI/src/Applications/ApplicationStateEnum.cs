namespace ZalleTor.App.CoreAPI.Applications
{
    /// <summary>
    /// Stav cílové aplikace.
    /// </summary>
    public enum ApplicationStateEnum
    {
        /// <summary>
        /// Aplikace je připravena.
        /// </summary>
        Ready = 0,
        /// <summary>
        /// Aplikace byla úspěšně nainstalována/aktualizována/odinstalována.
        /// </summary>
        Installed = 1,
        /// <summary>
        /// Aplikace byla úspěšně nainstalována/aktualizována/odinstalována a je vyžadován restart.
        /// </summary>
        InstalledWithRestart = 2,
        /// <summary>
        /// Aplikace není instalovatelná.
        /// </summary>
        NotInstallable = 3,
        /// <summary>
        /// Aplikace není spustitelná.
        /// </summary>
        NotLaunchable = 4,
        /// <summary>
        /// Balíček aplikace není dostupný.
        /// </summary>
        UnavailablePackage = 5,
        /// <summary>
        /// Balíček je zastaralý.
        /// </summary>
        ObsoletePackage = 6,
        /// <summary>
        /// Pro pokračování je nutné provést restart systému.
        /// </summary>
        RestartRequired = 7,
        /// <summary>
        /// Došlo k chybě výpočtu závislostí aplikace/balíčku.
        /// </summary>
        DependencyError = 8,
        /// <summary>
        /// Nejsou splněny závislosti balíčku/aplikace
        /// </summary>
        UnmetDependencies = 9,
        /// <summary>
        /// Aplikace se instaluje, spuštění bude následovat po instalaci.
        /// </summary>
        Installing = 10,
        /// <summary>
        /// Balíček je uživateli přidělen, požadavek byl přijat.
        /// </summary>
        Licensed = 11,
        /// <summary>
        /// Při zpracování požadavku došlo k chybě.
        /// </summary>
        ProcessError = 12

    }
}
