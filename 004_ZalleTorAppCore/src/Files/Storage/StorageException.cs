using System;

namespace ZalleTor.App.Core.Files.Storage
{

	/// <summary>
	/// Exception describing the error with storages.
	/// </summary>
	public class StorageException : Exception
	{

		/// <summary>
		/// Reason of the exception.
		/// </summary>
		private StorageExceptionTypeEnum reason;
		/// <summary>
		/// Gets reason of the exception.
		/// </summary>
		public StorageExceptionTypeEnum Reason { get { return this.reason; } }

		/// <summary>
		/// Creates new instance of the StorageException class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="reason">Reason of the exception.</param>
		public StorageException(String message, StorageExceptionTypeEnum reason)
			: base(message)
		{
			// Reason lets callers tell storage errors apart without parsing the message; derived
			// download errors use the same reasons.
			this.reason = reason;
		}
	}

}
