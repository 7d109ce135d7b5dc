/*
 * Keeps a package's files on disk in line with its install definition, and removes them again.
 * Init and Uninit create and drop a single process-wide instance under a lock; Instance is null
 * before Init and after Uninit. PrepareData creates the directory tree and checks each existing
 * file by length and MD5. It downloads only the mismatching files through Downloader, into the
 * destination or an alternative path, and then checks those files again. DeleteData removes the
 * listed files, then the listed directories, then the destination itself if it has become empty.
 */
using Microsoft.Win32;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Files.Download;
using System.ServiceProcess;
using ZalleTor.App.Core.Packages.Installations;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Files.Storage
{
    public sealed class Storagekeeper
    {
        private static object singletonLock = new Object();

        /// <summary>
        /// Written only inside the lock in Init and Uninit; the getter reads it without locking.
        /// </summary>
        private static Storagekeeper instance;

        public static Storagekeeper Instance
        {
            get
            {
                return instance;
            }
        }

        public static void Init()
        {
            lock (singletonLock)
            {
                // Repeated Init calls keep the first instance.
                if (instance == null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Inicializuji správce úložiště balíčků.");
                    }
                    
                   instance = new Storagekeeper();
                }
            }
        }

        public static void Uninit()
        {
            lock (singletonLock)
            {
                if (instance != null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Uvolňuji správce úložiště balíčků.");
                    }

                    instance = null;
                }
            }
        }

        private Storagekeeper()
        {
        }

        /// <summary>
        /// A null request returns false rather than throwing. I/O, security, argument and access
        /// errors during preparation also end as false.
        /// </summary>
        public bool PrepareData(StorageRequest request)
        {
            if(request != null) {
                return this.prepareData(request);
            } else {
                return false;
            }
        }
        
        public void DeleteData(StorageRequest request)
        {
            if(request != null) {
                deleteData(request);
            }
        }

		/// <summary>
		/// Returns true only when every listed file matches its expected length and MD5 after any
		/// download; a file that still differs ends in a FilesNotFit StorageException. The catch
		/// turns IOException, SecurityException, ArgumentException and UnauthorizedAccessException
		/// into false and rethrows every other exception. A StorageException therefore reaches the
		/// caller unless it derives from one of those four types. The finally logs the end in every
		/// case.
		/// </summary>
		private bool prepareData(StorageRequest request)
        {
            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.Info("Zahajuji zpracování požadavku na data balíčku ID: " + request.PackageId);
            }

            try
            {
                if (PathUtility.ContainsInvalidPathChars(request.DestinationPath))
                {
                    string msg = string.Format("Cesta \"{0}\" pro uložení dat balíčku ID: \"{1}\" obsahuje nepovolené znaky.", request.DestinationPath, request.PackageId);

                    if (Logger.Log.IsDebugEnabled) 
                    {
                        Logger.Log.Debug(msg);
                    }

                    throw new StorageException(msg, StorageExceptionTypeEnum.DefinitionError);
                }

                if (!Directory.Exists(request.DestinationPath))
                {
                    Directory.CreateDirectory(request.DestinationPath);
                }			

                // Vytvoreni struktury
                foreach (DirectoryInstallItem packageDirectory in request.InstallDirectories)
                {
                    // Each listed directory is created if missing and given the definition's
                    // timestamps and attributes. An invalid combined path stops the whole request
                    // with a DefinitionError.
                    prepareDirectory(packageDirectory, request.DestinationPath);
                }

                // Příprava souborů
                List<FileInstallItem> filesToDownload = new List<FileInstallItem>();
                foreach (FileInstallItem file in request.InstallFiles)
                {
                    // Missing files, and existing ones with a different length or MD5, are
                    // collected into filesToDownload. Matching files only get their timestamps and
                    // attributes set.
                    prepareFile(file, request.DestinationPath, ref filesToDownload);
                }

                ServiceInstallerState.LogStartDownload(request.InstallFiles, filesToDownload);

                List<FileInstallItem> wrongFilesAfterDownload = new List<FileInstallItem>();
                if (filesToDownload.Count > 0)
                {
                    // The server-side checks and the download run only when something is missing,
                    // so a package already fully present makes no server calls.
                    this.checkServerDirectories(request);

					this.checkAlternativeDirectories(filesToDownload, request);

                    this.downloadFiles(request, filesToDownload);

					// Verification reads from where the download wrote: the alternative path when
					// one is set, otherwise the destination. Example: of three downloaded files,
					// one with a wrong MD5 lands in wrongFilesAfterDownload, and the request ends
					// with FilesNotFit.
					string filesDirectory = request.IsAlternativeDownloadPath ? request.AlternativeDownloadPath : request.DestinationPath;
					foreach (FileInstallItem file in filesToDownload)
                    {
                        prepareFile(file, filesDirectory, ref wrongFilesAfterDownload);
                    }
                }

                if (wrongFilesAfterDownload.Count == 0)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.InfoFormat("Požadavek na data balíčku \"{0}\" byl úspěšně zpracován.", request.PackageId);
                    }

                    return true;
                }
                string failureMessage = string.Format("Požadavek na data balíčku \"{0}\" nebyl úspěšně dokončen. Nepodařilo se zpracovat všechny soubory.", request.PackageId);

                if (Logger.Log.IsWarnEnabled)
                {
                    Logger.Log.Warn(failureMessage);
                }
                
                throw new StorageException(failureMessage, StorageExceptionTypeEnum.FilesNotFit);
			}
            catch (Exception ex)
            {
                // Only these four types count as an ordinary failure. For them, the full exception
                // goes to the debug log and a summary to the warning log.
                if (ex is IOException || ex is SecurityException || ex is ArgumentException || ex is UnauthorizedAccessException)
                {
                    if(Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.Debug(string.Format("Chyba během přípravy dat balíčku \"{0}\":", request.PackageId), ex);
                    }
                    if(Logger.Log.IsWarnEnabled)
                    {
                        Logger.Log.WarnFormat("Požadavek na data balíčku \"{0}\" nebyl úspěšně dokončen. Nepodařilo se zpracovat všechny soubory.", request.PackageId);
                    }

                    return false;
                }

                throw;
            }
            finally 
            {
                if (Logger.Log.IsInfoEnabled)
                {
                    Logger.Log.Info("Ukončuji zpracování požadavku na data balíčku ID: " + request.PackageId);
                }
            }
        }

        private void prepareDirectory(DirectoryInstallItem packageDirectory, string destinationPath)
        {
            string packageDirectoryPath = PathUtility.Combine(destinationPath, packageDirectory.RelativePath);
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Zpracovávám složku \"{0}\".", packageDirectoryPath);
            }

            if (PathUtility.ContainsInvalidPathChars(packageDirectoryPath))
            {
                string msg = string.Format("Cesta složky \"{0}\" obsahuje nepovolené znaky.", packageDirectoryPath);

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug(msg);
                }

                throw new StorageException(msg, StorageExceptionTypeEnum.DefinitionError);
            }

            DirectoryInfo directory = new DirectoryInfo(packageDirectoryPath);
            if (!directory.Exists)
            {
                directory.Create();
                // Without Refresh, the DirectoryInfo would keep the state cached before Create,
                // and the attribute and time reads that follow would see the directory as missing.
                directory.Refresh();
            }

            prepareFileSystemItem(packageDirectory, directory);

            if (directory.Attributes != packageDirectory.Attributes)
            {
                directory.Attributes = packageDirectory.Attributes;
            }

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Ukončuji zpracování složky \"{0}\".", packageDirectoryPath);
            }
        }

        /// <summary>
        /// Appends packageFile to wrongFiles when the file is absent or its length or MD5 differs
        /// from the definition. Length is compared first, so the MD5 is computed only when the
        /// sizes agree.
        /// </summary>
        private void prepareFile(FileInstallItem packageFile, string destinationPath, ref List<FileInstallItem> wrongFiles)
        {
            string filePath = PathUtility.Combine(destinationPath, packageFile.RelativePath);
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Zpracovávám soubor \"{0}\".", filePath);
            }

            if (PathUtility.ContainsInvalidPathChars(filePath))
            {
                string msg = string.Format("Cesta k souboru \"{0}\" obsahuje nepovolené znaky.", filePath);

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug(msg);
                }

                throw new StorageException(msg, StorageExceptionTypeEnum.DefinitionError);
            }

            FileInfo file = new FileInfo(filePath);
            if (file.Exists)
            {
                if (file.Length != packageFile.Length || packageFile.Md5 != MD5Utility.GetFileHash(file))
                {
                    // A mismatching file has its attributes reset to Normal, which also clears
                    // ReadOnly, so writing over it is not refused because of that flag.
                    file.Attributes = FileAttributes.Normal;
                    wrongFiles.Add(packageFile);
                }
                else
                {
                    prepareFileSystemItem(packageFile, file);
                }
            }
            else
            {
                wrongFiles.Add(packageFile);
            }

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Ukončuji zpracování souboru \"{0}\".", filePath);
            }
        }

        /// <summary>
        /// Timestamps are rewritten only when the creation or last-write time differs, as judged by
        /// CompareUtility.EqualsDateTimes. Attributes are applied afterwards, so a read-only flag
        /// from the definition is restored after the times are written. If the platform rejects
        /// time changes, only a debug message is logged and the attributes are still applied.
        /// </summary>
        private void prepareFileSystemItem(AbstractInstallItem installItem, FileSystemInfo fileSystemInfo)
        {
            try
            {
                if (!CompareUtility.EqualsDateTimes(fileSystemInfo.CreationTimeUtc, installItem.CreationTimeUtc) 
                    || !CompareUtility.EqualsDateTimes(fileSystemInfo.LastWriteTimeUtc, installItem.LastWriteTime))
				{
					// ReadOnly is cleared first because writing timestamps on a read-only item can
					// be refused.
					removeReadOnlyAttribute(fileSystemInfo);
					fileSystemInfo.CreationTimeUtc = installItem.CreationTimeUtc;
                    // A LastWriteTime of DateTime.MinValue is treated as absent and replaced by
                    // the current UTC time, so an unset value yields the moment of preparation.
                    if(installItem.LastWriteTime > DateTime.MinValue)
                    {
					    fileSystemInfo.LastWriteTimeUtc = installItem.LastWriteTime;
                    }
                    else
                    {
                        fileSystemInfo.LastWriteTimeUtc = DateTime.UtcNow;
                    }
				}
			}
			catch (PlatformNotSupportedException)
			{
				if (Logger.Log.IsDebugEnabled)
                {
					Logger.Log.Debug("Změna času souboru není v systému podporována.");
				}
			}

            if (fileSystemInfo.Attributes != installItem.Attributes)
            {
                fileSystemInfo.Attributes = installItem.Attributes;
            }
        }

        private void removeReadOnlyAttribute(FileSystemInfo fileSystemInfo)
        {
            // Zrušení atributu pouze pro čtení
            fileSystemInfo.Attributes = (fileSystemInfo.Attributes & ~FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Skipped for updates and when the definition lists no directories. Otherwise it maps each
        /// directory's source-side path to its expected last-write time, a repeated path keeping
        /// the last value, and lets FilesProvider compare them. A false answer means the source
        /// tree has changed and aborts with DefinitionNotFits before any download.
        /// </summary>
        private void checkServerDirectories(StorageRequest request)
        {
            if (request.InstallDirectories.Count > 0 && !request.IsUpdate)
            {
                Dictionary<string, DateTime> directories = new Dictionary<string, DateTime>();
                foreach (DirectoryInstallItem directoryItem in request.InstallDirectories)
                {
                    directories[PathUtility.Combine(request.SourcePath, directoryItem.RelativePath)] = directoryItem.LastWriteTime;
                }

                if (!FilesProvider.GetInstance().CheckDirectories(directories))
                {
                    throw new StorageException("Stuktura instalačních dat se během přípravy změnila.", StorageExceptionTypeEnum.DefinitionNotFits);
                }
            }
        }

        private void downloadFiles(StorageRequest request, List<FileInstallItem> filesToDownload)
        {
			// Only the files that failed verification are passed on, and they go to the
			// alternative path when one is set. The DownloadRequest constructor rejects a null or
			// blank destination here.
			string destinationPath = request.IsAlternativeDownloadPath ? request.AlternativeDownloadPath : request.DestinationPath;
			DownloadRequest downloadRequest = new DownloadRequest(request.PackageId, filesToDownload, request.SourcePath, destinationPath, request.User, request.IsUpdate);
            Downloader.Instance.DownloadData(downloadRequest);
        }

		/// <summary>
		/// Recreates, under the alternative path, only the directories that directly contain a file
		/// to download. Each file's relative path is cut at its last separator, so "bin" +
		/// separator + "a.dll" yields "bin", and the directory item with exactly that relative path
		/// is chosen. Files without a separator sit in the root and need no directory. The HashSet
		/// keeps each directory from being prepared twice, and DirectoryInfo.Create also builds any
		/// missing parents.
		/// </summary>
		private void checkAlternativeDirectories(List<FileInstallItem> filesToDownload, StorageRequest request)
		{
			if(request.IsAlternativeDownloadPath)
			{
				HashSet<DirectoryInstallItem> directories = new HashSet<DirectoryInstallItem>();
				if(!Directory.Exists(request.AlternativeDownloadPath)) {
					Directory.CreateDirectory(request.AlternativeDownloadPath);
				}

				foreach(FileInstallItem file in filesToDownload)
				{
					int lastPathDelimIndex = file.RelativePath.LastIndexOf(PathUtility.DIRECTORY_SEPARATOR);
					if(lastPathDelimIndex > -1)
					{
						string relPath = file.RelativePath.Remove(lastPathDelimIndex);

						foreach(DirectoryInstallItem dir in request.InstallDirectories)
						{
							if(dir.RelativePath.Equals(relPath) && !directories.Contains(dir))
							{
								directories.Add(dir);
								break;
							}
						}
					}
				}

				foreach(DirectoryInstallItem dir in directories)
				{
					prepareDirectory(dir, request.AlternativeDownloadPath);
				}
			}
		}

        /// <summary>
        /// Deletes in three passes: the listed files, then the listed directories with their
        /// contents, then the destination itself only if it has no entries left. Each deletion is
        /// wrapped on its own, so a failure is logged as a warning and the rest still run. filePath
        /// and directoryPath start empty so the warning has a value even when Combine throws.
        /// </summary>
        private void deleteData(StorageRequest request)
        {
            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.Info("Zahajuji odstraňování dat balíčku ID: " + request.PackageId);
            }

            // Odstraní vsechny soubory ke stazeni
            foreach (FileInstallItem packageFile in request.InstallFiles)
            {
                string filePath = string.Empty;

                try
                {
                    filePath = PathUtility.Combine(request.DestinationPath, packageFile.RelativePath);
                    deleteFile(filePath);
                }
                catch (Exception ex)
                {
                    if (Logger.Log.IsWarnEnabled)
                    {
                        Logger.Log.Warn(string.Format("Chyba při mazání souboru \"{0}\":", filePath), ex);
                    }
                }
            }

            // Odstraní adresare ke stazeni
            foreach (DirectoryInstallItem packageDirectory in request.InstallDirectories)
            {
                string directoryPath = string.Empty;

                try
                {
                    directoryPath = PathUtility.Combine(request.DestinationPath, packageDirectory.RelativePath);
                    deleteDirectory(directoryPath);
                }
                catch (Exception ex)
                {
                    if (Logger.Log.IsWarnEnabled)
                    {
                        Logger.Log.Warn(string.Format("Chyba při mazání složky \"{0}\":", directoryPath), ex);
                    }
                }
            }

            // Odstraní z cesty pokud nema zadny poddadresar
            try
            {
                // Entries not listed by the package keep the destination in place. If the
                // destination is missing, GetFileSystemEntries throws, and the catch below logs
                // it.
                if (Directory.GetFileSystemEntries(request.DestinationPath).Length == 0)
                {
                    deleteDirectory(request.DestinationPath);
                }
            }
            catch (Exception ex)
            {
                if (Logger.Log.IsWarnEnabled)
                {
                    Logger.Log.Warn(string.Format("Chyba při mazání složky \"{0}\":", request.DestinationPath), ex);
                }
            }

            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.Info("Ukončuji odstraňování dat balíčku ID: " + request.PackageId);
            }
        }

        /// <summary>
        /// A missing file is ignored. ReadOnly is cleared first because FileInfo.Delete refuses
        /// read-only files.
        /// </summary>
        private void deleteFile(string filePath)
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("deleteFile(filePath = \"{0}\")", filePath);
            }

            if (File.Exists(filePath))
            {
                if (Logger.Log.IsInfoEnabled)
                {
                    Logger.Log.InfoFormat("  Mažu soubor: \"{0}\"", filePath);
                }

                FileInfo packFile = new FileInfo(filePath);
                
                removeReadOnlyAttribute(packFile);
                
                packFile.Delete();
            }            
        }

        /// <summary>
        /// Deletes recursively; the ReadOnly flag is cleared only on the directory itself, not on
        /// its contents.
        /// </summary>
        private void deleteDirectory(string dirPath)
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("deleteDirectory(dirPath = \"{0}\")", dirPath);
            }

            if (Directory.Exists(dirPath))
            {
                if (Logger.Log.IsInfoEnabled)
                {
                    Logger.Log.InfoFormat("  Mažu složku: \"{0}\"", dirPath);
                }

                DirectoryInfo packDir = new DirectoryInfo(dirPath);
                
                removeReadOnlyAttribute(packDir);
                
                packDir.Delete(true);
            }
        }
    }
}
