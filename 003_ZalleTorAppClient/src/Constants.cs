namespace ZalleTor.App.Client {
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using ZalleTor.App.CoreAPI;

    internal class Constants : Base.CommonConstants {

        /// <summary>
        /// Period of the scheduler.
        /// </summary>
        public const int SCHEDULER_PERIOD = 1;

        /// <summary>
        /// interval pro dotazy na proces
        /// </summary>
        public const int PROCESS_QUERY_PERIOD = 1000;

        /// <summary>
        /// jméno spustitelného souboru aplikace
        /// </summary>
        public const string AGENT_GUI_EXE = "App.Client.exe";
    }
}
