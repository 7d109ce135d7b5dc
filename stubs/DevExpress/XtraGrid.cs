// Stand-in for the DevExpress controls, built on plain Windows Forms: DevExpress.XtraGrid on a DataGridView.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Localization;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
	/// <summary>Shows the rows of DataSource (an IList) through its MainView in a read-only DataGridView.</summary>
	public class GridControl : UserControl, ISupportInitialize
	{
		/// <summary>
		/// ReadOnly is fixed, so no cell can be edited whatever OptionsColumn.AllowEdit says,
		/// unlike the DevExpress grid, whose cells are editable by default.
		/// </summary>
		internal readonly DataGridView Grid = new DataGridView {
			Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
			AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false,
			SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false,
			AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
		};
		private object dataSource;
		private BaseView mainView;

		public GridControl()
		{
			Controls.Add(Grid);
			Grid.ColumnHeaderMouseClick += (s, e) => { if (mainView is GridView) ((GridView)mainView).OnHeaderClick(e); };
			Grid.CurrentCellChanged += (s, e) => { if (mainView is GridView) ((GridView)mainView).OnFocusedRowChanged(); };
		}

		public List<BaseView> ViewCollection { get; } = new List<BaseView>();

		public BaseView MainView
		{
			get { return mainView; }
			set { mainView = value; if (value != null) value.GridControl = this; }
		}

		public object DataSource
		{
			get { return dataSource; }
			set { dataSource = value; if (mainView != null) mainView.RefreshData(); }
		}

		internal IList List
		{
			get { return dataSource is IListSource ? ((IListSource)dataSource).GetList() : dataSource as IList; }
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
			if (mainView != null) mainView.RefreshData();
		}
	}
}

namespace DevExpress.XtraGrid.Views.Base
{
	public abstract class BaseView : Component, ISupportInitialize
	{
		public GridControl GridControl { get; set; }
		public string Name { get; set; }

		public abstract void RefreshData();

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	public delegate void CustomColumnDataEventHandler(object sender, CustomColumnDataEventArgs e);

	/// <summary>Asks for the value of a column whose FieldName is no property of the row.</summary>
	public class CustomColumnDataEventArgs : EventArgs
	{
		public CustomColumnDataEventArgs(GridColumn column, int listSourceRowIndex, object row)
		{
			Column = column;
			ListSourceRowIndex = listSourceRowIndex;
			Row = row;
		}

		public GridColumn Column { get; private set; }
		public int ListSourceRowIndex { get; private set; }
		public object Row { get; private set; }
		/// <summary>
		/// Always true: values are only read and never written back, whereas DevExpress also raises
		/// the event with IsSetData when an unbound cell is edited.
		/// </summary>
		public bool IsGetData { get { return true; } }
		public object Value { get; set; }
	}
}

namespace DevExpress.XtraGrid.Views.Grid
{
	/// <summary>
	/// This option, ShowGroupPanel and the column's UnboundType are only stored and nothing here
	/// reads them, while DevExpress applies them.
	/// </summary>
	public class GridOptionsSelection
	{
		public bool EnableAppearanceFocusedCell { get; set; }
	}

	public class GridOptionsView
	{
		public bool ShowGroupPanel { get; set; }
	}

	/// <summary>
	/// Rows are shown sorted by SortInfo; a row handle is the row's position in that order (negative when
	/// there is no such row), the data source index is its position in DataSource.
	/// </summary>
	public class GridView : BaseView
	{
		private int updates;
		private List<int> order = new List<int>();

		public GridView()
		{
			Columns = new GridColumnCollection();
			SortInfo = new List<GridColumnSortInfo>();
		}

		public GridColumnCollection Columns { get; private set; }
		public List<GridColumnSortInfo> SortInfo { get; private set; }
		public GridOptionsSelection OptionsSelection { get; } = new GridOptionsSelection();
		public GridOptionsView OptionsView { get; } = new GridOptionsView();

		public event CustomColumnDataEventHandler CustomUnboundColumnData;

		public event EventHandler FocusedRowChanged;

