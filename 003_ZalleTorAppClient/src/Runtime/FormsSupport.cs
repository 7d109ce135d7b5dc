using System.Drawing;
using System.Windows.Forms;

namespace ZalleTor.App.Client.Runtime {
	public class FormsSupport {
		/// <summary>
		/// Shrinks the form to the working area of its monitor and moves it fully inside.
		/// </summary>
		public static void CheckWindowLocationOnScreen(Form form) {
			// bod v předpokládaném okně
			Point location = new Point(form.Location.X + 10, form.Location.Y + 10);
			// okno má být již zobrazeno
			Screen actualScreen = Screen.FromPoint(location);
			if (actualScreen == null) {
				actualScreen = Screen.PrimaryScreen;
			}
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("checkWindowLocationOnScreen() spuštěno ...");
				Logger.Log.DebugFormat("form.Bounds {0}", form.Bounds);
				Logger.Log.DebugFormat("actualScreen.WorkingArea = {0}", actualScreen.WorkingArea);
			}
			// pro daný monitor
			// zkontroluji výšku a šířku formuláře, jestli se do sebe vejde
			Rectangle screenBounds = actualScreen.WorkingArea;
			Rectangle newFormBounds = form.Bounds;
			// Size is clamped first so the position fixes below can always fit the form inside.
			if (newFormBounds.Height > screenBounds.Height) {
				newFormBounds.Height = screenBounds.Height;
			}
			if (newFormBounds.Width > screenBounds.Width) {
				newFormBounds.Width = screenBounds.Width;
			}
			// zkontroluji zda není mimo obrazovku v ose X
			if (newFormBounds.X < screenBounds.X) {
				newFormBounds.X = screenBounds.X;
			} else
				if (newFormBounds.Right > screenBounds.Right) {
					newFormBounds.X = screenBounds.Right - newFormBounds.Width;
				}
			// zkontroluji zda není mimo obrazovku v ose Y
			if (newFormBounds.Y < screenBounds.Y) {
				newFormBounds.Y = screenBounds.Y;
			} else
				if (newFormBounds.Bottom > screenBounds.Bottom) {
					newFormBounds.Y = screenBounds.Bottom - newFormBounds.Height;
				}
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("newBounds = {0}", newFormBounds);
			}
			// Bounds are assigned only on a real change, avoiding needless move and resize.
			if (!newFormBounds.Equals(form.Bounds)) {
				form.Bounds = newFormBounds;
			}
		}
	}
}
