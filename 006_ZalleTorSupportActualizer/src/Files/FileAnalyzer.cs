using System.Collections.Generic;
using System.IO;
using ZalleTor.Support.Actualizer.Definition;

namespace ZalleTor.Support.Actualizer.Files
{
	/// <summary>
	/// Analyzuje soubory.
	/// </summary>
	public class FileAnalyzer
	{
		/// <summary>
		/// Prohledá zdrojový adresář na základě definice importovaných souborů v <c>updateDef</c>.
		/// </summary>
		/// <param name="sourceDirectory">zdrojový adresář</param>
		/// <param name="updateDef">definice aktualizačních souborů</param>
		/// <returns>nalezené soubory</returns>
		public static List<UpdateFileInfo> FindAllFiles(string sourceDirectory, List<FileItemInfo> updateDef)
		{
			List<UpdateFileInfo> allFiles = new List<UpdateFileInfo>();
			// A file and destination matched by two definitions is copied once.
			HashSet<string> knownFiles = new HashSet<string>();
			foreach (var def in updateDef)
			{
				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("Prohledávám definici {0} => {1}", def.Source, def.Destination);
				}
				List<UpdateFileInfo> nextPartFiles = FindFiles(sourceDirectory, def);
				foreach (UpdateFileInfo file in nextPartFiles)
				{
					if (knownFiles.Add(file.FullName + "-" + file.Destination))
					{
						allFiles.Add(file);
					}
				}
			}
			return allFiles;
		}

		/// <summary>
		/// Prohledá zdrojový adresář na základě definice <c>def</c>.
		/// </summary>
		/// <param name="sourceDirectory">zdrojový adresář</param>
		/// <param name="def">definice hledaných souborů</param>
		/// <returns>nalezené soubory</returns>
		public static List<UpdateFileInfo> FindFiles(string sourceDirectory, FileItemInfo def)
		{
			DirectoryInfo dir = new DirectoryInfo(sourceDirectory);
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("  Zdrojový adresář {0}", dir.FullName);
			}
			List<UpdateFileInfo> updateFiles = new List<UpdateFileInfo>();
			// Source is used as a search pattern, not a path, and subdirectories are not searched.
			// A source directory that does not exist throws DirectoryNotFoundException.
			FileInfo[] files = dir.GetFiles(def.Source, SearchOption.TopDirectoryOnly);
			foreach (FileInfo file in files)
			{
				UpdateFileInfo updFile = new UpdateFileInfo(file, def.Destination);
				updFile.IsAbsoluteDestination = def.AbsoluteDestination;
				updateFiles.Add(updFile);
				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("  - soubor {0} ({1}kB)", updFile.FullName, (updFile.Length/1024).ToString("#,##0"));
				}
			}
			return updateFiles;
		}

		/// <summary>
		/// Analyzuje soubory nalezené v <c>allUpdateFiles</c> a otestuje zda se změnili oproti
		/// stejným souborům v cílovém adresáři <c>destinationDirectory</c>
		/// </summary>
		/// <param name="destinationDirectory">cílový adresář</param>
		/// <param name="allUpdateFiles">nalezené zdrojové soubory</param>
		/// <returns>změněné soubory</returns>
		public static List<UpdateFileInfo> AnalyzeChangedFiles(string destinationDirectory, List<UpdateFileInfo> allUpdateFiles)
		{
			List<UpdateFileInfo> changedUpdateFiles = new List<UpdateFileInfo>();
			foreach (UpdateFileInfo ufi in allUpdateFiles)
			{
				bool added = false;
                string destFile;
                // Must stay in step with the path building in FileCopier.ReplaceFiles.
                if (ufi.IsAbsoluteDestination)
                {
                    if (!string.IsNullOrEmpty(ufi.Destination))
                    {
                        destFile = Path.Combine(ufi.Destination, ufi.FileInfo.Name);
                    }
                    else
                    {
                        destFile = ufi.FileInfo.FullName;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(ufi.Destination))
                    {
                        destFile = Path.Combine(Path.Combine(destinationDirectory, ufi.Destination), ufi.FileInfo.Name);
                    }
                    else
                    {
                        destFile = Path.Combine(destinationDirectory, ufi.FileInfo.Name);
                    }
                }

				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("Analýza zdrojového souboru {0} proti {1}", ufi.FileInfo.FullName, destFile);
				}
				if (!File.Exists(destFile))
				{
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("  - neexistuje v cílovém adresáři, provádí se importování");
					}
					changedUpdateFiles.Add(ufi);
					added = true;
				}
				else
				{
					FileInfo fiSrc = new FileInfo(ufi.FileInfo.FullName);
					FileInfo fiDest = new FileInfo(destFile);

					// Size and UTC modification time are compared, the time in either direction, so an
					// older source file also counts as changed. Content is not checked.
					if (fiSrc.Length != fiDest.Length || fiSrc.LastWriteTimeUtc != fiDest.LastWriteTimeUtc)
					{
						if (Logger.Log.IsDebugEnabled)
						{
							Logger.Log.DebugFormat("  - lze přepsat - liší se velikost nebo datum modifikace. Zdroj {0}, Cíl {1}", fiSrc.LastWriteTimeUtc, fiDest.LastWriteTimeUtc);
						}
						changedUpdateFiles.Add(ufi);
						added = true;
					}
				}
				if (!added)
				{
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("  - shodují se, nelze přepisovat ...");
					}
				}
			}
			return changedUpdateFiles;
		}
	}
}
