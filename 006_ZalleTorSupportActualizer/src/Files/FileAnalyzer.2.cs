using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ZalleTor.Support.Actualizer.Files;
using System.Security.Cryptography;
#if (FrameworkCompact10||FrameworkCompactNative)
#else
using System.Xml.XPath;
#endif

namespace ZalleTor.Support.Actualizer.Files
{
	public class FileAnalyzer
	{


		public static List<UpdateFileInfo> FindAllFiles(String workingDirectory, List<ZalleTor.Support.Actualizer.Definition.FileItemInfo> definedFiles)
		{
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Hledání {0} definičních souborů v adresáři {1}", definedFiles.Count, workingDirectory);
			}
			HashSet<String> knownFiles = new HashSet<string>();

			String realPath = Path.GetFullPath(workingDirectory);
			List<UpdateFileInfo> result = new List<UpdateFileInfo>();

			foreach (ZalleTor.Support.Actualizer.Definition.FileItemInfo inputFile in definedFiles)
			{
				AnalyzeItem(realPath, result, inputFile, knownFiles);
			}



			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Hledání vrací {0} detekovaných souborů", result.Count);
			}

			return result;
		}



		public static void AnalyzeItem(String realPath, List<UpdateFileInfo> result, ZalleTor.Support.Actualizer.Definition.FileItemInfo inputFile, HashSet<String> processedFiles)
		{
			String source = inputFile.Source;

			if (source.Contains("?") || source.Contains("*"))
			{
				String directory, pattern;
				Int32 last = source.LastIndexOf(Path.DirectorySeparatorChar);
				if (last >= 0)
				{
					String subDir = source.Substring(0, last);
					directory = Path.Combine(realPath, subDir);
					pattern = source.Substring(last + 1);
				}
				else
				{
					directory = realPath;
					pattern = source;
				}

				String[] foundFiles = Directory.GetFiles(directory, pattern, SearchOption.TopDirectoryOnly);
				foreach (String file in foundFiles)
				{
					FileInfo info = new FileInfo(file);
					String key = String.Format("{0}-{1}", info.FullName, inputFile.Destination);
					// tady je efektivnější použít Add (vrátí info o false, pokud tam již prvek existuje)
					if (processedFiles.Add(key))
					{
						UpdateFileInfo ufi = new UpdateFileInfo(info, inputFile.Destination);
						ufi.IsAbsoluteDestination = inputFile.AbsoluteDestination;
						result.Add(ufi);
					}
				}
			}
			else
			{
				FileInfo info = new FileInfo(Path.Combine(realPath, inputFile.Source));
				String key = String.Format("{0}-{1}", info.FullName, inputFile.Destination);
				// tady je efektivnější použít Add (vrátí info o false, pokud tam již prvek existuje)
				if (processedFiles.Add(key))
				{
					UpdateFileInfo ufi = new UpdateFileInfo(info, inputFile.Destination);
					ufi.IsAbsoluteDestination = inputFile.AbsoluteDestination;
					result.Add(ufi);
				}
			}
		}



		public static List<UpdateFileInfo> AnalyzeChangedFiles(String destinationPath, List<UpdateFileInfo> updateFiles)
		{
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Porovnání {0} souborů v adresáři {1}", updateFiles.Count, destinationPath);
			}

			String realPath;
			if (!String.IsNullOrEmpty(destinationPath))
			{
				realPath = Path.GetFullPath(destinationPath);
			}
			else
			{
				realPath = Environment.CurrentDirectory;
			}

			List<UpdateFileInfo> result = new List<UpdateFileInfo>();

			foreach (UpdateFileInfo ufi in updateFiles)
			{
				string dstFile = null;
				// V případě, že je absolutní cesta a definovaný destination, tak se používá ten
				if (ufi.IsAbsoluteDestination)
				{
					if (!String.IsNullOrEmpty(ufi.Destination))
					{
						dstFile = Path.Combine(ufi.Destination, ufi.FileInfo.Name);
					}
					else
					{
						dstFile = ufi.FileInfo.FullName;
					}
				}
				else
				{
					if (!String.IsNullOrEmpty(ufi.Destination))
					{
						dstFile = Path.Combine(Path.Combine(realPath, ufi.Destination), ufi.FileInfo.Name);
					}
					else
					{
						dstFile = Path.Combine(realPath, ufi.FileInfo.Name);
					}
				}

				FileInfo dstInfo = new FileInfo(dstFile);
				if (!dstInfo.Exists)
				{
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("  Soubor {0} zatím neexistuje", dstFile);
					}
					result.Add(ufi);
				}
				else if (dstInfo.Length != ufi.Length || dstInfo.LastWriteTime != ufi.LastWriteTime)
				{
					// Pokud existuje, tak se podle velikosti a času posledního zápisu rozhoduje
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("  Soubor {0} byl změněn", dstFile);
					}
					result.Add(ufi);
				}
				else
				{
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("  Soubor {0} je beze změny", dstFile);
					}
				}

			}

			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Porovnání vrací {0} detekovaných změn", result.Count);
			}


			return result;
		}

	}
}
