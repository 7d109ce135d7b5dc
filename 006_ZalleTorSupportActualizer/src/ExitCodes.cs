namespace ZalleTor.Support.Actualizer
{
	/// <summary>
	/// Návratové hodnoty programu.
	/// </summary>
	public enum ExitCodes : int
	{
		/// <summary>
		/// Zero is success; the 1000 range covers Actualizer failures, the 2000 range failures
		/// outside it.
		/// </summary>
		InstallOk                      = 0,
		// 1000 - 1999 jsou pro chyby v Actualizeru
		FileListMissing       = 1000,
		FileListXmlError      = 1001,
		ServiceStartException = 1100,
		ServiceStopException  = 1101,
		// 2000 - 2999 pro chyby mimo Actualizer
		GeneralException               = 2000,
		
	}
}
