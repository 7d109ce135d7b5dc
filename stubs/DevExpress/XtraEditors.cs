// Stand-in for the DevExpress controls, built on plain Windows Forms: DevExpress.XtraEditors.
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors
{
	public class XtraForm : Form
	{
	}

	public class XtraUserControl : UserControl
	{
	}

	public static class XtraMessageBox
	{
		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return MessageBox.Show(text, caption, buttons, icon);
		}

		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(text, caption, buttons, icon, defaultButton);
		}
	}

	/// <summary>A text box whose context menu takes its texts from Localizer.Active.</summary>
	public class TextEdit : TextBox
	{
		public TextEdit()
		{
			Properties = new TextEditProperties(this);
			ContextMenuStrip = new ContextMenuStrip();
			ContextMenuStrip.Opening += delegate {
				ContextMenuStrip.Items.Clear();
				// The menu holds only Copy and Select All, while the DevExpress TextEdit menu also
				// offers Undo, Cut, Paste and Delete.
				ContextMenuStrip.Items.Add(Localizer.Active.GetLocalizedString(StringId.TextEditMenuCopy), null, delegate { Copy(); });
				ContextMenuStrip.Items.Add(Localizer.Active.GetLocalizedString(StringId.TextEditMenuSelectAll), null, delegate { SelectAll(); });
			};
		}

		public TextEditProperties Properties { get; private set; }

		public object EditValue
		{
			get { return Text; }
			set { Text = value == null ? null : value.ToString(); }
		}

		public object StyleController { get; set; }
	}

	public class TextEditProperties : ISupportInitialize
	{
		private readonly TextEdit owner;

		internal TextEditProperties(TextEdit owner)
		{
			this.owner = owner;
		}

		public AppearanceObject Appearance { get; } = new AppearanceObject();

		public bool ReadOnly
		{
			get { return owner.ReadOnly; }
			set { owner.ReadOnly = value; }
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
			// Alignment is applied only here, so Appearance changes made after EndInit are not
			// shown, unlike DevExpress, which applies them at once.
			HorzAlignment a = Appearance.Options.UseTextOptions ? Appearance.TextOptions.HAlignment : HorzAlignment.Default;
			owner.TextAlign = a == HorzAlignment.Center ? HorizontalAlignment.Center : a == HorzAlignment.Far ? HorizontalAlignment.Right : HorizontalAlignment.Left;
		}
	}

	public class AppearanceObject
	{
		public AppearanceOptions Options { get; } = new AppearanceOptions();
		public TextOptions TextOptions { get; } = new TextOptions();
	}

	public class AppearanceOptions
	{
		public bool UseTextOptions { get; set; }
	}

	public class TextOptions
	{
		public HorzAlignment HAlignment { get; set; }
	}
}

namespace DevExpress.XtraEditors.Controls
{
	public enum StringId { TextEditMenuCopy, TextEditMenuSelectAll }

	/// <summary>Texts of the editors; a program sets Active to its own subclass to translate them.</summary>
	public class Localizer
	{
		private static Localizer active = new Localizer();

		public static Localizer Active
		{
			get { return active; }
			set { active = value ?? new Localizer(); }
		}

		public virtual string GetLocalizedString(StringId id)
		{
			return id == StringId.TextEditMenuCopy ? "Copy" : "Select All";
		}
	}
}
