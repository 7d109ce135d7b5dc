/*
 * Reads an XML update definition into an UpdateDefinition. It first checks that the file exists,
 * then parses it, then loads the services and after them the files from matching elements anywhere
 * in the document, each list in document order. A missing file or unparsable XML becomes an
 * ExitCodeException with the matching exit code, so Program can turn it into the process exit
 * code.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace ZalleTor.Support.Actualizer.Definition
{
	/// <summary>
	/// Summary description for DefinitionLoader.
	/// </summary>
	public class DefinitionLoader
	{
		public static UpdateDefinition LoadFromFile(string fileName)
		{
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.Debug("LoadFromXml() spuštěno...");
				Logger.Log.DebugFormat("  fileName = {0}", fileName);
			}
			if (!File.Exists(fileName))
			{
				Logger.Log.Error("Neexistuje vstupní soubor!");
				throw new ExitCodeException(ExitCodes.FileListMissing);
			}
			XmlDocument xml = new XmlDocument();
			try
			{
				xml.Load(fileName);
			}
			catch (Exception ex)
			{
				Logger.Log.Error("LoadFromXml() exception!", ex);
				throw new ExitCodeException(ExitCodes.FileListXmlError, ex);
			}
			UpdateDefinition result = new UpdateDefinition();
			loadServices(result, xml);
			loadFiles(result, xml);
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.Debug("LoadFromXml() hotovo.");
				Logger.Log.DebugFormat("  result.Files.Count = {0}", result.Files.Count);
				Logger.Log.DebugFormat("  result.Services.Count = {0}", result.Services.Count);
			}
			return result;
		}

		private static void loadFiles(UpdateDefinition result, XmlDocument xml)
		{
			XmlNodeList nodes = xml.SelectNodes("//file");
			foreach (XmlElement node in nodes)
			{
				FileItemInfo info = new FileItemInfo();
				// source and destination are required attributes. isAbsolute is optional and stays
				// false when absent; otherwise bool.Parse accepts only "true" or "false", in any
				// letter case.
				info.Source = node.Attributes["source"].Value;
				info.Destination = node.Attributes["destination"].Value;
				XmlAttribute attr = node.Attributes["isAbsolute"];
				if (attr != null)
				{
					info.AbsoluteDestination =bool.Parse(attr.Value);
				}
				result.Files.Add(info);
			}
		}

		private static void loadServices(UpdateDefinition result, XmlDocument xml)
		{
			XmlNodeList nodes = xml.SelectNodes("//service");
			foreach (XmlElement node in nodes)
			{
				ServiceInfo info = new ServiceInfo();
				info.Name = node.Attributes["name"].Value;
				// timeout must be an integer text. Updater later passes it as milliseconds to
				// ServiceControl.StopService.
				info.Timeout = int.Parse(node.Attributes["timeout"].Value);
				result.Services.Add(info);
			}
		}
	}
}
