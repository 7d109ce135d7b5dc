namespace ZalleTor.App.CoreAPI.Packages
{
    /// <summary>
    /// Identifikátor stavů projednávání požadavku v requestu.
    /// </summary>
    [System.Serializable()]
    public enum InstallRequestProgressEnum
    {
        /// <summary>
        /// Žádný stav požadavku.
        /// </summary>
        None = 0,
        /// <summary>
        /// Projednávání balíčku už zahájeno.
        /// </summary>
        Start = 1,
        /// <summary>
        /// Přípravná fáze požadavku.
        /// </summary>
        Preparation = 2,
        /// <summary>
        /// Projednávání závislostí balíčků.
        /// </summary>
        PreparationDependencies = 3,
        /// <summary>
        /// Spouštění kontrolního skriptu.
        /// </summary>
        PreparationCheckScript = 4,
        /// <summary>
        /// Probíhá příprava dat balíčku.
        /// </summary>
        PreparationPreparePackageData = 5,
        /// <summary>
        /// Probíhá opakování.
        /// </summary>
        PreparationRepeat = 6,
        /// <summary>
        /// Požadavek je ve stavu běhu.
        /// </summary>
        Running = 7,
        /// <summary>
        /// Projednávání požadavku skončilo.
        /// </summary>
        Ended = 8
    }
}
