// Stand-in for the DevExpress controls, built on plain Windows Forms: DevExpress.XtraLayout.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DevExpress.XtraLayout.Utils
{
	public struct Padding
	{
		public Padding(int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public int Left { get; set; }
		public int Right { get; set; }
		public int Top { get; set; }
		public int Bottom { get; set; }
	}
}

namespace DevExpress.XtraLayout
{
	using Padding = DevExpress.XtraLayout.Utils.Padding;

	public abstract class BaseLayoutItem : Component, ISupportInitialize
	{
		public string Name { get; set; }
		public string Text { get; set; }
		public bool TextVisible { get; set; } = true;
		public string CustomizationFormText { get; set; }
		public Point Location { get; set; }
		public Size Size { get; set; }
		public Padding Padding { get; set; } = new Padding(2, 2, 2, 2);
		public Padding Spacing { get; set; }

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	/// <summary>One control with its Text as a label on the left.</summary>
	public class LayoutControlItem : BaseLayoutItem
	{
		public Control Control { get; set; }
		public Size TextSize { get; set; }
		public int TextToControlDistance { get; set; } = 5;
	}

	public class LayoutControlGroup : BaseLayoutItem
	{
		public List<BaseLayoutItem> Items { get; } = new List<BaseLayoutItem>();
	}

	/// <summary>
	/// Places the items of Root at their designed bounds, scaled to the control's width; the tallest row
	/// takes the height the control has beyond its designed size.
	/// </summary>
	public class LayoutControl : Control, ISupportInitialize
	{
		private readonly Dictionary<LayoutControlItem, Label> labels = new Dictionary<LayoutControlItem, Label>();
		private bool initializing;

		/// <summary>
		/// Only stored: no menu is ever shown, while DevExpress offers its customization menu on a
		/// right click when this is true.
		/// </summary>
		public bool AllowCustomizationMenu { get; set; }
		public LayoutControlGroup Root { get; set; }

		public void BeginInit()
		{
			initializing = true;
		}

		public void EndInit()
		{
			initializing = false;
			PerformLayout();
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
			if (initializing || Root == null)
				return;
			// Only controls placed directly in Root are laid out; items inside nested groups are
			// skipped, unlike DevExpress, which lays out the whole tree.
			List<LayoutControlItem> items = Root.Items.OfType<LayoutControlItem>().Where(i => i.Control != null).ToList();
			if (items.Count == 0)
				return;
			Padding p = Root.Padding;
			int designedWidth = items.Max(i => i.Location.X + i.Size.Width), designedHeight = items.Max(i => i.Location.Y + i.Size.Height);
			Rectangle area = new Rectangle(p.Left, p.Top, Math.Max(1, ClientSize.Width - p.Left - p.Right), Math.Max(1, ClientSize.Height - p.Top - p.Bottom));
			double sx = (double)area.Width / designedWidth;
			int dy = area.Height - designedHeight;
			int tallTop = items.OrderByDescending(i => i.Size.Height).First().Location.Y;
			foreach (LayoutControlItem item in items) {
				int x = (int)(item.Location.X * sx), w = (int)((item.Location.X + item.Size.Width) * sx) - x;
				int y = item.Location.Y + (item.Location.Y > tallTop ? dy : 0), h = item.Size.Height + (item.Location.Y == tallTop ? dy : 0);
				Rectangle r = new Rectangle(area.X + x + item.Spacing.Left + item.Padding.Left, area.Y + y + item.Spacing.Top + item.Padding.Top, 0, 0);
				r.Width = Math.Max(1, w - item.Spacing.Left - item.Spacing.Right - item.Padding.Left - item.Padding.Right);
				r.Height = Math.Max(1, h - item.Spacing.Top - item.Spacing.Bottom - item.Padding.Top - item.Padding.Bottom);
				if (item.TextVisible && !string.IsNullOrEmpty(item.Text)) {
					Label label;
					if (!labels.TryGetValue(item, out label)) {
						labels[item] = label = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
						Controls.Add(label);
					}
					label.Text = item.Text;
					int textWidth = Math.Max(item.TextSize.Width, TextRenderer.MeasureText(item.Text, Font).Width);
					label.Bounds = new Rectangle(r.X, r.Y, textWidth, r.Height);
					r.X += textWidth + item.TextToControlDistance;
					r.Width = Math.Max(1, r.Width - textWidth - item.TextToControlDistance);
				}
				item.Control.Bounds = r;
			}
		}
	}
}
