using System;
using System.IO;
using System.Collections.Generic;

using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Base.Files {

	public class FileStructureReader {

		/// <summary>
		/// Metoda, která načítá strukturu instalace.
		/// </summary>
		/// <param name="path">Cesta k souboru či directory, ze kterého se načítá struktura.</param>
		/// <param name="computeMd5">Indikace, zda se má počítat MD5.</param>
		/// <returns>Instalační struktura souboru či directory.</returns>
		public InstallStructure GetInstallStructure(String path, bool computeMd5) {
			// A null prefix means nothing exists at the path. This is the existence check for the
			// whole method.
			String relativePathPrefix = AnalyzeRelativePathPrefix(path);

			if (relativePathPrefix == null)
				return null;		// Soubor/directory neexistuje.

			InstallStructure installStructure = new InstallStructure();
			installStructure.SourcePath = path;

			// analýza typu - jestli soubor nebo directory
			if (Directory.Exists(path)) {
				DirectoryInfo directoryInfo = new DirectoryInfo(path);

				// The top-level directory itself is not added as an item, only its contents.
				// Top-level files pass the delete-pattern filter in processFileSystemInfo.
				foreach (FileSystemInfo fileSystemInfo in directoryInfo.GetFileSystemInfos()) {
					processFileSystemInfo(fileSystemInfo, relativePathPrefix, installStructure, computeMd5);
				}
			} else if (File.Exists(path)) {
				FileInfo fileInfo = new FileInfo(path);
				this.processFile(fileInfo, relativePathPrefix, installStructure, computeMd5);
			}

			return installStructure;
		}

		/// <summary>
		/// Metoda, která vrací relativní prefix pro výpočet relativních cest.
		/// </summary>
		/// <param name="path">Path</param>
		/// <returns>Prefix pro výpočet.</returns>
		public static String AnalyzeRelativePathPrefix(String path) {
			DirectoryInfo parentDirectory;

			// analýza typu - jestli soubor nebo directory
			if (Directory.Exists(path))
				parentDirectory = new DirectoryInfo(path);
			else if (File.Exists(path))
				parentDirectory = new FileInfo(path).Directory;	// získá se directory souboru
			else
				return null;	// na zadané cestě není nic

			String relativePathPrefix = parentDirectory.FullName;

			// Strips a trailing separator so relative paths can be cut uniformly, e.g. a root
			// "C:\" becomes "C:".
			if (relativePathPrefix.EndsWith(PathUtility.DIRECTORY_SEPARATOR))
				relativePathPrefix = relativePathPrefix.Remove(relativePathPrefix.Length - PathUtility.DIRECTORY_SEPARATOR.Length, PathUtility.DIRECTORY_SEPARATOR.Length);

			return relativePathPrefix;
		}

		/// <summary>
		/// Metoda, která nalezne nejpozdější čas modifikace v balíčku.
		/// </summary>
		/// <param name="path">Cesta k souboru či directory, ve které se má datum změny nalézt.</param>
		/// <param name="lastName">Jméno posledního změněného souboru/directory, pokud bylo nalezeno.</param>
		/// <returns>Čas poslední změny, nebo null pokud nebyla změna nalezena.</returns>
		public DateTime? FindLastChange(String path, out String lastName) {
			// Walks every subdirectory breadth-first. Only a strictly newer time replaces the
			// current one. For a single file, lastName stays null. For a missing path, null is
			// returned.
			DateTime? lastWriteTime = null;
			lastName = null;

			// analýza typu - jestli soubor nebo directory
			if (Directory.Exists(path)) {
				DirectoryInfo parentDirectory = new DirectoryInfo(path);

				// do proměnné queue se poté ukládají directory, které jsou třeba zanalyzovat
				Queue<DirectoryInfo> queue = new Queue<DirectoryInfo>();
				queue.Enqueue(parentDirectory);

				lastWriteTime = parentDirectory.LastWriteTime;
				lastName = parentDirectory.FullName;

				while (queue.Count > 0) {
					DirectoryInfo tmpDirectory = queue.Dequeue();

					if (tmpDirectory.LastWriteTime > lastWriteTime) {
						lastWriteTime = tmpDirectory.LastWriteTime;
						lastName = tmpDirectory.FullName;
					}

					foreach (DirectoryInfo childDirectoryInfo in tmpDirectory.GetDirectories()) {
						queue.Enqueue(childDirectoryInfo);
					}

					foreach (FileInfo fileInfo in tmpDirectory.GetFiles()) {
						if (fileInfo.LastWriteTime > lastWriteTime) {
							lastName = fileInfo.FullName;
							lastWriteTime = fileInfo.LastWriteTime;
						}
					}
				}
			} else if (File.Exists(path)) {
				FileInfo fileInfo = new FileInfo(path);
				lastWriteTime = fileInfo.LastWriteTime;
			}

			return lastWriteTime;
		}

		/// <summary>
		/// Metoda určuje typ Filesystem info - directory nebo soubor.
		/// </summary>
		private void processFileSystemInfo(FileSystemInfo fileSystemInfo, string relativePathPrefix, InstallStructure installStructure, bool computeMd5) {
            if (fileSystemInfo is DirectoryInfo) {
                this.processDirectory((DirectoryInfo)fileSystemInfo, relativePathPrefix, installStructure, computeMd5);
            } else if (fileSystemInfo is FileInfo) {
                FileInfo finfo = (FileInfo)fileSystemInfo;

                // Extension is the text from the last dot, so "a.txt.$delete$" has ".$delete$".
                // The comparison ignores case.
                if (!finfo.Extension.ToLower().Contains(CommonConstants.FILE_DELETE_EXTENSION_PATTERN))
                    this.processFile((FileInfo)fileSystemInfo, relativePathPrefix, installStructure, computeMd5);
            }
		}	// end processFileSystemInfo

		/// <summary>
		/// Metoda zpracuje directory.
		/// </summary>
		private void processDirectory(DirectoryInfo directoryInfo, string relativePathPrefix, InstallStructure installStructure, bool computeMd5) {
			DirectoryInstallItem installItem = new DirectoryInstallItem(directoryInfo, relativePathPrefix);
			installStructure.Items.Add(installItem);

			// zprac. child FSI
			FileSystemInfo[] fileSystemInfoArray = directoryInfo.GetFileSystemInfos();
			foreach (FileSystemInfo tmpFileSystemInfo in fileSystemInfoArray) {
				DirectoryInfo tmpDirectoryInfo = tmpFileSystemInfo as DirectoryInfo;
				// Exists skips entries removed between listing and processing. Recursion depth
				// follows directory depth.
				if (tmpDirectoryInfo != null && tmpDirectoryInfo.Exists) {
					this.processDirectory(tmpDirectoryInfo, relativePathPrefix, installStructure, computeMd5);
				} else {
					FileInfo tmpFileInfo = tmpFileSystemInfo as FileInfo;
					if (tmpFileInfo != null && tmpFileInfo.Exists && !tmpFileInfo.Extension.ToLower().Contains(CommonConstants.FILE_DELETE_EXTENSION_PATTERN)) {
						this.processFile(tmpFileInfo, relativePathPrefix, installStructure, computeMd5);
					}
				}
			}	// end foreach

		}	// processDirectory


		/// <summary>
		/// Metoda zpracuje soubor.
		/// </summary>
		private void processFile(FileInfo fileInfo, string relativePathPrefix, InstallStructure installStructure, bool computeMd5) {
			FileInstallItem installItem = new FileInstallItem(fileInfo, relativePathPrefix);

			// An MD5 failure is logged at debug level and leaves Md5 null, so one unreadable file
			// does not abort the scan.
			if (computeMd5) {
				try {
					installItem.Md5 = MD5Utility.GetFileHash(fileInfo);
				} catch (Exception ex) {
                    if (Logger.Log.IsDebugEnabled) Logger.Log.Debug("Chyba při načítání informací o souboru balíčku!", ex);
					installItem.Md5 = null;
				}
			}

			installStructure.Items.Add(installItem);
		}	// end processFile

	}	// end class FileStructureReader

}	// end namespace