		internal void OnFocusedRowChanged()
		{
			if (FocusedRowChanged != null)
				FocusedRowChanged(this, EventArgs.Empty);
		}

		public void BeginDataUpdate()
		{
			updates++;
		}

		public void EndDataUpdate()
		{
			if (--updates <= 0) {
				updates = 0;
				RefreshData();
			}
		}

		public int FocusedRowHandle
		{
			get {
				DataGridView g = grid;
				return g != null && g.CurrentRow != null && g.CurrentRow.Index < order.Count ? g.CurrentRow.Index : -1;
			}
			set {
				DataGridView g = grid;
				if (g != null && value >= 0 && value < g.Rows.Count && g.Columns.Count > 0)
					g.CurrentCell = g.Rows[value].Cells[0];
			}
		}

		public void SelectRow(int rowHandle)
		{
			DataGridView g = grid;
			if (g != null && rowHandle >= 0 && rowHandle < g.Rows.Count)
				g.Rows[rowHandle].Selected = true;
		}

		public int GetRowHandle(int dataSourceIndex)
		{
			// A missing index gives -1 here, as FocusedRowHandle does with no current row, where
			// DevExpress gives GridControl.InvalidRowHandle.
			return order.IndexOf(dataSourceIndex);
		}

		public int GetDataSourceRowIndex(int rowHandle)
		{
			return rowHandle >= 0 && rowHandle < order.Count ? order[rowHandle] : -1;
		}

		private DataGridView grid
		{
			get { return GridControl == null ? null : GridControl.Grid; }
		}

		private object valueOf(GridColumn column, IList list, int index)
		{
			object row = list[index];
			PropertyDescriptor p = string.IsNullOrEmpty(column.FieldName) ? null : TypeDescriptor.GetProperties(row)[column.FieldName];
			if (p != null)
				return p.GetValue(row);
			CustomColumnDataEventArgs e = new CustomColumnDataEventArgs(column, index, row);
			if (CustomUnboundColumnData != null)
				CustomUnboundColumnData(this, e);
			return e.Value;
		}

		public override void RefreshData()
		{
			DataGridView g = grid;
			if (g == null || updates > 0)
				return;
			IList list = GridControl.List ?? new object[0];
			List<GridColumn> visible = Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList();
			g.Rows.Clear();
			g.Columns.Clear();
			foreach (GridColumn c in visible) {
				DataGridViewTextBoxColumn dc = new DataGridViewTextBoxColumn {
					HeaderText = c.Caption, Name = c.Name, Tag = c, SortMode = DataGridViewColumnSortMode.Programmatic,
					FillWeight = Math.Max(1, c.Width), MinimumWidth = 20
				};
				if (c.OptionsColumn.FixedWidth) {
					dc.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
					dc.Width = c.Width;
				}
				if (c.DisplayFormat.FormatType != FormatType.None)
					dc.DefaultCellStyle.Format = c.DisplayFormat.FormatString;
				g.Columns.Add(dc);
			}
			IEnumerable<int> rows = Enumerable.Range(0, list.Count);
			IOrderedEnumerable<int> sorted = null;
			foreach (GridColumnSortInfo s in SortInfo) {
				GridColumn c = s.Column;
				Func<int, object> key = i => valueOf(c, list, i);
				if (s.SortOrder == ColumnSortOrder.Descending)
					sorted = sorted == null ? rows.OrderByDescending(key, Comparer<object>.Default) : sorted.ThenByDescending(key, Comparer<object>.Default);
				else if (s.SortOrder == ColumnSortOrder.Ascending)
					sorted = sorted == null ? rows.OrderBy(key, Comparer<object>.Default) : sorted.ThenBy(key, Comparer<object>.Default);
			}
			order = (sorted ?? rows).ToList();
			foreach (int i in order)
				g.Rows.Add(visible.Select(c => valueOf(c, list, i)).ToArray());
			foreach (DataGridViewColumn dc in g.Columns) {
				GridColumnSortInfo s = SortInfo.FirstOrDefault(x => x.Column == dc.Tag);
				dc.HeaderCell.SortGlyphDirection = s == null ? SortOrder.None : s.SortOrder == ColumnSortOrder.Descending ? SortOrder.Descending : SortOrder.Ascending;
			}
		}

