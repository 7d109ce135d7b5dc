/*
 * Runs the tray client: a hidden form that owns the notification-area icon, two popup menus and a
 * main window showing available applications. Right-click builds a service and connection menu,
 * any other click builds an application launch menu, and every menu click goes through one
 * ItemClick handler that dispatches on each item's Tag. Connection and package-list events from
 * AgentGuiRuntime and PackageCache are marshalled onto the UI thread to update the icon, menu
 * captions and window. Closing by the user only hides the form; other close reasons stop the
 * connection to the agent service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using ZalleTor.App.Base.Utility.Services;
using ZalleTor.App.Client.Applications;
using ZalleTor.App.Client.Localization;
using ZalleTor.App.Client.Packages;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.Client.Runtime.Log;
using ZalleTor.App.Client.Runtime.ServiceState;
using ZalleTor.App.Client.Service;

namespace ZalleTor.App.Client {

    /// <summary>
    /// Applikace klienta, nachazi se ve spolecne systrayi spolecne s ikonou pro ovladani sluzby agenta a otevirani obsahu stredisek.
    /// </summary>
    public partial class AgentTrayForm : XtraForm {

        /// <summary>
        /// Relative path, so it resolves against the process working directory; the left menu
        /// enables the remote-admin item only while this file exists there. Built with the platform's
        /// separator: Mono's MONO_IOMAP does not map a backslash for File.Exists.
        /// </summary>
        public static readonly string RemoteAdminFile = Path.Combine("RemoteAdmin", "RemoteAdmin.exe");

        /// <summary>
        /// Makes sure the "only hidden, not exited" notice appears once per process, on the first
        /// user close.
        /// </summary>
        private bool firstClosedWindow = true;
        /// <summary>
        /// Cached service name, kept after the service becomes unreachable so the right menu can
        /// still offer to start it and doStartService knows which service to start.
        /// </summary>
        private string lastServiceName;

        public AgentTrayForm() {
            InitializeComponent();

            // Notifier is bound to the tray icon before anything below can raise a notification
            // through it.
            Notifier.Instance.Init(notifyIconSysTray);

            // Tags drive barManagerPopup_ItemClick, which switches on the MenuCommandEnum stored
            // here; an untagged item does nothing when clicked.
            barButtonItemExit.Tag = MenuCommandEnum.Exit;
            barButtonItemConnect.Tag = MenuCommandEnum.ConnectOrDisconnect;
            barButtonItemAbout.Tag = MenuCommandEnum.About;
            barButtonItemShowApplications.Tag = MenuCommandEnum.ShowWindow;
            barButtonItemCoreQueue.Tag = MenuCommandEnum.ShowCoreQueue;
            barButtonItemShowLog.Tag = MenuCommandEnum.ShowLog;
            barButtonItemRestartService.Tag = MenuCommandEnum.RestartService;
            barButtonItemRefreshAll.Tag = MenuCommandEnum.RefreshAll;
            barButtonItemRemoteVNC.Tag = MenuCommandEnum.RemoteAdmin;
            barButtonItemRestart.Tag = MenuCommandEnum.AgentRestart;

            // Foo has no case in the ItemClick switch and is not a Guid, so clicking this status
            // line does nothing.
            barStaticItemConnectError.Tag = MenuCommandEnum.Foo;

            Icon = AgentGuiRuntime.IconViaConnected;
            notifyIconSysTray.Icon = AgentGuiRuntime.IconViaConnected;

            // Detached in Dispose in the designer part of the class.
            AgentGuiRuntime.Instance.ConnectedChanged += onConnectedChanged;
            PackageCache.Instance.PackageListActualizedEvent += onPackageListActualizedEvent;
        }

        /// <summary>
        /// Invoke runs the body on the UI thread and blocks the raising thread until it finishes.
        /// </summary>
        private void onPackageListActualizedEvent(object sender, PackageListActualizedEventArgs e) {
            Invoke(new MethodInvoker(() => {
                // A hidden window is not refreshed; showMainWindow refreshes it when it next
                // becomes visible.
                if (Visible) {
                    mainApplicationControl.DoRefresh(true);
                }

                // A notice is shown only when both OrigActualization has a value and ShouldNotify
                // is set.
                if (e.OrigActualization.HasValue) {
                    if (e.ShouldNotify) {
                        Notifier.Instance.DisplayInfo("Aplikace", "Byl aktualizován seznam dostupných aplikací.");
                    }
                }
            }));
        }

        private void onConnectedChanged(object sender, ConnectionStateEnum state) {
            // The icon is read again from AgentGuiRuntime rather than chosen from state, so icon
            // and runtime state stay in step.
            Invoke(new MethodInvoker(() => {
                notifyIconSysTray.Icon = AgentGuiRuntime.IconViaConnected;
                Icon = AgentGuiRuntime.IconViaConnected;

                switch (state) {
                    case ConnectionStateEnum.DisconnectedFromService:
                        barButtonItemConnect.Caption = "Připojit k jádru agenta";
                        barButtonItemConnect.Enabled = true;
                        Notifier.Instance.DisplayWarning("Stav", "Aplikace je odpojena od jádra agenta a pracuje offline.");
                        break;

                    case ConnectionStateEnum.ServiceDisconnectedFromServer:
                        barButtonItemConnect.Caption = "Připojit k serveru";
                        barButtonItemConnect.Enabled = true;
                        Notifier.Instance.DisplayWarning("Stav", "Připojeno k jádru agenta.\r\nNení dostupné připojení k serveru.");
                        break;

                    case ConnectionStateEnum.Connected:
                        barButtonItemConnect.Caption = "Odpojit od jádra agenta";
                        // Connecting is disabled while fully connected, so from this item
                        // doConnectOrDisconnect only runs in the two disconnected states.
                        barButtonItemConnect.Enabled = false;
                        Notifier.Instance.DisplayInfo("Stav", "Aplikace je připojena a pracuje online.");
                        break;

                    // An unknown state throws inside Invoke, and Control.Invoke rethrows it on the
                    // thread that raised ConnectedChanged.
                    default: throw new ArgumentOutOfRangeException(state.ToString());
                }
            }));
        }

        private void AgentTrayForm_FormClosing(object sender, FormClosingEventArgs e) {
            // Only a user close is cancelled; Application.Exit, a system shutdown and similar
            // reasons fall through to the shutdown block below.
            if (e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                Hide();

                if (firstClosedWindow) {
                    firstClosedWindow = false;
                    Notifier.Instance.DisplayInfo("Informace", $"Aplikace nebyla ukončena, pouze minimalizována.\r\nUkončit jí můžete pravým tlačítkem a volbou {barButtonItemExit.Caption} z nabídky.");
                }
            }

            // Suppressing connection-change events first keeps onConnectedChanged from posting
            // notifications while the connection is torn down during exit.
            if (!e.Cancel) {
                try {
                    AgentGuiRuntime.Instance.ConnectionChangeEventDisabled = true;
                    // ukoncime spojeni se slubou
                    AgentGuiRuntime.Instance.Startup.Stop(false);

                } catch (Exception ex) {
                    // Errors are only reported, so a failing Stop does not keep the application
                    // from closing.
                    ExceptionHandler.HandleException(ex);
                }
            }
        }

        private void AgentTrayForm_Load(object sender, EventArgs e) {
            try {
                // Localization failure is logged and shown but not fatal; the form still loads
                // with default texts.
                LocalizationController.Init();

            } catch (Exception ex) {
                Logger.Log.Error("Chyba inicializace lokalizace !", ex);
                Dialogs.ShowError($"Chyba inicializace lokalizace !{Environment.NewLine}{ex}");
            }

            // Starting minimized keeps the window from flashing on screen before Shown hides it.
            WindowState = FormWindowState.Minimized;
        }

        private void AgentTrayForm_Shown(object sender, EventArgs e) {
            Hide();

            // The connection is started only after the form is shown so that the Invoke calls in
            // the event handlers have a window handle to target; the Start result is not used
            // here.
            AgentGuiRuntime.Instance.Startup.Start(false);
        }

        private void notifyIconSysTray_MouseUp(object sender, MouseEventArgs e) {
            // Holding Ctrl while clicking the tray icon reveals the advanced items of the right
            // menu.
            bool showAdvanced = (ModifierKeys & Keys.Control) == Keys.Control;

            if (e.Button == MouseButtons.Right) {
                PackageMenuController.SetAdvancedVisibility(popupMenuTrayRight, showAdvanced);

                bool isService = false;

                // Service properties can only be queried while the service is reachable; otherwise
                // the cached lastServiceName is used.
                if (AgentGuiRuntime.Instance.ConnectionState != ConnectionStateEnum.DisconnectedFromService) {
                    var serviceProperties = ServiceProvider.GetServiceProperties();

                    isService = serviceProperties.StartedAsService;

                    if (!string.IsNullOrEmpty(serviceProperties.ServiceName)) {
                        lastServiceName = serviceProperties.ServiceName;
                    }
                    
                    barButtonItemCoreQueue.Enabled = true;
                    barButtonItemRefreshAll.Enabled = true;

                } else {
                    barButtonItemCoreQueue.Enabled = true;
                    barButtonItemRefreshAll.Enabled = false;
                }

                // Three cases: running as a service offers stopping; a remembered name offers
                // starting, for example after the service was stopped and the state became
                // DisconnectedFromService; with neither, the item is shown but disabled.
                if (isService) {
                    barButtonItemRestartService.Caption = "Zastavení jádra agenta";
                    barButtonItemRestartService.Enabled = true;

                } else if (!string.IsNullOrEmpty(lastServiceName)) {
                    barButtonItemRestartService.Caption = "Spuštění jádra agenta";
                    barButtonItemRestartService.Enabled = true;

                } else {
                    barButtonItemRestartService.Caption = "Zastavení jádra agenta";
                    barButtonItemRestartService.Enabled = false;
                }
                
                popupMenuTrayRight.ShowPopup(MousePosition);

                return;
            }

            // je dostupná vzdálená správa ?
            barButtonItemRemoteVNC.Enabled = File.Exists(RemoteAdminFile);

            // The connection-error line replaces a silent empty menu when the service cannot be
            // reached.
            if (AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.DisconnectedFromService) {
                barStaticItemConnectError.Visibility = BarItemVisibility.Always;

            } else {
                barStaticItemConnectError.Visibility = BarItemVisibility.Never;
            }

            // Items added here that carry a Guid Tag are started by barManagerPopup_ItemClick
            // through ApplicationController.Run.
            PackageMenuController.PrepareMenu(popupMenuTrayLeft);

            popupMenuTrayLeft.ShowPopup(MousePosition);
        }

        private void showMainWindow() {
            // Captured before Visible is set, so the list is refreshed only when the window was
            // hidden until now.
            bool shouldRefresh = !Visible;

            Visible = true;

            if (WindowState == FormWindowState.Minimized) {
                WindowState = FormWindowState.Normal;
            }

            // Grows a window that was left smaller than 560 by 420, never shrinks it.
            Width = Math.Max(560, Width);
            Height = Math.Max(420, Height);

            if (shouldRefresh) {
                mainApplicationControl.DoRefresh(false);
            }

            BringToFront();

            // BeginInvoke defers the on-screen check until messages already queued, such as layout
            // from the resize above, have been processed.
            BeginInvoke(new MethodInvoker(() => {
                // a zkontrolujeme, jestli neni okno moc mimo obrazovku
                FormsSupport.CheckWindowLocationOnScreen(this);
            }));
        }

        private void barManagerPopup_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e) {
            // A Tag that is not a MenuCommandEnum gives null here, so each item is handled by at
            // most one of the two blocks below.
            var command = e.Item.Tag as MenuCommandEnum?;

            if (command != null) {
                switch (command) {
                    case MenuCommandEnum.Exit:
                        if (Dialogs.ShowWarningQuestion("Opravdu chcete ukončit klienta správy aplikací?")) {
                            Application.Exit();
                        }
                        break;

                    case MenuCommandEnum.About:
                        // Reuses the open About window instead of creating a second one.
                        if (AboutForm.runningForm != null) {
                            AboutForm.runningForm.BringToFront();

                        } else {
                            var form = new AboutForm {
                                Icon = Icon
                            };

                            form.Show();
                        }
                        break;

                    case MenuCommandEnum.ConnectOrDisconnect:
                        doConnectOrDisconnect();
                        break;

                    case MenuCommandEnum.ShowWindow:
                        showMainWindow();
                        break;

                    case MenuCommandEnum.ShowLog:
                        doShowLog();
                        break;

                    case MenuCommandEnum.RefreshAll:
                        ApplicationController.RefreshAll();
                        break;

                    case MenuCommandEnum.RestartService:
                        // Starting needs no confirmation, stopping does; the choice depends on the
                        // live connection state, not on the caption set when the menu opened.
                        if (AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.DisconnectedFromService) {
                            doStartService();

                        } else {
                            if (Dialogs.ShowWarningQuestion("Opravdu chcete zastavit službu jádra agenta?")) {
                                doStopService();
                            }
                        }
                        break;

                    case MenuCommandEnum.ShowCoreQueue:
                        if (ServiceStateForm.SingletonForm != null) {
                            ServiceStateForm.SingletonForm.BringToFront();
                        } else {
                            new ServiceStateForm { Icon = Icon }.Show();
                        }
                        break;

                    case MenuCommandEnum.RemoteAdmin:
                        try {
                            // The relative path resolves against the current working directory,
                            // the same place the left menu checked with File.Exists.
                            Process.Start(new ProcessStartInfo(RemoteAdminFile));

                        } catch (Exception ex) {
                            Logger.Log.Error("Chyba spusteni VNC!", ex);
                            Notifier.Instance.DisplayError("Stav", "Došlo k chybě při spuštění Vzdálené správy!");
                        }

                        break;

                    case MenuCommandEnum.AgentRestart:
                        if (Dialogs.ShowWarningQuestion("Opravdu chcete restartovat klienta správy aplikací?")) {
                            // The flag is set before Exit so it is in place while FormClosing
                            // stops the connection and the application shuts down.
                            Program.DoRestart = true;
                            Application.Exit();
                        }
                        break;
                }
            }

            var guid = e.Item.Tag as Guid?;

            if (guid != null) {
                ApplicationController.Run(guid.Value);
            }
        }

        /// <summary>
        /// Runs on the UI thread from ItemClick, so the stop timeout and the sleep below block the
        /// tray menu meanwhile.
        /// </summary>
        private static void doStopService() {
            // Pinging is paused while the service changes state and is re-enabled in the finally
            // block even if notification or sleeping throws.
            PingJob.Disabled = true;

            try {
                bool ok;

                try {
                    if (AgentGuiRuntime.Instance.ConnectionState != ConnectionStateEnum.DisconnectedFromService) {
                        string name = ServiceProvider.GetServiceProperties().ServiceName;

                        if (!string.IsNullOrEmpty(name)) {
                            Notifier.Instance.DisplayInfo("Stav", $"Probíhá zastavení služby {name}...");
                            ServiceControlUtility.StopService(name, 5000);
                        }
                    }

                    // ok is also true when nothing was stopped, for example when already
                    // disconnected or the service name is empty, so success is reported then too.
                    ok = true;

                } catch {
                    ok = false;
                }

                if (ok) {
                    Notifier.Instance.DisplayInfo("Stav", "Zastavení jádra agenta proběhlo úspěšně.");

                } else {
                    Notifier.Instance.DisplayError("Stav", "Došlo k chybě při zastavení jádra agenta\r\nProsím proveďte zastavení ručně ze správy služeb systému Windows.");
                }

                try {
                    // Short pause after the stop attempt before pinging resumes; an interrupted
                    // sleep is only logged.
                    Thread.Sleep(500);

                } catch (Exception ex) {
                    Logger.Log.Warn("Chyba zastavení vlákna, nevadí", ex);
                }

            } finally {
                PingJob.Disabled = false;
            }
        }

        private void doStartService() {
            PingJob.Disabled = true;

            try {
                bool ok;

                try {
                    // Starts only when disconnected and a service name was remembered from an
                    // earlier right-menu query; otherwise nothing happens and success is still
                    // reported.
                    if ((AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.DisconnectedFromService) && (!string.IsNullOrEmpty(lastServiceName))) {
                        Notifier.Instance.DisplayInfo("Stav", $"Probíhá spouštění služby {lastServiceName}...");
                        ServiceControlUtility.StartService(lastServiceName, 10*1000);
                    }

                    ok = true;

                } catch {
                    ok = false;
                }

                if (ok) {
                    Notifier.Instance.DisplayInfo("Stav", "Spuštění jádra agenta bylo úspěšné.");

                } else {
                    Notifier.Instance.DisplayError("Stav", "Došlo k chybě při spuštění jádra agenta\r\nProsím proveďte spuštění ručně ze správy služeb systému Windows.");
                }

                try {
                    Thread.Sleep(500);

                } catch (Exception ex) {
                    Logger.Log.Warn("Chyba zastavení vlákna, nevadí", ex);
                }

            } finally {
                PingJob.Disabled = false;
            }
        }

        private void doShowLog() {
            // A new log window is created on every click; owning it by this form keeps it above
            // the tray form.
            Form form = new LogViewForm();
            form.Show(this);
        }

        /// <summary>
        /// Handles the three connection states; only remoting and WCF communication errors are
        /// caught here, any other exception propagates to the ItemClick caller.
        /// </summary>
        private static void doConnectOrDisconnect() {
            try {
                switch (AgentGuiRuntime.Instance.ConnectionState) {
                    case ConnectionStateEnum.Connected:
                        // poprosime jadro aplikace a ukoncime spojeni
                        AgentGuiRuntime.Instance.Startup.Stop(false);
                        break;

                    case ConnectionStateEnum.DisconnectedFromService:
                        // navazeme spojeni s jademaplikace a poprosime jadro aplikace o pripojeni k serveru
                        bool ok = AgentGuiRuntime.Instance.Startup.Start(false);

                        if (ok) {
                            // After the service link is up, the service may still lack a server
                            // connection, so one server connect attempt is made before reporting
                            // the connection.
                            if ((AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.ServiceDisconnectedFromServer) && ServiceProvider.TryConnectToServer()) {
                                AgentGuiStartup.OnConnectedToService();
                            }

                        } else {
                            Notifier.Instance.DisplayWarning("Stav", "Nepodařilo se připojit ke službě agenta!");
                        }
                        break;

                    case ConnectionStateEnum.ServiceDisconnectedFromServer:
                        // Only the server link is retried; the service connection is already up in
                        // this state.
                        if (ServiceProvider.TryConnectToServer()) {
                            AgentGuiStartup.OnConnectedToService();

                        } else {
                            Notifier.Instance.DisplayWarning("Stav", "Nepodařilo se připojit k serveru!");
                        }
                        break;
                }

            } catch (RemotingException ex) {
                Logger.Log.Warn("Chyba při doConnectOrDisconnect()!", ex);
                Notifier.Instance.DisplayWarning("Stav", "Chyba při komunikaci se službou!");

            } catch (CommunicationException ex) {
                Logger.Log.Warn("Chyba při doConnectOrDisconnect()!", ex);
                Notifier.Instance.DisplayWarning("Stav", "Chyba při komunikaci se službou!");
            }
        }
    }
}
