// Stand-in for the DevExpress controls, built on plain Windows Forms: DevExpress.XtraBars on a ContextMenuStrip.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.XtraBars
{
	public enum BarItemVisibility { Always, Never, OnlyInCustomizing, OnlyInRuntime }

	public enum BarItemPaintStyle { Standard, Caption, CaptionInMenu, CaptionGlyph }

	public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

	public class ItemClickEventArgs : EventArgs
	{
		public ItemClickEventArgs(BarItem item, BarItemLink link)
		{
			Item = item;
			Link = link;
		}

		public BarItem Item { get; private set; }
		public BarItemLink Link { get; private set; }
	}

	/// <summary>Owns the items; its ItemClick fires for a click on any of them.</summary>
	public class BarManager : Component, ISupportInitialize
	{
		public BarManager()
		{
			Items = new BarItems(this);
		}

		public BarManager(IContainer container) : this()
		{
			container.Add(this);
		}

		public BarItems Items { get; private set; }
		public List<BarDockControl> DockControls { get; } = new List<BarDockControl>();
		public Control Form { get; set; }
		/// <summary>
		/// AllowCustomization and AllowQuickCustomization are only stored in this stub, which has
		/// no customization UI. In DevExpress they let the user customize bars and menus at
		/// runtime.
		/// </summary>
		public bool AllowCustomization { get; set; }
		public bool AllowQuickCustomization { get; set; }
		public int MaxItemId { get; set; }

		public event ItemClickEventHandler ItemClick;

		internal void RaiseItemClick(ItemClickEventArgs e)
		{
			if (ItemClick != null)
				ItemClick(this, e);
		}

		/// <summary>
		/// BeginUpdate and EndUpdate do nothing in this stub. In DevExpress they hold back the
		/// manager's visual updates until EndUpdate, but here every change to an item's Caption,
		/// Enabled, Glyph or Visibility reaches its shown menu items at once.
		/// </summary>
		public void BeginUpdate()
		{
		}

		public void EndUpdate()
		{
		}

		/// <summary>
		/// BeginInit and EndInit are empty here, so nothing is deferred while designer code sets
		/// properties. Items and links take effect as soon as they are added.
		/// </summary>
		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	public class BarItems : Collection<BarItem>
	{
		private readonly BarManager manager;

		internal BarItems(BarManager manager)
		{
			this.manager = manager;
		}

		public void AddRange(BarItem[] items)
		{
			foreach (BarItem item in items)
				Add(item);
		}

		protected override void InsertItem(int index, BarItem item)
		{
			item.Manager = manager;
			base.InsertItem(index, item);
		}
	}

	public class BarDockControl : Control
	{
	}

	/// <summary>
	/// A menu entry. The menu items showing it follow later changes of Caption, Enabled, Glyph and Visibility.
	/// </summary>
	public class BarItem : Component
	{
		private readonly List<ToolStripMenuItem> views = new List<ToolStripMenuItem>();
		private string caption;
		private bool enabled = true;
		private Image glyph;
		private BarItemVisibility visibility;

		public string Caption { get { return caption; } set { caption = value; changed(); } }
		public bool Enabled { get { return enabled; } set { enabled = value; changed(); } }
		public Image Glyph { get { return glyph; } set { glyph = value; changed(); } }
		public BarItemVisibility Visibility { get { return visibility; } set { visibility = value; changed(); } }
		public BarItemPaintStyle PaintStyle { get; set; }
		public SuperToolTip SuperTip { get; set; }
		public object Tag { get; set; }
		public int Id { get; set; }
		public string Name { get; set; }
		public BarManager Manager { get; set; }

		public event ItemClickEventHandler ItemClick;

		internal bool Shown
		{
			get { return visibility == BarItemVisibility.Always || visibility == BarItemVisibility.OnlyInRuntime; }
		}

		private void changed()
		{
			foreach (ToolStripMenuItem view in views.ToArray())
				apply(view);
		}

		private void apply(ToolStripMenuItem view)
		{
			view.Text = caption;
			view.Enabled = enabled;
			view.Image = glyph;
			view.Available = Shown;
			view.DisplayStyle = PaintStyle == BarItemPaintStyle.Caption ? ToolStripItemDisplayStyle.Text : ToolStripItemDisplayStyle.ImageAndText;
			view.ToolTipText = SuperTip == null ? null : SuperTip.ToString();
		}

		internal virtual ToolStripMenuItem CreateView(BarItemLink link)
		{
			ToolStripMenuItem view = new ToolStripMenuItem();
			apply(view);
			views.Add(view);
			view.Disposed += delegate { views.Remove(view); };
			view.Click += delegate { PerformClick(link); };
			return view;
		}

		internal void PerformClick(BarItemLink link)
		{
			ItemClickEventArgs e = new ItemClickEventArgs(this, link);
			if (ItemClick != null)
				ItemClick(this, e);
			if (Manager != null)
				Manager.RaiseItemClick(e);
		}
	}

	public class BarButtonItem : BarItem
	{
		public BarButtonItem()
		{
		}

		public BarButtonItem(BarManager manager, string caption)
		{
			Caption = caption;
			if (manager != null)
				manager.Items.Add(this);
		}
	}

	public class BarStaticItem : BarItem
	{
		public StringAlignment TextAlignment { get; set; }
	}

	/// <summary>A submenu with its own links.</summary>
	public class BarSubItem : BarItem
	{
		public BarSubItem(BarManager manager, string caption)
		{
			Caption = caption;
			ItemLinks = new BarItemLinkCollection();
			if (manager != null)
				manager.Items.Add(this);
		}

		public BarItemLinkCollection ItemLinks { get; private set; }

		public BarItemLink AddItem(BarItem item)
		{
			return ItemLinks.Add(item);
		}

		internal override ToolStripMenuItem CreateView(BarItemLink link)
		{
			ToolStripMenuItem view = base.CreateView(link);
			PopupMenu.Build(view.DropDownItems, ItemLinks);
			return view;
		}
	}

	/// <summary>An item's place in a menu; BeginGroup puts a separator before it. Dispose removes it from the menu.</summary>
	public class BarItemLink : IDisposable
	{
		internal BarItemLinkCollection Owner;

		internal BarItemLink(BarItem item)
		{
			Item = item;
		}

		public BarItem Item { get; private set; }
		public bool BeginGroup { get; set; }

		public void Dispose()
		{
			if (Owner != null)
				Owner.Remove(this);
			Owner = null;
		}
	}

	public class BarItemLinkCollection : IEnumerable
	{
		private readonly List<BarItemLink> links = new List<BarItemLink>();

		public int Count
		{
			get { return links.Count; }
		}

		public BarItemLink this[int index]
		{
			get { return links[index]; }
		}

		public BarItemLink Add(BarItem item)
		{
			return Insert(links.Count, item);
		}

		public BarItemLink Insert(int index, BarItem item)
		{
			BarItemLink link = new BarItemLink(item) { Owner = this };
			links.Insert(index, link);
			return link;
		}

		internal void Remove(BarItemLink link)
		{
			links.Remove(link);
		}

		/// <summary>Enumerates a copy, so links may be removed meanwhile.</summary>
		public IEnumerator GetEnumerator()
		{
			return links.ToArray().GetEnumerator();
		}
	}

	public class LinkPersistInfo
	{
		public LinkPersistInfo(BarItem item) : this(item, false)
		{
		}

		public LinkPersistInfo(BarItem item, bool beginGroup)
		{
			Item = item;
			BeginGroup = beginGroup;
		}

		public BarItem Item { get; private set; }
		public bool BeginGroup { get; private set; }
	}

	/// <summary>Designer links: AddRange turns each into a link of the menu.</summary>
	public class LinksPersistInfoCollection
	{
		private readonly BarItemLinkCollection links;

		internal LinksPersistInfoCollection(BarItemLinkCollection links)
		{
			this.links = links;
		}

		public void AddRange(LinkPersistInfo[] infos)
		{
			foreach (LinkPersistInfo info in infos)
				links.Add(info.Item).BeginGroup = info.BeginGroup;
		}
	}

	/// <summary>A popup menu built from its links each time it is shown, with an optional caption header.</summary>
	public class PopupMenu : Component, ISupportInitialize
	{
		private ContextMenuStrip strip;

		public PopupMenu()
		{
			ItemLinks = new BarItemLinkCollection();
			LinksPersistInfo = new LinksPersistInfoCollection(ItemLinks);
		}

		public PopupMenu(IContainer container) : this()
		{
			container.Add(this);
		}

		public BarItemLinkCollection ItemLinks { get; private set; }
		public LinksPersistInfoCollection LinksPersistInfo { get; private set; }
		public BarManager Manager { get; set; }
		public string MenuCaption { get; set; }
		public bool ShowCaption { get; set; }
		public string Name { get; set; }

		/// <summary>The menu shown last (for a test or a caller that needs the built items).</summary>
		public ContextMenuStrip Strip
		{
			get { return strip; }
		}

		public void ShowPopup(Point position)
		{
			if (strip != null)
				strip.Dispose();
			strip = new ContextMenuStrip { ShowItemToolTips = true };
			if (ShowCaption) {
				strip.Items.Add(new ToolStripLabel(MenuCaption) { Font = new Font(strip.Font, FontStyle.Bold) });
				strip.Items.Add(new ToolStripSeparator());
			}
			Build(strip.Items, ItemLinks);
			strip.Show(position);
		}

		internal static void Build(ToolStripItemCollection target, BarItemLinkCollection links)
		{
			bool any = false;
			foreach (BarItemLink link in links) {
				if (link.BeginGroup && any && link.Item.Shown)
					target.Add(new ToolStripSeparator());
				target.Add(link.Item.CreateView(link));
				any |= link.Item.Shown;
			}
		}

		/// <summary>
		/// Like the BarManager ones in this stub, these do nothing, so the menu is never held back
		/// from updating.
		/// </summary>
		public void BeginUpdate()
		{
		}

		public void EndUpdate()
		{
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && strip != null)
				strip.Dispose();
			base.Dispose(disposing);
		}
	}
}