		/// <summary>A left click sorts by the column (again: the other way); a right click offers the sort menu.</summary>
		internal void OnHeaderClick(DataGridViewCellMouseEventArgs e)
		{
			GridColumn column = grid.Columns[e.ColumnIndex].Tag as GridColumn;
			if (e.Button == MouseButtons.Left) {
				GridColumnSortInfo s = SortInfo.FirstOrDefault(x => x.Column == column);
				// A click always replaces the whole sort, even with Shift held, while DevExpress
				// adds the column to the existing sort on Shift+click.
				sortBy(column, s != null && s.SortOrder == ColumnSortOrder.Ascending ? ColumnSortOrder.Descending : ColumnSortOrder.Ascending);
			} else if (e.Button == MouseButtons.Right) {
				// The menu offers only the three sort items, while the DevExpress column header
				// menu also has items such as Column Chooser and Best Fit.
				ContextMenuStrip menu = new ContextMenuStrip();
				menu.Items.Add(GridLocalizer.Active.GetLocalizedString(GridStringId.MenuColumnSortAscending), null, delegate { sortBy(column, ColumnSortOrder.Ascending); });
				menu.Items.Add(GridLocalizer.Active.GetLocalizedString(GridStringId.MenuColumnSortDescending), null, delegate { sortBy(column, ColumnSortOrder.Descending); });
				menu.Items.Add(GridLocalizer.Active.GetLocalizedString(GridStringId.MenuColumnClearSorting), null, delegate { sortBy(column, ColumnSortOrder.None); });
				menu.Show(Cursor.Position);
			}
		}

		private void sortBy(GridColumn column, ColumnSortOrder sortOrder)
		{
			int focused = GetDataSourceRowIndex(FocusedRowHandle);
			SortInfo.Clear();
			if (sortOrder != ColumnSortOrder.None)
				SortInfo.Add(new GridColumnSortInfo(column, sortOrder));
			RefreshData();
			FocusedRowHandle = GetRowHandle(focused);
		}
	}
}

namespace DevExpress.XtraGrid.Columns
{
	public class OptionsColumn
	{
		public bool AllowEdit { get; set; } = true;
		public bool FixedWidth { get; set; }
	}

	public class GridColumn
	{
		public string Caption { get; set; }
		public string FieldName { get; set; }
		public string Name { get; set; }
		public bool Visible { get; set; }
		public int VisibleIndex { get; set; }
		public int Width { get; set; } = 75;
		public UnboundColumnType UnboundType { get; set; }
		public FormatInfo DisplayFormat { get; } = new FormatInfo();
		public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
	}

	public class GridColumnCollection : List<GridColumn>
	{
	}

	public class GridColumnSortInfo
	{
		public GridColumnSortInfo(GridColumn column, ColumnSortOrder sortOrder)
		{
			Column = column;
			SortOrder = sortOrder;
		}

		public GridColumn Column { get; private set; }
		public ColumnSortOrder SortOrder { get; private set; }
	}
}

namespace DevExpress.XtraGrid.Localization
{
	public enum GridStringId { MenuColumnSortAscending, MenuColumnSortDescending, MenuColumnClearSorting }

	/// <summary>Texts of the grid; a program sets Active to its own subclass to translate them.</summary>
	public class GridLocalizer
	{
		private static GridLocalizer active = new GridLocalizer();

		public static GridLocalizer Active
		{
			get { return active; }
			set { active = value ?? new GridLocalizer(); }
		}

		public virtual string GetLocalizedString(GridStringId id)
		{
			switch (id) {
				case GridStringId.MenuColumnSortAscending: return "Sort Ascending";
				case GridStringId.MenuColumnSortDescending: return "Sort Descending";
				default: return "Clear Sorting";
			}
		}
	}
}
