using System;
using ZalleTor.App.Base;

namespace ZalleTor.App.Core
{
    /// <summary>
    /// Konstanty jádra služby.
    /// </summary>
    internal class Constants : CommonConstants
    {
        #region GLOBAL

        /// <summary>
        /// Adresář v kořenu služby do kterého se ukládá registry pro balíčky.
        /// </summary>
        public static readonly string REGISTRYKEEPER_DIRECTORYNAME = "Registry";
        #endregion

        #region KONFIGURACE

        /// <summary>
        /// Název konfigurace Url serveru.
        /// </summary>
        public const string CONFIG_SERVER_URL = "ServerUrl";

        #endregion

        #region SCHEDULER

        /// <summary>
        /// Perioda scheduleru v sekundách.
        /// </summary>
        public const Int32 SCHEDULER_PERIOD = 5;

        #endregion

        #region CLIENTS

        /// <summary>
        /// Perioda času vyprseni sessions klientu v sekundách.
        /// </summary>
        public const Int32 CLIENT_SESSION_TIMEOUT = 300;

        /// <summary>
        /// Perioda kontroly vyprseni sessions klientu v sekundách.
        /// </summary>
        public const Int32 CLIENT_SESSION_TIMEOUT_CHECK_PERIOD = 60;

        #endregion

        #region SERVICE

        /// <summary>
        /// Název souboru, kde se ukládá ID agenta v rámci serveru.
        /// </summary>
        public const String REGISTRATIONID_FILE = "registration.xml";

        /// <summary>
        /// Název aplikace pro remoting.
        /// </summary>
        public const String REMOTING_APPLICATIONAME = "AgentService";

        /// <summary>
        /// Celkový počet pokusů o registraci při startu služby.
        /// </summary>
        public const Int32 REMOTING_REGISTRATION_ATTEMPTS_COUNT = 60;

        /// <summary>
        /// Defaultní doba čekání na odpověď...
        /// </summary>
        public const Int32 REMOTING_REGISTRATION_ATTEMPT_TIMEOUT = 5000;

        /// <summary>
        /// Název souboru s indexem souborů v registru.
        /// </summary>
        public const string REGISTRYKEEPER_INDEX_FILE = "index.xml";

        public const string IconDirName = "DownloadIcons";

        /// <summary>
        /// Název adresáře s testovacími skripty.
        /// </summary>
        public const string CheckScriptDirName = "CheckScripts";

        /// <summary>
        /// Timeout vykonání testovacího skriptu v sekundách.
        /// </summary>
        public const int CHECKSCRIPT_TIMEOUT = 180;

        #endregion
    }
}
