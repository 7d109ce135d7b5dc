// Stand-in for the DevExpress controls, built on plain Windows Forms: DevExpress.Utils and DevExpress.Data.
using System;
using System.Collections.Generic;

namespace DevExpress.Utils
{
	public enum FormatType { None, Numeric, DateTime, Custom }

	public enum HorzAlignment { Default, Near, Center, Far }

	/// <summary>Display format of a grid column: FormatString is used when FormatType is not None.</summary>
	public class FormatInfo
	{
		public string FormatString { get; set; }
		public FormatType FormatType { get; set; }
	}

	public class ToolTipItem
	{
		public string Text { get; set; }
		public int LeftIndent { get; set; }
	}

	public class ToolTipTitleItem : ToolTipItem
	{
	}

	/// <summary>A tooltip of several lines; the menu shows it as the item's tooltip text.</summary>
	public class SuperToolTip
	{
		public List<ToolTipItem> Items { get; } = new List<ToolTipItem>();

		public override string ToString()
		{
			List<string> lines = new List<string>();
			foreach (ToolTipItem item in Items)
				lines.Add(new string(' ', item.LeftIndent / 3) + item.Text);
			return string.Join(Environment.NewLine, lines);
		}
	}
}

namespace DevExpress.Data
{
	public enum ColumnSortOrder { None, Ascending, Descending }

	public enum UnboundColumnType { Bound, Integer, Decimal, DateTime, String, Boolean, Object }
}
