/*
 * Shows the About dialog with the window title, the agent version and the assembly's company on
 * separate lines. The OK button closes it. The static runningForm holds the open instance from
 * construction until FormClosed clears it.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using ZalleTor.App.Client.Runtime;

namespace ZalleTor.App.Client
{
	/// <summary>
	/// Okno O aplikaci: název, verze a výrobce. Běží nejvýše jednou (runningForm).
	/// </summary>
	public class AboutForm : XtraForm
	{
		/// <summary>
		/// Otevřené okno, null když žádné neběží.
		/// </summary>
		public static AboutForm runningForm;

		private PictureBox pictureBoxLogo;
		private Label labelText;
		private Button buttonOk;

		public AboutForm()
		{
			InitializeComponent();
			Assembly assembly = Assembly.GetExecutingAssembly();
			AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
			// Text already holds the caption set in InitializeComponent, so this line must run
			// after it. A missing company attribute leaves the last line empty.
			labelText.Text = string.Format("{0}{1}Verze {2}{1}{3}", Text, Environment.NewLine, AgentGuiRuntime.Version, company != null ? company.Company : null);
			runningForm = this;
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			runningForm = null;
			base.OnFormClosed(e);
		}

		private void InitializeComponent()
		{
			pictureBoxLogo = new PictureBox();
			labelText = new Label();
			buttonOk = new Button();
			SuspendLayout();
			// 
			// pictureBoxLogo
			// 
			pictureBoxLogo.Image = global::ZalleTor.App.Client.Properties.Resources.about_blue;
			pictureBoxLogo.Location = new Point(12, 12);
			pictureBoxLogo.Name = "pictureBoxLogo";
			pictureBoxLogo.Size = new Size(32, 32);
			pictureBoxLogo.SizeMode = PictureBoxSizeMode.CenterImage;
			// 
			// labelText
			// 
			labelText.Location = new Point(56, 12);
			labelText.Name = "labelText";
			labelText.Size = new Size(240, 60);
			// 
			// buttonOk
			// 
			buttonOk.DialogResult = DialogResult.OK;
			buttonOk.Location = new Point(221, 80);
			buttonOk.Name = "buttonOk";
			buttonOk.Size = new Size(75, 23);
			buttonOk.Text = "OK";
			buttonOk.Click += delegate { Close(); };
			// 
			// AboutForm
			// 
			AcceptButton = buttonOk;
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = buttonOk;
			ClientSize = new Size(308, 115);
			Controls.Add(pictureBoxLogo);
			Controls.Add(labelText);
			Controls.Add(buttonOk);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "AboutForm";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Správce aplikací";
			ResumeLayout(false);
		}
	}
}
