namespace ZalleTor.U7.Base.Configurer
{
    /// <summary>
    /// Pairs a configuration manager with a flag saying whether it is the one used for saving.
    /// </summary>
    public class ConfigIni
    {
        private AbstractConfigManager configManagerType;
        ///<summary>
        ///Ini definuje typ konfiguračního manažéru
        ///Významné pro pozdější použití tohotu manažéru
        ///</summary>
        public AbstractConfigManager ConfigManagerType
        {
            get { return configManagerType; }
            set
            {
                configManagerType = value;
            }
        }

        private bool isSaver;
        /// <summary>
        /// Ini definuje, je-li konfigurační manažér použit k uložení nastavení
        /// </summary>
        public bool IsSaver
        {
            get { return isSaver; }
            set { isSaver = value; }
        }
    }
}
