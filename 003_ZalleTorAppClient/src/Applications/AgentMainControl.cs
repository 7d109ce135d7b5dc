/*
 * Lists the user's packages from PackageCache in a grid and offers command buttons for the focused
 * package. DoRefresh rebuilds the rows list, which is also the grid's data source, restores the
 * focus and then sets which buttons are enabled through updateCommands. Every focus change runs
 * updateCommands again. Each button carries its AgentControlCommandEnum in Tag, and one click
 * handler dispatches on it to ApplicationController. The grid columns are unbound and filled cell
 * by cell from the row by column index, so they are added in UserPackagePropertyEnum order.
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
using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Client.Applications
{
	/// <summary>
	/// Přehled aplikací uživatele: balíčky z PackageCache v tabulce a příkazy pro vybraný balíček.
	/// </summary>
	public class AgentMainControl : XtraUserControl
	{
		private GridControl gridControlPackages;
		private GridView gridViewPackages;
		private FlowLayoutPanel panelCommands;

		/// <summary>
		/// Holds the rows in data source order. FocusedPackage maps grid row handles back into this
		/// list through GetDataSourceRowIndex, so it must be the same list that is assigned to
		/// DataSource.
		/// </summary>
		private List<UserPackageGridRow> rows = new List<UserPackageGridRow>();

		public AgentMainControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Načte balíčky z cache do tabulky; keepFocusedRow ponechá vybraný balíček, jinak se vybere první řádek.
		/// </summary>
		public void DoRefresh(bool keepFocusedRow)
		{
			// Captured before the data source is replaced, because afterwards the focused handle
			// refers to the new rows.
			UserPackage focused = keepFocusedRow ? FocusedPackage : null;

			gridViewPackages.BeginDataUpdate();
			rows = PackageCache.Instance.GetPackages().ConvertAll(delegate(UserPackage package) {
				return new UserPackageGridRow(package);
			});
			gridControlPackages.DataSource = rows;
			gridViewPackages.EndDataUpdate();

			// Finds the previous package again by PackageId. If it is gone, FindIndex gives -1 and
			// Math.Max turns that into 0, the first data row. For example, a package that moves
			// from index 3 to index 2 in the new list keeps its focus at data row 2.
			int index = focused != null ? rows.FindIndex(delegate(UserPackageGridRow row) { return row.Package.PackageId == focused.PackageId; }) : 0;
			gridViewPackages.FocusedRowHandle = gridViewPackages.GetRowHandle(Math.Max(0, index));
			updateCommands();
		}

		/// <summary>
		/// Balíček ve vybraném řádku, null bez výběru.
		/// </summary>
		internal UserPackage FocusedPackage
		{
			get {
				// Uses the data source index rather than the visible position, because the grid
				// sorts by Category and then Name. With no focused data row the index is outside
				// the list, so the property gives null.
				int index = gridViewPackages.GetDataSourceRowIndex(gridViewPackages.FocusedRowHandle);
				return index >= 0 && index < rows.Count ? rows[index].Package : null;
			}
		}

		/// <summary>
		/// Run needs a launchable package. Install and ReInstall both need IsInstallable and differ
		/// only in whether the state is IsInstalled. Uninstall needs a package that is installed
		/// and uninstallable. Refresh has no case here, so it is never disabled.
		/// </summary>
		private void updateCommands()
		{
			UserPackage package = FocusedPackage;
			foreach (Control button in panelCommands.Controls) {
				switch ((AgentControlCommandEnum)button.Tag) {
					case AgentControlCommandEnum.Run:
						button.Enabled = package != null && package.IsLaunchable;
						break;
					case AgentControlCommandEnum.Install:
						button.Enabled = package != null && package.IsInstallable && package.State != UserPackageStateEnum.IsInstalled;
						break;
					case AgentControlCommandEnum.ReInstall:
						button.Enabled = package != null && package.IsInstallable && package.State == UserPackageStateEnum.IsInstalled;
						break;
					case AgentControlCommandEnum.Uninstall:
						button.Enabled = package != null && package.IsUninstallable && package.State == UserPackageStateEnum.IsInstalled;
						break;
				}
			}
		}

		private void buttonCommand_Click(object sender, EventArgs e)
		{
			UserPackage package = FocusedPackage;
			// updateCommands enables the package commands only while a package is focused, and
			// Refresh does not use the package.
			switch ((AgentControlCommandEnum)((Control)sender).Tag) {
				case AgentControlCommandEnum.Run:
					ApplicationController.Run(package.PackageId);
					break;
				case AgentControlCommandEnum.Install:
					ApplicationController.Install(package);
					break;
				case AgentControlCommandEnum.ReInstall:
					ApplicationController.ReInstall(package);
					break;
				case AgentControlCommandEnum.Uninstall:
					ApplicationController.UnInstall(package);
					break;
				case AgentControlCommandEnum.Refresh:
					ApplicationController.RefreshAll();
					break;
			}
		}

		/// <summary>
		/// The grid calls this for each unbound cell. The column's position in Columns is cast to
		/// UserPackagePropertyEnum, so the column at index 2 asks its row for Installed.
		/// </summary>
		private void gridViewPackages_CustomUnboundColumnData(object sender, CustomColumnDataEventArgs e)
		{
			// pořadí sloupců odpovídá UserPackagePropertyEnum
			e.Value = ((UserPackageGridRow)e.Row).GetValue((UserPackagePropertyEnum)gridViewPackages.Columns.IndexOf(e.Column));
		}

		private void addColumn(UserPackagePropertyEnum property, string caption, int width)
		{
			GridColumn column = new GridColumn();
			column.Caption = caption;
			column.FieldName = property.ToString();
			column.Name = "gridColumn" + property;
			column.OptionsColumn.AllowEdit = false;
			// Installed is the only DateTime column, so it sorts by date and gets the date display
			// format. Description is added but kept hidden.
			column.UnboundType = property == UserPackagePropertyEnum.Installed ? UnboundColumnType.DateTime : UnboundColumnType.String;
			column.Visible = property != UserPackagePropertyEnum.Description;
			column.VisibleIndex = (int)property;
			column.Width = width;
			if (property == UserPackagePropertyEnum.Installed) {
				column.DisplayFormat.FormatString = "dd.MM.yyyy HH:mm";
				column.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
			}
			gridViewPackages.Columns.Add(column);
		}

		private void addButton(AgentControlCommandEnum command, string text)
		{
			Button button = new Button();
			button.AutoSize = true;
			button.Tag = command;
			button.Text = text;
			button.Click += buttonCommand_Click;
			panelCommands.Controls.Add(button);
		}

		private void InitializeComponent()
		{
			gridControlPackages = new GridControl();
			gridViewPackages = new GridView();
			panelCommands = new FlowLayoutPanel();
			((ISupportInitialize)gridControlPackages).BeginInit();
			((ISupportInitialize)gridViewPackages).BeginInit();
			SuspendLayout();
			// 
			// gridControlPackages
			// 
			gridControlPackages.Dock = DockStyle.Fill;
			gridControlPackages.MainView = gridViewPackages;
			gridControlPackages.Name = "gridControlPackages";
			gridControlPackages.ViewCollection.AddRange(new BaseView[] { gridViewPackages });
			// 
			// gridViewPackages
			// 
			addColumn(UserPackagePropertyEnum.Name, "Aplikace", 200);
			addColumn(UserPackagePropertyEnum.State, "Stav", 130);
			addColumn(UserPackagePropertyEnum.Installed, "Nainstalováno", 110);
			addColumn(UserPackagePropertyEnum.Description, "Popis", 100);
			addColumn(UserPackagePropertyEnum.Category, "Kategorie", 110);
			gridViewPackages.GridControl = gridControlPackages;
			gridViewPackages.Name = "gridViewPackages";
			gridViewPackages.OptionsView.ShowGroupPanel = false;
			gridViewPackages.SortInfo.AddRange(new GridColumnSortInfo[] {
				new GridColumnSortInfo(gridViewPackages.Columns[(int)UserPackagePropertyEnum.Category], ColumnSortOrder.Ascending),
				new GridColumnSortInfo(gridViewPackages.Columns[(int)UserPackagePropertyEnum.Name], ColumnSortOrder.Ascending) });
			gridViewPackages.CustomUnboundColumnData += gridViewPackages_CustomUnboundColumnData;
			gridViewPackages.FocusedRowChanged += delegate { updateCommands(); };
			// 
			// panelCommands
			// 
			panelCommands.AutoSize = true;
			panelCommands.Dock = DockStyle.Bottom;
			panelCommands.Name = "panelCommands";
			addButton(AgentControlCommandEnum.Run, "Spustit");
			addButton(AgentControlCommandEnum.Install, "Nainstalovat");
			addButton(AgentControlCommandEnum.ReInstall, "Přeinstalovat");
			addButton(AgentControlCommandEnum.Uninstall, "Odinstalovat");
			addButton(AgentControlCommandEnum.Refresh, "Aktualizace aplikací");
			// 
			// AgentMainControl
			// 
			Controls.Add(gridControlPackages);
			Controls.Add(panelCommands);
			Name = "AgentMainControl";
			Size = new Size(554, 406);
			((ISupportInitialize)gridControlPackages).EndInit();
			((ISupportInitialize)gridViewPackages).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
