/*
 * Shows the agent core's state in three tabs: the install queue with a line about the request in
 * progress, the download history, and debug text. doRefresh runs on Load and on every tab switch.
 * It asks ServiceProvider for the queue and the history each time, but fetches debug info only
 * while the third tab is selected. SingletonForm holds the open instance until FormClosed clears
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using ZalleTor.App.Client.Packages;
using ZalleTor.App.Client.Service;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Client.Runtime.ServiceState
{
	/// <summary>
	/// Informace o jádře agenta: fronta instalací, historie stahování a ladicí informace.
	/// Běží nejvýše jednou (SingletonForm).
	/// </summary>
	public class ServiceStateForm : XtraForm
	{
		/// <summary>
		/// Otevřený formulář, null když žádný neběží.
		/// </summary>
		public static ServiceStateForm SingletonForm;

		private TabControl tabControl;
		private Label labelCurrent;
		private GridControl gridControlQueue;
		private GridView gridViewQueue;
		private DownloadHistoryControl downloadHistoryControl;
		private TextBox textBoxDebugInfo;

		public ServiceStateForm()
		{
			InitializeComponent();
			SingletonForm = this;
		}

		private void ServiceStateForm_Load(object sender, EventArgs e)
		{
			doRefresh();
		}

		private void ServiceStateForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			SingletonForm = null;
		}

		private void doRefresh()
		{
			// When disconnected, only the label changes and the grids keep their earlier contents.
			if (AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.DisconnectedFromService) {
				labelCurrent.Text = "Aplikace je odpojena od jádra agenta.";
				return;
			}
			try {
				InstallQueueInfo queueInfo = ServiceProvider.GetInstallQueueInfo();
				// The request in progress is shown only when one exists with a state other than
				// None. Sizes are bytes divided by 1024, so 3145728 of 10485760 bytes shows as
				// 3072 of 10240 kB, digit-grouped per culture.
				labelCurrent.Text = queueInfo == null || queueInfo.CurrentRequest == null || queueInfo.CurrentState == InstallRequestProgressEnum.None ? "Žádný požadavek se neprovádí."
					: string.Format("Probíhá: {0} \"{1}\" od {2:dd.MM. HH:mm:ss}, stav {3}, staženo {4:#,##0} z {5:#,##0} kB",
						new InstallGridRow(queueInfo.CurrentRequest).Operation, PackageCache.GetPackageName(queueInfo.CurrentRequest.PackageId),
						queueInfo.CurrentStart, queueInfo.CurrentState, queueInfo.CurrentDownloadSize / 1024, queueInfo.TotalDownloadSize / 1024);
				gridViewQueue.BeginDataUpdate();
				// Missing queue info gives an empty list, which clears the grid.
				gridControlQueue.DataSource = queueInfo == null ? new List<InstallGridRow>()
					: queueInfo.Requests.ConvertAll(delegate(InstallationRequest request) { return new InstallGridRow(request); });
				gridViewQueue.EndDataUpdate();

				downloadHistoryControl.Init(ServiceProvider.GetDownloadHistory());

				if (tabControl.SelectedIndex == 2) {
					textBoxDebugInfo.Text = ServiceProvider.GetServiceDebugInfo();
				}
			}
			catch (Exception ex) {
				// A failure in any service call is logged and shown in the label, and whatever
				// loaded before the failure stays on screen.
				Logger.Log.Warn("Chyba načítání stavu jádra agenta!", ex);
				labelCurrent.Text = "Chyba při komunikaci se službou: " + ex.Message;
			}
		}

		private void addColumn(string fieldName, string caption, int width)
		{
			GridColumn column = new GridColumn();
			column.Caption = caption;
			column.FieldName = fieldName;
			column.Name = "gridColumn" + fieldName;
			column.OptionsColumn.AllowEdit = false;
			column.Visible = true;
			// Each column takes the next visible position, so Columns[4] is Created, the column
			// InitializeComponent formats and sorts by.
			column.VisibleIndex = gridViewQueue.Columns.Count;
			column.Width = width;
			gridViewQueue.Columns.Add(column);
		}

		private void InitializeComponent()
		{
			tabControl = new TabControl();
			labelCurrent = new Label();
			gridControlQueue = new GridControl();
			gridViewQueue = new GridView();
			downloadHistoryControl = new DownloadHistoryControl();
			textBoxDebugInfo = new TextBox();
			((ISupportInitialize)gridControlQueue).BeginInit();
			((ISupportInitialize)gridViewQueue).BeginInit();
			SuspendLayout();
			// 
			// gridControlQueue
			// 
			gridControlQueue.Dock = DockStyle.Fill;
			gridControlQueue.MainView = gridViewQueue;
			gridControlQueue.Name = "gridControlQueue";
			gridControlQueue.ViewCollection.AddRange(new BaseView[] { gridViewQueue });
			// 
			// gridViewQueue
			// 
			addColumn("PackageName", "Aplikace", 200);
			addColumn("Operation", "Operace", 100);
			addColumn("UserName", "Uživatel", 120);
			addColumn("AttemptsCount", "Pokusů", 60);
			addColumn("Created", "Vytvořeno", 120);
			gridViewQueue.Columns[4].DisplayFormat.FormatString = "dd.MM. HH:mm:ss";
			gridViewQueue.Columns[4].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
			gridViewQueue.GridControl = gridControlQueue;
			gridViewQueue.Name = "gridViewQueue";
			gridViewQueue.OptionsView.ShowGroupPanel = false;
			gridViewQueue.SortInfo.AddRange(new GridColumnSortInfo[] { new GridColumnSortInfo(gridViewQueue.Columns[4], ColumnSortOrder.Ascending) });
			// 
			// labelCurrent
			// 
			labelCurrent.Dock = DockStyle.Top;
			labelCurrent.Height = 32;
			labelCurrent.Name = "labelCurrent";
			// 
			// downloadHistoryControl
			// 
			downloadHistoryControl.Dock = DockStyle.Fill;
			downloadHistoryControl.Name = "downloadHistoryControl";
			// 
			// textBoxDebugInfo
			// 
			textBoxDebugInfo.Dock = DockStyle.Fill;
			textBoxDebugInfo.Multiline = true;
			textBoxDebugInfo.Name = "textBoxDebugInfo";
			textBoxDebugInfo.ReadOnly = true;
			textBoxDebugInfo.ScrollBars = ScrollBars.Both;
			// 
			// tabControl
			// 
			tabControl.Dock = DockStyle.Fill;
			tabControl.Name = "tabControl";
			tabControl.TabPages.Add("Fronta instalací");
			tabControl.TabPages.Add("Historie stahování");
			tabControl.TabPages.Add("Ladicí informace");
			tabControl.TabPages[0].Controls.Add(gridControlQueue);
			tabControl.TabPages[0].Controls.Add(labelCurrent);
			tabControl.TabPages[1].Controls.Add(downloadHistoryControl);
			tabControl.TabPages[2].Controls.Add(textBoxDebugInfo);
			tabControl.SelectedIndexChanged += delegate { doRefresh(); };
			// 
			// ServiceStateForm
			// 
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(730, 420);
			Controls.Add(tabControl);
			MinimumSize = new Size(500, 300);
			Name = "ServiceStateForm";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Informace o jádře agenta";
			Load += new EventHandler(ServiceStateForm_Load);
			FormClosed += new FormClosedEventHandler(ServiceStateForm_FormClosed);
			((ISupportInitialize)gridControlQueue).EndInit();
			((ISupportInitialize)gridViewQueue).EndInit();
			ResumeLayout(false);
		}
	}
}
