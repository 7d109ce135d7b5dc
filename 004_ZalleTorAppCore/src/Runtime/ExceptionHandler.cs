using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;
using ZalleTor.App.Base.Runtime;
using ZalleTor.App.Core.Server;

namespace ZalleTor.App.Core.Runtime
{
	/// <summary>
	/// Tuto třídu používejte pro zpracování tzv. "unhandled" výjimek, tj. pro
	/// zpracování nezachycených aplikačních chyb.
	/// </summary>
	public class ExceptionHandler
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(ExceptionHandler));
		private static ExceptionHandler instance = new ExceptionHandler();
		private List<DateTime> sendErrorTimes = new List<DateTime>();
		private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

		private int timeLimit = -1;
		/// <summary>
		/// Časové okno pro omezení odesílání informací o chybách na server.
		/// </summary>
		public int TimeLimit
		{
			get
			{
				// -1 marks "not yet read"; the configured value is read once and then cached, even
				// if the configuration changes later.
				if (timeLimit == -1)
				{
					timeLimit = ServiceRuntime.Configuration.ExceptionLimit.Time;
				}
				return timeLimit;
			}
		}

		private int countLimit = -1;
		/// <summary>
		/// Limit počtu odeslaných informací o chybách během časového intervalu, jehož délka je
		/// definována v <see cref="TimeLimit"/>.
		/// </summary>
		public int CountLimit
		{
			get
			{
				if (countLimit == -1)
				{
					countLimit = ServiceRuntime.Configuration.ExceptionLimit.Limit;
				}
				return countLimit;
			}
		}

		/// <summary>
		/// Konstruktor instance.
		/// </summary>
		private ExceptionHandler()
		{
		}

		/// <summary>
		/// Tato metoda zpracuje výjimku typu <see cref="UnknownSecurityTokenException"/>.
		/// </summary>
		/// <param name="ex">Výjimka pro zpracování.</param>
		/// <returns>True, pokud se podařilo registraci obnovit, jinak false.</returns>
		public static bool HandleUnknownSecurityTokenException(UnknownSecurityTokenException ex)
		{
			try
			{
				logger.Warn("Zachyceno UnknownSecurityTokenException, pokouším se obnovit session se serverem.");
				if (ServiceRuntime.Instance != null && ServiceRuntime.Instance.Registrator != null)
				{
					// Cleared before reconnecting so that the service counts as unregistered even
					// if the reconnect attempt throws.
					ServiceRuntime.IsRegistered = false;
					return ServiceRuntime.Instance.Registrator.TryReconnectToServer(false);
				}
				else
				{
					logger.Error("Není možné obnovit session se serverem.");
					return false;
				}
			}
			catch (ThreadAbortException)
			{
				// Returning from this catch does not stop a thread abort; the runtime raises it
				// again at the end of the catch block.
				return false;
			}
			catch (NullReferenceException)
			{
				return false;
			}
			catch (Exception exc)
			{
				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.Debug("Chyba při zpracování výjimky typu \"UnknownSecurityTokenException.\"", exc);
				}
				return false;
			}
		}

		/// <summary>
		/// Tato metoda zpracuje tzv. "unhandled" výjimku (chybu), tj. chybu, která nebyla zachycena.
		/// </summary>
		/// <param name="ex">Výjimka pro zpracování.</param>
		/// <param name="message">Detailní popis okolností chyby.</param>
		public static void HandleUnhandledException(Exception ex, string message)
		{
			instance.handleUnhandledException(ex, message);
		}

		private void handleUnhandledException(Exception ex, string message)
		{
			try
			{
				// The error is always logged locally, even when no report goes to the server.
				Logger.Log.Error(message, ex);
				if (ServiceRuntime.Instance != null)
				{
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.Debug("Odesílám chybové hlášení na server.");
					}
					// Only attempts that pass the throttle are recorded, so a report that fails to
					// send still uses up a slot in the window.
					if (!this.checkSendAllowed())
					{
						Logger.Log.Error("Zpráva nebude odeslána, už jich bylo moc ...");
						return;
					}
					Guid runnerRegistrationId;
					if (ServiceRuntime.Instance != null)
					{
						runnerRegistrationId = ServiceRuntime.Instance.RegistrationId;
					}
					else
					{
						runnerRegistrationId = Guid.Empty;
					}
					string coreVersion;
					try
					{
						coreVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
					}
					catch
					{
						// The version is only extra detail in the report, so a failure to read it
						// must not stop the report from being sent.
						coreVersion = "???";
					}
					FactoriesProvider.GetRuntimeFactory().SendExceptionReportMessage(
						runnerRegistrationId, (ex != null) ? ex.ToString() : String.Empty, message, DateTime.Now, 
						Environment.MachineName, coreVersion);
				}
			}
			catch (Exception exc)
			{
				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.Debug(string.Format("Chyba při zpracování výjimky \"{0}\".\"", (ex != null) ? ex.Message : String.Empty), exc);
				}
			}
		}

		private bool checkSendAllowed()
		{
			// A zero or negative limit in either setting turns throttling off and every report is
			// sent, without being recorded.
			if (this.TimeLimit <= 0 || this.CountLimit <= 0)
			{
				return true;
			}

			// A write lock even for the count check, because checking and recording the send time
			// must happen as one step; two threads could otherwise both pass at the limit.
			this.locker.EnterWriteLock();
			try
			{
				if (this.sendErrorTimes.Count < this.CountLimit)
				{
					this.sendErrorTimes.Add(DateTime.Now);
					return true;
				}
				
				// Sliding window: with CountLimit 5 and TimeLimit 10 (minutes), a sixth report is
				// sent only if the oldest of the last five sends is more than 10 minutes old.
				DateTime limit = DateTime.Now.AddMinutes(-1 * this.TimeLimit);
				// The list is filled in time order and only its head is removed, so index 0 is
				// always the oldest recorded send.
				if (this.sendErrorTimes[0] < limit)
				{
					this.sendErrorTimes.RemoveAt(0);
					this.sendErrorTimes.Add(DateTime.Now);
					return true;
				}
				
				return false;
			}
			finally
			{
				this.locker.ExitWriteLock();
			}
		}
	}
}
