/*
 * Static helpers that show message boxes for errors, information and warnings, plus Yes/No
 * questions that return true only when Yes is chosen. The three notice methods marshal the box
 * onto the tray form's UI thread with Invoke when called from another thread. Otherwise they show
 * it directly, including when there is no tray form yet. The question methods always show the box
 * on the calling thread. ShowOffline is a fixed information notice for actions that cannot run
 * while disconnected from the server.
 */
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace ZalleTor.App.Client.Runtime {
	public class Dialogs {
		public static void ShowError(string message) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Dialogs.ShowError() {0}", message);
			}
			// Program.Form may be null; then the box is shown on the current thread.
			AgentTrayForm trayForm = Program.Form;
			if (trayForm != null && trayForm.InvokeRequired) {
				// Invoke blocks the calling thread until the user closes the box.
				trayForm.Invoke((MethodInvoker)delegate {
					XtraMessageBox.Show(message, "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
				});
			} else {
				XtraMessageBox.Show(message, "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		public static void ShowInformation(string message) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Dialogs.ShowInformation() {0}", message);
			}
			AgentTrayForm trayForm = Program.Form;
			// Same marshalling rule as ShowError.
			if (trayForm != null && trayForm.InvokeRequired) {
				trayForm.Invoke((MethodInvoker)delegate {
					XtraMessageBox.Show(message, "Informace", MessageBoxButtons.OK, MessageBoxIcon.Information);
				});
			} else {
				XtraMessageBox.Show(message, "Informace", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		public static void ShowWarning(string message) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Dialogs.ShowWarning() {0}", message);
			}
			AgentTrayForm trayForm = Program.Form;
			if (trayForm != null && trayForm.InvokeRequired) {
				trayForm.Invoke((MethodInvoker)delegate {
					XtraMessageBox.Show(message, "Varování", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				});
			} else {
				XtraMessageBox.Show(message, "Varování", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		public static bool ShowWarningQuestion(string message) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Dialogs.ShowWarningQuestion() {0}", message);
			}
			// Any answer other than Yes, including closing the box, gives false.
			bool result = XtraMessageBox.Show(message, "Varování", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Dialogs.ShowWarningQuestion() resutl = {0}", result);
			}
			return result;
		}

		public static bool ShowWarningQuestionDefaultNo(string message) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Dialogs.ShowWarningQuestion() {0}", message);
			}
			// Button2 makes No the default button, so pressing Enter answers No.
			bool result = XtraMessageBox.Show(message, "Varování", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Dialogs.ShowWarningQuestion() resutl = {0}", result);
			}
			return result;
		}

		public static bool ShowQuestionYesNoDefaultNo(string message) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Dialogs.ShowQuestionYesNoDefaultNo() {0}", message);
			}
			// Same default-No behaviour as above, with a question icon and caption.
			bool result = XtraMessageBox.Show(message, "Dotaz", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Dialogs.ShowQuestionYesNoDefaultNo() resutl = {0}", result);
			}
			return result;
		}

		public static void ShowOffline() {
			ShowInformation("Tuto akci nelze provést při odpojení od serveru.");
		}
	}
}
