/*
 * Logs an exception with a message, then shows the message and the exception's full text in an
 * error dialog.
 */
using System;
using log4net;

namespace ZalleTor.App.Client.Runtime {
	public class ExceptionHandler {
		public static readonly ILog innerLog = LogManager.GetLogger(typeof(ExceptionHandler));

		public static void HandleException(Exception ex) {
			HandleException(ex, "Chyba při běhu aplikace!", innerLog);
		}

		public static void HandleException(Exception ex, string message, ILog log) {
			log.Error(message, ex);
			Dialogs.ShowError(message + Environment.NewLine + ex.ToString());
		}
	}
}
