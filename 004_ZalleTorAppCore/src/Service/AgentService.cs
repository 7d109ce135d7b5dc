using System;
using System.Windows.Forms;

using System.ServiceProcess;
using System.Configuration;
using System.Configuration.Install;

namespace ZalleTor.App.Core.Service {
    class AgentService : ServiceBase {
        /// <summary>
        /// Startuje a zastavuje agenta.
        /// </summary>
        private AgentServiceCore serviceCore;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public AgentService() {
            InitializeComponent();
        }

        /// <summary>
        /// Set things in motion so your service can do its work.
        /// 
        /// Startuje agenta jako službu.
        /// </summary>
        protected override void OnStart(string[] args) {
            // Created before the try so OnStop always has an instance, even when startup fails
            // partway through.
            serviceCore = new AgentServiceCore();
            try {
                // musí se nastavit nový CurrentDirectory
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // z configu se načte ServiceName z cesty ke .exe
                string pathToExe = System.IO.Path.Combine(Environment.CurrentDirectory, "App.Core.exe");
                Logger.Log.Info("CFG excePath = " + pathToExe);
                Configuration cfg = ConfigurationManager.OpenExeConfiguration(pathToExe);
                ZalleTor.App.Core.Runtime.ServiceRuntime.Properties.StartedAsService = true;
                // Throws NullReferenceException when the ServiceName key is absent from
                // appSettings; the catch below logs it and fails the start.
                ZalleTor.App.Core.Runtime.ServiceRuntime.Properties.ServiceName = cfg.AppSettings.Settings["ServiceName"].Value;
                // StartedAsService and ServiceName are set before Start so the core can read them
                // during startup.
                if (serviceCore.Start()) {
                    Logger.Log.Info("Agent byl nastartován jako služba...");
                } else {
                    throw new Exception("Chyba startu služby!");
                }
            } catch (Exception ex) {
                Logger.Log.Error("Chyba při startu !", ex);
                // Rethrowing makes the Service Control Manager see the start as failed instead of
                // a running service with no agent.
                throw;
            }
        }

        /// <summary>
        /// Stop this service.
        /// 
        /// Zastavuje agenta.
        /// </summary>
        protected override void OnStop() {
            // Assumes OnStart ran; serviceCore is null if the service is stopped without a prior
            // start.
            serviceCore.Stop();

            Logger.Log.Info("Služba byla zastavena...");
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            // 
            // AgentService
            // 
            this.ServiceName = "AgentService";
        }

        #endregion

    }
}
