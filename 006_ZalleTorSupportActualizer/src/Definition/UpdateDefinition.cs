/*
 * The parsed definition: services to stop and restart around the copy, and file patterns to copy.
 * Both lists start empty and are changed in place.
 */
using System.Collections.Generic;

namespace ZalleTor.Support.Actualizer.Definition
{
	/// <summary>
	/// Summary description for UpdateDefinition.
	/// </summary>
	public class UpdateDefinition
	{
		private List<ServiceInfo> services = new List<ServiceInfo>();
		public List<ServiceInfo> Services
		{
            get { return services; }
		}

		private List<FileItemInfo> files = new List<FileItemInfo>();
		public List<FileItemInfo> Files
		{
            get { return files; }
		}
	}
}
