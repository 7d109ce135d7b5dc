/*
 * Shows downloaded files in a read-only DevExpress grid, newest start first, with three read-only
 * boxes below it for total size, total download time and average speed. Init swaps in a list of
 * rows built from the DTOs, keeps the user's focused row across the refresh, and then recomputes
 * the summary boxes from the same DTO list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using ZalleTor.App.CoreAPI.Files;
using ZalleTor.App.Client.Properties;

namespace ZalleTor.App.Client.Runtime.ServiceState
{
	public class DownloadHistoryControl : DevExpress.XtraEditors.XtraUserControl
	{
		private System.ComponentModel.IContainer components;

		private DevExpress.XtraGrid.GridControl gridControl1;
		private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumnFileName;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumnStart;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumnEnd;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumnResult;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumnSpeed;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumnSize;
		private DevExpress.XtraLayout.LayoutControl layoutControl1;
		private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
		private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
		private DevExpress.XtraEditors.TextEdit textEditAvg;
		private DevExpress.XtraEditors.TextEdit textEditTotal;
		private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
		private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
		private DevExpress.XtraEditors.TextEdit textEditTime;
		private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;

		/// <summary>
		/// The list bound to the grid; its indexes are data-source indexes, which differ from grid
		/// row handles because the view sorts by Start.
		/// </summary>
		private List<DownloadHistoryGridRow> dataSource;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.gridControl1 = new DevExpress.XtraGrid.GridControl();
			this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
			this.gridColumnFileName = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumnStart = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumnEnd = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumnResult = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumnSpeed = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumnSize = new DevExpress.XtraGrid.Columns.GridColumn();
			this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
			this.textEditTime = new DevExpress.XtraEditors.TextEdit();
			this.textEditAvg = new DevExpress.XtraEditors.TextEdit();
			this.textEditTotal = new DevExpress.XtraEditors.TextEdit();
			this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
			this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
			this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
			this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
			this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
			((System.ComponentModel.ISupportInitialize)(this.gridControl1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
			this.layoutControl1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.textEditTime.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.textEditAvg.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.textEditTotal.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
			this.SuspendLayout();
			// 
			// gridControl1
			// 
			this.gridControl1.Location = new System.Drawing.Point(4, 4);
			this.gridControl1.MainView = this.gridView1;
			this.gridControl1.Name = "gridControl1";
			this.gridControl1.Size = new System.Drawing.Size(705, 325);
			this.gridControl1.TabIndex = 0;
			this.gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView1});
			// 
			// gridView1
			// 
			this.gridView1.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.gridColumnFileName,
            this.gridColumnStart,
            this.gridColumnEnd,
            this.gridColumnResult,
            this.gridColumnSpeed,
            this.gridColumnSize});
			this.gridView1.GridControl = this.gridControl1;
			this.gridView1.Name = "gridView1";
			this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
			this.gridView1.OptionsView.ShowGroupPanel = false;
			this.gridView1.SortInfo.AddRange(new DevExpress.XtraGrid.Columns.GridColumnSortInfo[] {
            new DevExpress.XtraGrid.Columns.GridColumnSortInfo(this.gridColumnStart, DevExpress.Data.ColumnSortOrder.Descending)});
			// 
			// gridColumnFileName
			// 
			this.gridColumnFileName.Caption = "Soubor";
			this.gridColumnFileName.FieldName = "FileName";
			this.gridColumnFileName.Name = "gridColumnFileName";
			this.gridColumnFileName.OptionsColumn.AllowEdit = false;
			this.gridColumnFileName.UnboundType = DevExpress.Data.UnboundColumnType.String;
			this.gridColumnFileName.Visible = true;
			this.gridColumnFileName.VisibleIndex = 0;
			this.gridColumnFileName.Width = 241;
			// 
			// gridColumnStart
			// 
			this.gridColumnStart.Caption = "Začátek";
			this.gridColumnStart.DisplayFormat.FormatString = "dd.MM. HH:mm:ss ";
			this.gridColumnStart.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
			this.gridColumnStart.FieldName = "Start";
			this.gridColumnStart.Name = "gridColumnStart";
			this.gridColumnStart.OptionsColumn.AllowEdit = false;
			this.gridColumnStart.OptionsColumn.FixedWidth = true;
			this.gridColumnStart.UnboundType = DevExpress.Data.UnboundColumnType.DateTime;
			this.gridColumnStart.Visible = true;
			this.gridColumnStart.VisibleIndex = 1;
			this.gridColumnStart.Width = 97;
			// 
			// gridColumnEnd
			// 
			this.gridColumnEnd.Caption = "Konec";
			this.gridColumnEnd.DisplayFormat.FormatString = "dd.MM. HH:mm:ss";
			this.gridColumnEnd.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
			this.gridColumnEnd.FieldName = "End";
			this.gridColumnEnd.Name = "gridColumnEnd";
			this.gridColumnEnd.OptionsColumn.AllowEdit = false;
			this.gridColumnEnd.OptionsColumn.FixedWidth = true;
			this.gridColumnEnd.UnboundType = DevExpress.Data.UnboundColumnType.DateTime;
			this.gridColumnEnd.Visible = true;
			this.gridColumnEnd.VisibleIndex = 2;
			this.gridColumnEnd.Width = 93;
			// 
			// gridColumnResult
			// 
			this.gridColumnResult.Caption = "Výsledek";
			this.gridColumnResult.FieldName = "Result";
			this.gridColumnResult.Name = "gridColumnResult";
			this.gridColumnResult.OptionsColumn.AllowEdit = false;
			this.gridColumnResult.OptionsColumn.FixedWidth = true;
			this.gridColumnResult.UnboundType = DevExpress.Data.UnboundColumnType.String;
			this.gridColumnResult.Visible = true;
			this.gridColumnResult.VisibleIndex = 5;
			this.gridColumnResult.Width = 79;
			// 
			// gridColumnSpeed
			// 
			this.gridColumnSpeed.Caption = "Rychlost";
			this.gridColumnSpeed.FieldName = "Speed";
			this.gridColumnSpeed.Name = "gridColumnSpeed";
			this.gridColumnSpeed.OptionsColumn.AllowEdit = false;
			this.gridColumnSpeed.UnboundType = DevExpress.Data.UnboundColumnType.String;
			this.gridColumnSpeed.Visible = true;
			this.gridColumnSpeed.VisibleIndex = 3;
			this.gridColumnSpeed.Width = 86;
			// 
			// gridColumnSize
			// 
			this.gridColumnSize.Caption = "Velikost";
			this.gridColumnSize.FieldName = "Size";
			this.gridColumnSize.Name = "gridColumnSize";
			this.gridColumnSize.OptionsColumn.AllowEdit = false;
			this.gridColumnSize.OptionsColumn.FixedWidth = true;
			this.gridColumnSize.UnboundType = DevExpress.Data.UnboundColumnType.String;
			this.gridColumnSize.Visible = true;
			this.gridColumnSize.VisibleIndex = 4;
			this.gridColumnSize.Width = 93;
			// 
			// layoutControl1
			// 
			this.layoutControl1.AllowCustomizationMenu = false;
			this.layoutControl1.Controls.Add(this.textEditTime);
			this.layoutControl1.Controls.Add(this.textEditAvg);
			this.layoutControl1.Controls.Add(this.textEditTotal);
			this.layoutControl1.Controls.Add(this.gridControl1);
			this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.layoutControl1.Location = new System.Drawing.Point(0, 0);
			this.layoutControl1.Name = "layoutControl1";
			this.layoutControl1.Root = this.layoutControlGroup1;
			this.layoutControl1.Size = new System.Drawing.Size(713, 360);
			this.layoutControl1.TabIndex = 1;
			this.layoutControl1.Text = "layoutControl1";
			// 
			// textEditTime
			// 
			this.textEditTime.Location = new System.Drawing.Point(343, 334);
			this.textEditTime.Name = "textEditTime";
			this.textEditTime.Properties.Appearance.Options.UseTextOptions = true;
			this.textEditTime.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
			this.textEditTime.Properties.ReadOnly = true;
			this.textEditTime.Size = new System.Drawing.Size(135, 20);
			this.textEditTime.StyleController = this.layoutControl1;
			this.textEditTime.TabIndex = 6;
			// 
			// textEditAvg
			// 
			this.textEditAvg.EditValue = "0 kB/s";
			this.textEditAvg.Location = new System.Drawing.Point(576, 334);
			this.textEditAvg.Name = "textEditAvg";
			this.textEditAvg.Properties.Appearance.Options.UseTextOptions = true;
			this.textEditAvg.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
			this.textEditAvg.Properties.ReadOnly = true;
			this.textEditAvg.Size = new System.Drawing.Size(131, 20);
			this.textEditAvg.StyleController = this.layoutControl1;
			this.textEditAvg.TabIndex = 5;
			// 
			// textEditTotal
			// 
			this.textEditTotal.EditValue = "0 kB";
			this.textEditTotal.Location = new System.Drawing.Point(100, 334);
			this.textEditTotal.Name = "textEditTotal";
			this.textEditTotal.Properties.Appearance.Options.UseTextOptions = true;
			this.textEditTotal.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
			this.textEditTotal.Properties.ReadOnly = true;
			this.textEditTotal.Size = new System.Drawing.Size(145, 20);
			this.textEditTotal.StyleController = this.layoutControl1;
			this.textEditTotal.TabIndex = 4;
			// 
			// layoutControlGroup1
			// 
			this.layoutControlGroup1.CustomizationFormText = "layoutControlGroup1";
			this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem2,
            this.layoutControlItem3,
            this.layoutControlItem4});
			this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
			this.layoutControlGroup1.Name = "layoutControlGroup1";
			this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
			this.layoutControlGroup1.Size = new System.Drawing.Size(713, 360);
			this.layoutControlGroup1.Text = "layoutControlGroup1";
			this.layoutControlGroup1.TextVisible = false;
			// 
			// layoutControlItem1
			// 
			this.layoutControlItem1.Control = this.gridControl1;
			this.layoutControlItem1.CustomizationFormText = "layoutControlItem1";
			this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
			this.layoutControlItem1.Name = "layoutControlItem1";
			this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 0);
			this.layoutControlItem1.Size = new System.Drawing.Size(705, 325);
			this.layoutControlItem1.Text = "layoutControlItem1";
			this.layoutControlItem1.TextSize = new System.Drawing.Size(0, 0);
			this.layoutControlItem1.TextToControlDistance = 0;
			this.layoutControlItem1.TextVisible = false;
			// 
			// layoutControlItem2
			// 
			this.layoutControlItem2.Control = this.textEditTotal;
			this.layoutControlItem2.CustomizationFormText = "Celkem staženo";
			this.layoutControlItem2.Location = new System.Drawing.Point(0, 325);
			this.layoutControlItem2.Name = "layoutControlItem2";
			this.layoutControlItem2.Size = new System.Drawing.Size(243, 27);
			this.layoutControlItem2.Spacing = new DevExpress.XtraLayout.Utils.Padding(3, 0, 3, 0);
			this.layoutControlItem2.Text = "Celkem staženo";
			this.layoutControlItem2.TextSize = new System.Drawing.Size(87, 13);
			// 
			// layoutControlItem3
			// 
			this.layoutControlItem3.Control = this.textEditAvg;
			this.layoutControlItem3.CustomizationFormText = "Průměrná rychlost";
			this.layoutControlItem3.Location = new System.Drawing.Point(476, 325);
			this.layoutControlItem3.Name = "layoutControlItem3";
			this.layoutControlItem3.Size = new System.Drawing.Size(229, 27);
			this.layoutControlItem3.Spacing = new DevExpress.XtraLayout.Utils.Padding(3, 0, 3, 0);
			this.layoutControlItem3.Text = "Průměrná rychlost";
			this.layoutControlItem3.TextSize = new System.Drawing.Size(87, 13);
			// 
			// layoutControlItem4
			// 
			this.layoutControlItem4.Control = this.textEditTime;
			this.layoutControlItem4.CustomizationFormText = "Doba stahování";
			this.layoutControlItem4.Location = new System.Drawing.Point(243, 325);
			this.layoutControlItem4.Name = "layoutControlItem4";
			this.layoutControlItem4.Size = new System.Drawing.Size(233, 27);
			this.layoutControlItem4.Spacing = new DevExpress.XtraLayout.Utils.Padding(3, 0, 3, 0);
			this.layoutControlItem4.Text = "Doba stahování";
			this.layoutControlItem4.TextSize = new System.Drawing.Size(87, 13);
			// 
			// DownloadHistoryControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.layoutControl1);
			this.Name = "DownloadHistoryControl";
			this.Size = new System.Drawing.Size(713, 360);
			((System.ComponentModel.ISupportInitialize)(this.gridControl1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
			this.layoutControl1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.textEditTime.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.textEditAvg.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.textEditTotal.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion

		public DownloadHistoryControl()
		{
			InitializeComponent();
		}

		internal void Init(List<DownloadedFileDto> files)
		{
			// The update is batched so the grid does not redraw while the list is swapped; the
			// focused row is read first because its index still points into the old list.
			gridView1.BeginDataUpdate();
			DownloadHistoryGridRow focusedRow = null;
			if(gridView1.FocusedRowHandle >= 0)
			{
				int index = gridView1.GetDataSourceRowIndex(gridView1.FocusedRowHandle);
				focusedRow = dataSource[index];
			}

			// A null list binds an empty grid rather than keeping the previous rows.
			if(files != null)
			{
				dataSource = files.ConvertAll(delegate(DownloadedFileDto input) {
					return new DownloadHistoryGridRow(input);
				});
			}
			else dataSource = new List<DownloadHistoryGridRow>();
			gridControl1.DataSource = dataSource;
			gridView1.EndDataUpdate();

			// Focus is restored only after EndDataUpdate, when row handles reflect the new list
			// and its sort; GetRowHandle converts the list index back to a handle.
			if(focusedRow != null && dataSource != null)
			{
				for(int i = 0; i < dataSource.Count; i++)
				{
					// A row is matched again by file name plus start time; a null Start matches
					// only another null Start.
					if(string.Equals(focusedRow.FileName, dataSource[i].FileName) && focusedRow.Start == dataSource[i].Start)
					{
						gridView1.FocusedRowHandle = gridView1.GetRowHandle(i);
						break;
					}
				}
			}

			countSummaries(files);
		}

		private void countSummaries(List<DownloadedFileDto> files)
		{
			if(files != null)
			{
				double total = 0;
				double time = 0;
				long ticks = 0;
				foreach(DownloadedFileDto file in files)
				{
					// Only successful downloads with both times set count towards the totals; the
					// others still appear in the grid.
					if(file.End != null && file.Start != null && file.WasOk)
					{
						ticks += file.End.Value.Ticks - file.Start.Value.Ticks;
						time += (file.End.Value - file.Start.Value).TotalSeconds;
						// total is kept in kB, and time sums the same durations as ticks but in
						// seconds, for the speed.
						total += file.Length / 1024;
					}
				}

				// Above 10 MB the total is shown in MB, e.g. 20480 kB gives 20.00 MB; otherwise it
				// stays in kB with one decimal.
				if(total > 10 * 1024)
				{
					textEditTotal.Text = string.Format("{0:#,##0.00} MB", total / 1024);
				}
				else
				{
					textEditTotal.Text = string.Format("{0:#,##0.0} kB", total);
				}

				TimeSpan span = new TimeSpan(ticks);
				// Example: summed ticks of 75.5 s give 0:01:15,500.
				textEditTime.Text = string.Format("{0}:{1:00}:{2:00},{3:##}", span.Hours, span.Minutes, span.Seconds, span.Milliseconds);
				
				// Average speed is kB divided by seconds, e.g. 2048 kB over 4 s gives 512.0 kB/s;
				// zero elapsed time shows 0 instead of dividing by zero.
				textEditAvg.Text = string.Format("{0:#,##0.0} kB/s", time > 0 ? total / time : 0);
			}
			else
			{
				// With no list at all the boxes are reset, and total and time show a bare 0
				// without units.
				textEditAvg.Text = "0 kB/s";
				textEditTotal.Text = "0";
				textEditTime.Text = "0";
			}
		}
	}
}
