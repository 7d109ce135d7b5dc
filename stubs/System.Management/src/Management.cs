// Stand-in for WMI (System.Management), for running the agent under Mono, whose System.Management
// throws NotImplementedException. Holds only what the agent's DiskSpaceUtility calls and answers
// "SELECT <properties> FROM Win32_LogicalDisk WHERE Name = '<drive>'" from System.IO.DriveInfo.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ObjectQuery
	{
		public ObjectQuery(string query) { QueryString = query; }

		public string QueryString { get; set; }
	}

	public class SelectQuery : ObjectQuery
	{
		public SelectQuery(string query) : base(query) { }
	}

	public class ManagementScope
	{
		public ManagementScope(string path) { Path = path; }

		public string Path { get; }
	}

	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementBaseObject
	{
		internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object GetPropertyValue(string propertyName)
		{
			object value;
			if (!Properties.TryGetValue(propertyName, out value))
				throw new ManagementException("Not found: " + propertyName);
			return value;
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> items;

		internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

		public IEnumerator GetEnumerator() => items.GetEnumerator();

		public void Dispose() { }
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private static readonly Regex QUERY = new Regex(
			@"^\s*SELECT\s+(?<props>[\w\s,*]+?)\s+FROM\s+(?<class>\w+)\s+WHERE\s+Name\s*=\s*'(?<name>(\\.|[^'\\])*)'\s*$",
			RegexOptions.IgnoreCase);

		private readonly ObjectQuery query;

		/// <summary>
		/// The scope is ignored and every query is answered from the local drives, while WMI
		/// connects to the namespace and machine the scope names.
		/// </summary>
		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.query = query; }

		public ManagementObjectCollection Get()
		{
			Match match = QUERY.Match(query.QueryString ?? string.Empty);
			if (!match.Success || !match.Groups["class"].Value.Equals("Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
				throw new ManagementException("Invalid query: " + query.QueryString);

			List<ManagementObject> result = new List<ManagementObject>();
			// WQL escapes '\' and '\'' with a backslash.
			string name = Regex.Replace(match.Groups["name"].Value, @"\\(.)", "$1");
			DriveInfo drive = findDrive(name);
			if (drive != null)
				result.Add(describe(drive, name));
			return new ManagementObjectCollection(result);
		}

		/// <summary>
		/// A drive letter such as "C:" stands for the root "/" (MONO_IOMAP maps "C:\x" to "/x"); a
		/// rooted path gives the mounted drive that holds it.
		/// </summary>
		private static DriveInfo findDrive(string name)
		{
			string path = Regex.IsMatch(name, "^[A-Za-z]:$") ? "/" : name;
			if (!Path.IsPathRooted(path))
				return null;
			path = Path.GetFullPath(path);
			DriveInfo best = null;
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				string root = drive.RootDirectory.FullName;
				bool holds = path == root || path.StartsWith(root.EndsWith("/") ? root : root + "/", StringComparison.Ordinal);
				if (holds && drive.IsReady && (best == null || root.Length > best.RootDirectory.FullName.Length))
					best = drive;
			}
			return best;
		}

		private static ManagementObject describe(DriveInfo drive, string name)
		{
			ManagementObject disk = new ManagementObject();
			// Only Name and FreeSpace are filled, so any other Win32_LogicalDisk property throws
			// ManagementException, even one listed in the query, which WMI would return.
			disk.Properties["Name"] = name;
			disk.Properties["FreeSpace"] = (ulong)drive.AvailableFreeSpace;
			return disk;
		}

		public void Dispose() { }
	}
}
