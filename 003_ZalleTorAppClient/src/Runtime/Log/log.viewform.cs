/*
 * Shows the GUI log cache as a read-only DevExpress grid sorted by time. On load the form reads
 * the cache's item list and subscribes to the cache's change event. Each event repeats the same
 * reload on the UI thread. Closing the form removes the subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using ZalleTor.App.CoreAPI.Log;

namespace ZalleTor.App.Client.Runtime.Log
{
	public class LogViewForm : XtraForm
	{
		List<GuiLogCacheItem> items;

		private IContainer components;
		private GridControl gridControlLog;
		private GridView gridViewLog;
		private GridColumn gridColumnTime;
		private GridColumn gridColumnMessage;
		private GridColumn gridColumnSource;

		public LogViewForm()
		{
			InitializeComponent();
		}

		private void LogViewForm_Load(object sender, EventArgs e)
		{
			initData();
			
			// Subscribing after the first load means the grid already holds data. The handler has
			// to be removed in FormClosing, otherwise the singleton cache keeps a reference to
			// this form.
			GuiLogCache.Instance.ActualizedEvent += Instance_ActualizedEvent;
		}

		private void Instance_ActualizedEvent(object sender, EventArgs e)
		{
			// The cache event can come from a thread other than the UI thread, so the reload goes
			// through Invoke, which waits until the UI thread has run it.
			Invoke(new MethodInvoker(
				delegate
					{
						initData();
					}));
		}

		private void initData()
		{
			// BeginDataUpdate and EndDataUpdate bracket the rebind, so the grid refreshes once
			// after the new list is set.
			gridViewLog.BeginDataUpdate();
			items = GuiLogCache.Instance.GetItems();
			gridControlLog.DataSource = items;
			gridViewLog.EndDataUpdate();

			// GetRowHandle maps the list index of the last item to its grid row. The view then
			// focuses and selects that row, wherever the time sort placed it.
			int rowHandle = gridViewLog.GetRowHandle(items.Count-1);
			gridViewLog.FocusedRowHandle = rowHandle;
			gridViewLog.SelectRow(rowHandle);
		}

		private void LogViewForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			GuiLogCache.Instance.ActualizedEvent -= Instance_ActualizedEvent;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			gridControlLog = new GridControl();
			gridViewLog = new GridView();
			gridColumnTime = new GridColumn();
			gridColumnMessage = new GridColumn();
			gridColumnSource = new GridColumn();
			((ISupportInitialize)gridControlLog).BeginInit();
			((ISupportInitialize)gridViewLog).BeginInit();
			SuspendLayout();
			// 
			// gridControlLog
			// 
			gridControlLog.Dock = DockStyle.Fill;
			gridControlLog.Location = new Point(0, 0);
			gridControlLog.MainView = gridViewLog;
			gridControlLog.Name = "gridControlLog";
			gridControlLog.Size = new Size(584, 366);
			gridControlLog.TabIndex = 0;
			gridControlLog.ViewCollection.AddRange(new BaseView[] { gridViewLog });
			// 
			// gridViewLog
			// 
			gridViewLog.Columns.AddRange(new GridColumn[] { gridColumnTime, gridColumnMessage, gridColumnSource });
			gridViewLog.GridControl = gridControlLog;
			gridViewLog.Name = "gridViewLog";
			gridViewLog.OptionsSelection.EnableAppearanceFocusedCell = false;
			gridViewLog.OptionsView.ShowGroupPanel = false;
			gridViewLog.SortInfo.AddRange(new GridColumnSortInfo[] { new GridColumnSortInfo(gridColumnTime, ColumnSortOrder.Ascending) });
			// 
			// gridColumnTime
			// 
			gridColumnTime.Caption = "Čas";
			gridColumnTime.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm:sss";
			gridColumnTime.DisplayFormat.FormatType = FormatType.DateTime;
			gridColumnTime.FieldName = "Time";
			gridColumnTime.Name = "gridColumnTime";
			gridColumnTime.OptionsColumn.AllowEdit = false;
			gridColumnTime.UnboundType = UnboundColumnType.DateTime;
			gridColumnTime.Visible = true;
			gridColumnTime.VisibleIndex = 0;
			gridColumnTime.Width = 186;
			// 
			// gridColumnMessage
			// 
			gridColumnMessage.Caption = "Zpráva";
			gridColumnMessage.FieldName = "Message";
			gridColumnMessage.Name = "gridColumnMessage";
			gridColumnMessage.OptionsColumn.AllowEdit = false;
			gridColumnMessage.UnboundType = UnboundColumnType.String;
			gridColumnMessage.Visible = true;
			gridColumnMessage.VisibleIndex = 2;
			gridColumnMessage.Width = 515;
			// 
			// gridColumnSource
			// 
			gridColumnSource.Caption = "Zdroj";
			gridColumnSource.FieldName = "Source";
			gridColumnSource.Name = "gridColumnSource";
			gridColumnSource.OptionsColumn.AllowEdit = false;
			gridColumnSource.UnboundType = UnboundColumnType.String;
			gridColumnSource.Visible = true;
			gridColumnSource.VisibleIndex = 1;
			gridColumnSource.Width = 167;
			// 
			// LogViewForm
			// 
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(584, 366);
			Controls.Add(gridControlLog);
			FormBorderStyle = FormBorderStyle.SizableToolWindow;
			MinimumSize = new Size(400, 250);
			Name = "LogViewForm";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Historie operací";
			FormClosing += new FormClosingEventHandler(LogViewForm_FormClosing);
			Load += new EventHandler(LogViewForm_Load);
			((ISupportInitialize)gridControlLog).EndInit();
			((ISupportInitialize)gridViewLog).EndInit();
			ResumeLayout(false);
		}
	}
}
