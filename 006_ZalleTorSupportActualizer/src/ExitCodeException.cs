/*
 * Exception carrying an ExitCodes value that Program uses as the process exit code, plus a static
 * lookup of a Czech description for each code.
 */
using System;

namespace ZalleTor.Support.Actualizer
{
	/// <summary>
	/// Summary description for ExitCodeException.
	/// </summary>
	public class ExitCodeException : Exception
	{
		private ExitCodes code;
		public ExitCodes Code
		{
			get { return code; }
		}

		public ExitCodeException(ExitCodes code)
		{
			this.code = code;
		}

		/// <summary>
		/// The wrapping form reuses the cause's message as its own. The cause must not be null,
		/// because its Message is read.
		/// </summary>
		public ExitCodeException(ExitCodes code, Exception cause)
			: base(cause.Message, cause)
		{
			this.code = code;
		}

		public static string ExitCodeExceptionDescription(ExitCodeException ex)
		{
			switch (ex.Code)
			{
				case ExitCodes.InstallOk :
					return "Vše v pořádku";
				case ExitCodes.FileListMissing:
					return "Chybí soubor s definicí aktualizace";
				case ExitCodes.FileListXmlError:
					return "Chyba struktury XML definice aktualizace";
				case ExitCodes.ServiceStopException:
					return "Chyba zastavení služby";
				case ExitCodes.ServiceStartException:
					return "Chyba startu služby";
				case ExitCodes.GeneralException:
					return string.Format("Obecná chyba: {0}", ex.ToString());
				default:
					// Any ExitCodes value not listed above throws here instead of returning a
					// description.
					throw new ArgumentOutOfRangeException("Unknown ExitCode " + ex.Code.ToString());
			}
		}
	}
}
