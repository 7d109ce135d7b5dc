using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

using ZalleTor.App.Client.Runtime;

namespace ZalleTor.App.Client
{
	/// <summary>
	/// Hlavní třída aplikace Client.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Systrayová ikonka s Menu.
		/// </summary>
		private static AgentTrayForm form;

		public static AgentTrayForm Form {
			get { return form; }
		}
		
		/// <summary>
		/// Určuje, jestli má běžet přerestartování po ukončení aplikace.
		/// </summary>
		private static bool doRestart;
		
		/// <summary>
		/// Určuje, jestli má běžet přerestartování po ukončení aplikace.
		/// </summary>
		public static bool DoRestart {
			get {
				return doRestart;
			}
			set {
				doRestart = value;
			}
		}

		private static Mutex mutex = null;

		/// <summary>
		/// Vstupní bod pro aplikaci.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			try {
				Logger.Log.Info("Startuje AgentGui");
				
				Application.ThreadException += Application_ThreadException;
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				
				// The switch is recognised only as the exact, case-sensitive first argument. The
				// process then ends other processes with the same name and exits without checking
				// or taking the mutex.
				if (args != null && args.Length > 0 && args[0] == "/kill") {
					Logger.Log.Info("Detekován příkaz KILL");
					killAll();
					return;
				}
				
				if (isAlreadyRunning()) {
					// A restarting instance still holds the mutex until it exits, so the new one
					// waits 2 s before asking the user.
					Logger.Log.Info("Detekováno násobné spuštění, radši počkám 2s abych zjistil, jestli se ten první ukončil...");
					try {
						System.Threading.Thread.Sleep(2000);
					}
					catch (Exception) {
						Logger.Log.Warn("Chyba při spaní a čekání na ukončení prvního procesu...");
					}
					// The check runs again and replaces the mutex field. If the user confirms, a
					// second instance runs anyway.
					mutex.Close();
					if (isAlreadyRunning()) {
						if (!Dialogs.ShowWarningQuestion("Aplikace GUI agenta pravděpodobně již běží.\r\nChcete opravdu spustit aplikaci ještě jednou?")) {
							Logger.Log.Info("Vypínám kvůli násobnému spuštění klienta.");
							return;
						}
					}
					else {
						Logger.Log.Info("  už se stihlo ukončit.");
					}
				}
				
				// Later relative paths depend on this: the cleanup of "." and the restart through
				// "App.Client.exe".
				Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
				Logger.Log.InfoFormat("CurrentDirectory = {0}", Environment.CurrentDirectory);
				
				checkDeleteOldFiles(".");
				
				form = new AgentTrayForm();
				
				// While PingJob.BlockShutDown is set, the handler cancels the session end.
				SystemEvents.SessionEnding += SystemEvents_SessionEnding;
				
				Application.Run(form);
				
				Logger.Log.Info("AgentGui ukončeno");
				
				form = null;
				
				// spuštění dalšího AgentGui
				if (DoRestart) {
					Logger.Log.Info("Restartuji AgentGui");
					// The new process starts while this one still holds the mutex; the 2 s wait at
					// startup covers that overlap.
					Process.Start("App.Client.exe");
				}
			}
			catch (Exception ex) {
				ExceptionHandler.HandleException(ex);
			}
			finally {
				Application.Exit();
			}
		}

		private static void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
		{
			Logger.Log.InfoFormat("Zachyceno SessionEnding z důvodu {0}, block = {1}", e.Reason, PingJob.BlockShutDown);
			e.Cancel = PingJob.BlockShutDown;
			if (e.Cancel)
				Notifier.Instance.DisplayWarning("Varování", "Došlo k zablokování vypnutí systému kvůli běžící instalace/odinstalaci aplikace.\r\nProsím počkete do dokončení instalace.");
		}
		
		/// <summary>
		/// Smaže v zadaném adresáři a všech jeho podadresářích soubory s příponou $delete$.
		/// </summary>
		/// <param name="directory">adresar ve kterem se bude mazat</param>
		static void checkDeleteOldFiles(string directory)
		{
			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug("Hledám a mažu staré, nepotřebné soubory po updatu...");
			try {
				// Matches "$delete$" after any dot, in all subdirectories. A failed delete is
				// logged and skipped, and the file stays until the next start.
				string[] files = Directory.GetFiles(directory, "*.$delete$*", SearchOption.AllDirectories);
				foreach (string file in files) {
					if (Logger.Log.IsDebugEnabled)
						Logger.Log.DebugFormat("  mažu souboru {0} ... ", file);
					try {
						File.Delete(file);
					}
					catch (Exception ex) {
						Logger.Log.Error("Chyba při odmazávání souboru!", ex);
					}
				}
				if (Logger.Log.IsDebugEnabled)
					Logger.Log.Debug("hotovo");
			}
			catch (Exception ex) {
				Logger.Log.Error("Chyba při odmazávání starých souborů...", ex);
			}
		}

		private static bool isAlreadyRunning()
		{
			try {
				bool createdNew;
				// The mutex is named per user and requested with initial ownership; createdNew is
				// false if it already existed. Keeping it in the field holds it for the life of
				// the process.
				mutex = new Mutex(true, Environment.UserName + "AgentGui", out createdNew);
				return !createdNew;
			}
			catch (Exception ex) {
				Logger.Log.Error("Chyba hledání jiného procesu!", ex);
				// If the check fails, the app assumes no other instance is running and continues.
				return false;
			}
		}
		
		private static void killAll()
		{
			try {
				Process current = Process.GetCurrentProcess();
				Process[] guiProcesses = Array.FindAll(Process.GetProcesses(), p => isProgram(p, current.ProcessName));
				foreach (Process process in guiProcesses) {
					// The current process is skipped so that /kill does not end itself before the
					// others.
					if (process.Id != current.Id) {
						try {
							if (Logger.Log.IsDebugEnabled)
								Logger.Log.DebugFormat("Ukončení procesu ID = {0}", process.Id);
							process.Kill();
						}
						catch (Exception ex) {
							Logger.Log.Error(string.Format("Chyba zabíjení procesu s id = {0}!", process.Id), ex);
						}
					}
				}
			}
			catch (Exception ex) {
				Logger.Log.Error("Chyba zabíjení ostatních procesů!", ex);
			}
		}
		
		/// <summary>
		/// Under Mono another managed process carries the runtime's name; its command line then names the exe.
		/// </summary>
		private static bool isProgram(Process process, string name)
		{
			try {
				if (process.ProcessName == name)
					return true;
				if (process.ProcessName.StartsWith("mono")) {
					foreach (string arg in File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0')) {
						if (string.Equals(Path.GetFileName(arg.Replace('\\', '/')), name + ".exe", StringComparison.OrdinalIgnoreCase))
							return true;
					}
				}
			}
			catch (Exception) {
				// the process has ended meanwhile
			}
			return false;
		}
		
		#region exceptions
		private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
		{
			ExceptionHandler.HandleException(e.Exception, "Nezachycená výjimka při běhu aplikace!", Logger.Log);
		}
		#endregion
	}
}
