namespace ZalleTor.Support.Actualizer.Definition
{
	/// <summary>
	/// Informace o jednom importovaném souboru.
	/// </summary>
	public class FileItemInfo
	{
		/// <summary>
		/// Source is a search pattern applied to the top level of the source directory only.
		/// </summary>
		private string source;
		private string destination;
		private bool absoluteDestination;

		/// <summary>
		/// Zdroj souborů, může zde být wildcard, například c:\Data\*.dll
		/// </summary>
		public string Source
		{
			get { return source; }
			set { source = value; }
		}

		/// <summary>
		/// Cíl, kam mají být soubory zkopírovány.
		/// </summary>
		public string Destination
		{
			get { return destination; }
			set { destination = value; }
		}
		
		/// <summary>
		/// When true, Destination is used as a full path instead of a path under the destination
		/// directory.
		/// </summary>
		public bool AbsoluteDestination
        {
            get { return absoluteDestination; }
            set { absoluteDestination = value; }
        }

		public FileItemInfo()
		{
		}

		public FileItemInfo(string source,
			string destination)
		{
			this.source = source;
			this.destination = destination;
		}
	}
}
