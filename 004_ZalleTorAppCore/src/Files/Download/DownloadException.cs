using System;

using ZalleTor.App.Core.Files.Storage;

namespace ZalleTor.App.Core.Files.Download
{

	/// <summary>
	/// Exception describing the error with download process.
	/// </summary>
	public class DownloadException : StorageException
	{

		/// <summary>
		/// Creates new instance of the DownloadException class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="reason">Reason of the exception.</param>
		public DownloadException(String message, StorageExceptionTypeEnum reason)
			: base(message, reason)
		{
		}
	}

}
