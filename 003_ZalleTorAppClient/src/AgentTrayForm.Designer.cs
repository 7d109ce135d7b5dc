namespace ZalleTor.App.Client {
    partial class AgentTrayForm {

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon notifyIconSysTray;
        private DevExpress.XtraBars.PopupMenu popupMenuTrayRight;
        private DevExpress.XtraBars.BarButtonItem barButtonItemExit;
        private DevExpress.XtraBars.BarManager barManagerPopup;
        private DevExpress.XtraBars.BarDockControl barDockControlTop;
        private DevExpress.XtraBars.BarDockControl barDockControlBottom;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft;
        private DevExpress.XtraBars.BarDockControl barDockControlRight;
        private DevExpress.XtraBars.BarButtonItem barButtonItemConnect;
        private DevExpress.XtraBars.BarButtonItem barButtonItemAbout;
        private ZalleTor.App.Client.Applications.AgentMainControl mainApplicationControl;
        private DevExpress.XtraBars.PopupMenu popupMenuTrayLeft;
        private DevExpress.XtraBars.BarButtonItem barButtonItemShowApplications;
        private DevExpress.XtraBars.BarButtonItem barButtonItemShowLog;
        private DevExpress.XtraBars.BarButtonItem barButtonItemCoreQueue;
        private DevExpress.XtraBars.BarButtonItem barButtonItemRestartService;
        private DevExpress.XtraBars.BarButtonItem barButtonItemRefreshAll;
        private DevExpress.XtraBars.BarButtonItem barButtonItemRemoteVNC;
        private DevExpress.XtraBars.BarStaticItem barStaticItemConnectError;
        private DevExpress.XtraBars.BarButtonItem barButtonItemRestart;

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }

                Notifier.Instance?.Dispose();
                notifyIconSysTray.Dispose();
                ZalleTor.App.Client.Runtime.AgentGuiRuntime.Instance.ConnectedChanged -= onConnectedChanged;
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            DevExpress.Utils.SuperToolTip superToolTip1 = new DevExpress.Utils.SuperToolTip();
            DevExpress.Utils.ToolTipItem toolTipItem1 = new DevExpress.Utils.ToolTipItem();
            DevExpress.Utils.SuperToolTip superToolTip2 = new DevExpress.Utils.SuperToolTip();
            DevExpress.Utils.ToolTipTitleItem toolTipTitleItem1 = new DevExpress.Utils.ToolTipTitleItem();
            DevExpress.Utils.ToolTipItem toolTipItem2 = new DevExpress.Utils.ToolTipItem();
            this.notifyIconSysTray = new System.Windows.Forms.NotifyIcon(this.components);
            this.popupMenuTrayRight = new DevExpress.XtraBars.PopupMenu(this.components);
            this.barButtonItemAbout = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItemShowApplications = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItemRefreshAll = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItemShowLog = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItemCoreQueue = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItemConnect = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItemRestartService = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItemRestart = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItemExit = new DevExpress.XtraBars.BarButtonItem();
            this.barManagerPopup = new DevExpress.XtraBars.BarManager(this.components);
            this.barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            this.barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            this.barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            this.barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            this.barButtonItemRemoteVNC = new DevExpress.XtraBars.BarButtonItem();
            this.barStaticItemConnectError = new DevExpress.XtraBars.BarStaticItem();
            this.mainApplicationControl = new ZalleTor.App.Client.Applications.AgentMainControl();
            this.popupMenuTrayLeft = new DevExpress.XtraBars.PopupMenu(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.popupMenuTrayRight)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.barManagerPopup)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.popupMenuTrayLeft)).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIconSysTray
            // 
            this.notifyIconSysTray.Text = "Správce aplikací";
            this.notifyIconSysTray.Visible = true;
            this.notifyIconSysTray.MouseUp += new System.Windows.Forms.MouseEventHandler(this.notifyIconSysTray_MouseUp);
            // 
            // popupMenuTrayRight
            // 
            this.popupMenuTrayRight.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemAbout, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemShowApplications, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemRefreshAll),
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemShowLog, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemCoreQueue),
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemConnect, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemRestartService),
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemRestart),
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemExit, true)});
            this.popupMenuTrayRight.Manager = this.barManagerPopup;
            this.popupMenuTrayRight.MenuCaption = "Správce aplikací";
            this.popupMenuTrayRight.Name = "popupMenuTrayRight";
            this.popupMenuTrayRight.ShowCaption = true;
            // 
            // barButtonItemAbout
            // 
            this.barButtonItemAbout.Caption = "O aplikaci";
            this.barButtonItemAbout.Glyph = global::ZalleTor.App.Client.Properties.Resources.about_blue;
            this.barButtonItemAbout.Id = 2;
            this.barButtonItemAbout.Name = "barButtonItemAbout";
            // 
            // barButtonItemShowApplications
            // 
            this.barButtonItemShowApplications.Caption = "Přehled aplikací";
            this.barButtonItemShowApplications.Glyph = global::ZalleTor.App.Client.Properties.Resources.TableHS;
            this.barButtonItemShowApplications.Id = 4;
            this.barButtonItemShowApplications.Name = "barButtonItemShowApplications";
            // 
            // barButtonItemRefreshAll
            // 
            this.barButtonItemRefreshAll.Caption = "Aktualizace aplikací";
            this.barButtonItemRefreshAll.Glyph = global::ZalleTor.App.Client.Properties.Resources.RefreshDocViewHS;
            this.barButtonItemRefreshAll.Id = 9;
            this.barButtonItemRefreshAll.Name = "barButtonItemRefreshAll";
            // 
            // barButtonItemShowLog
            // 
            this.barButtonItemShowLog.Caption = "Historie akcí";
            this.barButtonItemShowLog.Glyph = global::ZalleTor.App.Client.Properties.Resources.objekt_historie;
            this.barButtonItemShowLog.Id = 5;
            this.barButtonItemShowLog.Name = "barButtonItemShowLog";
            // 
            // barButtonItemCoreQueue
            // 
            this.barButtonItemCoreQueue.Caption = "Informace o jádře";
            this.barButtonItemCoreQueue.Glyph = global::ZalleTor.App.Client.Properties.Resources.zobrazit_log;
            this.barButtonItemCoreQueue.Id = 6;
            this.barButtonItemCoreQueue.Name = "barButtonItemCoreQueue";
            toolTipItem1.Text = "Zobrazí informace o službě agenta:\r\n- stav fronty pro instalaci balíčků\r\n- historii a průběh stahování souborů";
            superToolTip1.Items.Add(toolTipItem1);
            this.barButtonItemCoreQueue.SuperTip = superToolTip1;
            // 
            // barButtonItemConnect
            // 
            this.barButtonItemConnect.Caption = "Připojit";
            this.barButtonItemConnect.Glyph = global::ZalleTor.App.Client.Properties.Resources.PlayHS;
            this.barButtonItemConnect.Id = 1;
            this.barButtonItemConnect.Name = "barButtonItemConnect";
            // 
            // barButtonItemRestartService
            // 
            this.barButtonItemRestartService.Caption = "Zastavení služby";
            this.barButtonItemRestartService.Glyph = global::ZalleTor.App.Client.Properties.Resources.kcmsystem;
            this.barButtonItemRestartService.Id = 8;
            this.barButtonItemRestartService.Name = "barButtonItemRestartService";
            // 
            // barButtonItemRestart
            // 
            this.barButtonItemRestart.Caption = "Restart agenta";
            this.barButtonItemRestart.Id = 12;
            this.barButtonItemRestart.Name = "barButtonItemRestart";
            // 
            // barButtonItemExit
            // 
            this.barButtonItemExit.Caption = "Ukončit aplikaci";
            this.barButtonItemExit.Glyph = global::ZalleTor.App.Client.Properties.Resources.konec;
            this.barButtonItemExit.Id = 0;
            this.barButtonItemExit.Name = "barButtonItemExit";
            // 
            // barManagerPopup
            // 
            this.barManagerPopup.AllowCustomization = false;
            this.barManagerPopup.AllowQuickCustomization = false;
            this.barManagerPopup.DockControls.Add(this.barDockControlTop);
            this.barManagerPopup.DockControls.Add(this.barDockControlBottom);
            this.barManagerPopup.DockControls.Add(this.barDockControlLeft);
            this.barManagerPopup.DockControls.Add(this.barDockControlRight);
            this.barManagerPopup.Form = this;
            this.barManagerPopup.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
            this.barButtonItemExit,
            this.barButtonItemConnect,
            this.barButtonItemAbout,
            this.barButtonItemShowApplications,
            this.barButtonItemShowLog,
            this.barButtonItemCoreQueue,
            this.barButtonItemRestartService,
            this.barButtonItemRefreshAll,
            this.barButtonItemRemoteVNC,
            this.barStaticItemConnectError,
            this.barButtonItemRestart});
            this.barManagerPopup.MaxItemId = 13;
            this.barManagerPopup.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.barManagerPopup_ItemClick);
            // 
            // barDockControlTop
            // 
            this.barDockControlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.barDockControlTop.Location = new System.Drawing.Point(0, 0);
            this.barDockControlTop.Size = new System.Drawing.Size(554, 0);
            // 
            // barDockControlBottom
            // 
            this.barDockControlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.barDockControlBottom.Location = new System.Drawing.Point(0, 406);
            this.barDockControlBottom.Size = new System.Drawing.Size(554, 0);
            // 
            // barDockControlLeft
            // 
            this.barDockControlLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this.barDockControlLeft.Location = new System.Drawing.Point(0, 0);
            this.barDockControlLeft.Size = new System.Drawing.Size(0, 406);
            // 
            // barDockControlRight
            // 
            this.barDockControlRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.barDockControlRight.Location = new System.Drawing.Point(554, 0);
            this.barDockControlRight.Size = new System.Drawing.Size(0, 406);
            // 
            // barButtonItemRemoteVNC
            // 
            this.barButtonItemRemoteVNC.Caption = "Vzdálená správa";
            this.barButtonItemRemoteVNC.Glyph = global::ZalleTor.App.Client.Properties.Resources.RemoteHelp;
            this.barButtonItemRemoteVNC.Id = 10;
            this.barButtonItemRemoteVNC.Name = "barButtonItemRemoteVNC";
            this.barButtonItemRemoteVNC.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            toolTipTitleItem1.Text = "Vzdálená správá";
            toolTipItem2.LeftIndent = 6;
            toolTipItem2.Text = "Spustí externí aplikaci pro vzdálenou administraci Vaší stanice.";
            superToolTip2.Items.Add(toolTipTitleItem1);
            superToolTip2.Items.Add(toolTipItem2);
            this.barButtonItemRemoteVNC.SuperTip = superToolTip2;
            // 
            // barStaticItemConnectError
            // 
            this.barStaticItemConnectError.Caption = "Připojte aplikaci k jádru agenta";
            this.barStaticItemConnectError.Glyph = global::ZalleTor.App.Client.Properties.Resources.Error;
            this.barStaticItemConnectError.Id = 11;
            this.barStaticItemConnectError.Name = "barStaticItemConnectError";
            this.barStaticItemConnectError.TextAlignment = System.Drawing.StringAlignment.Near;
            // 
            // mainApplicationControl
            // 
            this.mainApplicationControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainApplicationControl.Location = new System.Drawing.Point(0, 0);
            this.mainApplicationControl.MinimumSize = new System.Drawing.Size(550, 150);
            this.mainApplicationControl.Name = "mainApplicationControl";
            this.mainApplicationControl.Size = new System.Drawing.Size(554, 406);
            this.mainApplicationControl.TabIndex = 4;
            // 
            // popupMenuTrayLeft
            // 
            this.popupMenuTrayLeft.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
            new DevExpress.XtraBars.LinkPersistInfo(this.barStaticItemConnectError),
            new DevExpress.XtraBars.LinkPersistInfo(this.barButtonItemRemoteVNC, true)});
            this.popupMenuTrayLeft.Manager = this.barManagerPopup;
            this.popupMenuTrayLeft.MenuCaption = "Dostupné aplikace";
            this.popupMenuTrayLeft.Name = "popupMenuTrayLeft";
            // 
            // AgentTrayForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(554, 406);
            this.Controls.Add(this.mainApplicationControl);
            this.Controls.Add(this.barDockControlLeft);
            this.Controls.Add(this.barDockControlRight);
            this.Controls.Add(this.barDockControlBottom);
            this.Controls.Add(this.barDockControlTop);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(570, 350);
            this.Name = "AgentTrayForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Správce aplikací";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AgentTrayForm_FormClosing);
            this.Load += new System.EventHandler(this.AgentTrayForm_Load);
            this.Shown += new System.EventHandler(this.AgentTrayForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.popupMenuTrayRight)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.barManagerPopup)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.popupMenuTrayLeft)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
