/*
 * Downloads a package's install files from a server, block by block, into the destination folder,
 * using one lock-guarded singleton that Init creates and Uninit clears. DownloadData handles one
 * request at a time under an instance lock. processRequest checks disk space, deletes any existing
 * target file and retries each file. downloadFile opens a server session with startDownload, pulls
 * blocks through downloadBlock, writes them at their offsets, reports to FileDownloadCache and
 * then stops the session. downloadBlock sleeps until nextDownloadTime, which is shared by all
 * blocks and files and is pushed forward by network errors and full-queue replies. The static
 * helpers send each server call to the update provider or the files provider, depending on
 * request.IsUpdate.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Security.Authentication;
using System.Threading;
using System.Runtime.Remoting;

using ZalleTor.App.ServerAPI.Files;

using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Files.Download
{
	/// <summary>
	/// Stahovač dat ze serveru.
	/// </summary>
	public sealed class Downloader
	{
		/// <summary>
		/// Synchronizační zámek pro jedináčka.
		/// </summary>
		private static Object singletonLock = new Object();

		/// <summary>
		/// Jedináček stahovače.
		/// </summary>
		private static Downloader instance;

		/// <summary>
		/// Instance stahovače.
		/// </summary>
		public static Downloader Instance
		{
			// Null before Init and after Uninit, so callers must check it.
			get { return instance; }
		}

		/// <summary>
		/// Inicializace stahovače.
		/// </summary>
		public static void Init()
		{
			// The lock ensures that concurrent Init calls create at most one instance; a later
			// Init does nothing.
			lock (singletonLock)
			{
				if (instance == null)
				{
					if (Logger.Log.IsInfoEnabled)
					{
						Logger.Log.Info("Inicializuji downloader.");
					}

					// Field initializers read ServiceRuntime.Configuration here, so the
					// configuration must be loaded before Init.
					instance = new Downloader();
				}
			}
		}

		/// <summary>
		/// Uvolnění stahovače.
		/// </summary>
		public static void Uninit()
		{
			lock (singletonLock)
			{
				if (instance != null)
				{
					if (Logger.Log.IsInfoEnabled)
					{
						Logger.Log.Info("Uvolňuji downloader.");
					}

					// Only the reference is cleared; a download already running on the old
					// instance continues under that instance's own lock.
					instance = null;
				}
			}
		}

		/// <summary>
		/// Okamžik před kterým nelze stahovat další blok.
		/// </summary>
		private DateTime nextDownloadTime = DateTime.MinValue;

		/// <summary>
		/// Zařízení pro měření rychlosti stahování.
		/// </summary>
		private SpeedMeter speedMeter = new SpeedMeter();

		/// <summary>
		/// Synchronizační zámek pro vlastní činnost stahovače.
		/// </summary>
		private Object downloadLock = new Object();

		/// <summary>
		/// Milisekundová prodleva při opakování neúspěchu při žádosti o zahájení stahování.
		/// </summary>
		private readonly int START_REPEAT_DELAY = ServiceRuntime.Configuration.Download.StartRepeatDelay * 1000;

		/// <summary>
		/// Maximální počet neúspěšných pokusů o stažení souboru.
		/// </summary>
		private readonly int FILE_ATTEMPTS_COUNT = ServiceRuntime.Configuration.Download.FileMaxAttemptsCount;

		/// <summary>
		/// Maximální počet neúspěšných pokusů o stažení bloku souboru.
		/// </summary>
		private readonly int BLOCK_ATTEMPTS_COUNT = ServiceRuntime.Configuration.Download.BlockMaxAttemptsCount;

		/// <summary>
		/// Doba v sekundách po kterou bude stahovač ve stavu uspání, pokud vrátí server v odpovědi
		/// stav signalizující zaplnění fronty.
		/// </summary>
		private readonly int FULL_QUEUE_DELAY = ServiceRuntime.Configuration.Download.FullQueueDelay;

		/// <summary>
		/// Doba v sekundách po kterou bude stahovač ve stavu uspání, pokud spojení se serverem nelze ihned navázat.
		/// </summary>
		private readonly int NETWORK_ERROR_DELAY = ServiceRuntime.Configuration.Download.NetworkErrorDelay;

		/// <summary>
		/// Výchozí velikost stahovaného bloku.
		/// </summary>
		private readonly int BLOCK_SIZE = ServiceRuntime.Configuration.Download.DefaultBlockSize;

		/// <summary>
		/// Konstruktor stahovače.
		/// </summary>
		private Downloader()
		{ }

		/// <summary>
		/// Zpracování požadavku na stahování dat.
		/// </summary>
		/// <param name="request">Data požadavku.</param>
		public void DownloadData(DownloadRequest request)
		{
			// A null request is ignored without an error.
			if (request != null)
			{
				// Requests are serialized because nextDownloadTime and speedMeter are shared
				// instance state.
				lock (this.downloadLock)
				{
					processRequest(request);
				}
			}
		}

		/// <summary>
		/// Zpracování požadavku.
		/// </summary>
		/// <param name="request">Požadavek.</param>
		private void processRequest(DownloadRequest request)
		{
			if (Logger.Log.IsInfoEnabled)
			{
				Logger.Log.Info("Zahajuji stahování dat pro balíček ID: " + request.PackageId);
			}

			// Throws before any existing file is deleted or any data is requested.
			if (!DiskSpaceUtility.TestDiskSpace(request))
			{
				throw new DownloadException("Na cílovém disku není dostatečný prostor pro stažení instalačních dat.",
					Files.Storage.StorageExceptionTypeEnum.StorageSpaceError);
			}

			// The statistics logged below cover this request only.
			this.speedMeter.Reset();
			
			FileInfo fileInfo;

			foreach (Base.Files.FileInstallItem packageFile in request.InstallFiles)
			{
				fileInfo = new FileInfo(PathUtility.Combine(request.DestinationPath, packageFile.RelativePath));
				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("Zpracovávám soubor \"{0}\".", fileInfo.Name);
				}

				if (fileInfo.Exists)
				{
					// Each file is downloaded from scratch. Refresh reloads the cached state of
					// the FileInfo that is reused below.
					fileInfo.Delete();
					fileInfo.Refresh();
				}

				// The loop condition runs FILE_ATTEMPTS_COUNT + 1 tries; a count of 2 checks 2, 1
				// and 0, giving three tries. If every try fails, the loop ends without an
				// exception and the next file is processed.
				int attempt = FILE_ATTEMPTS_COUNT;

				while (attempt-- >= 0)
				{
					// Returns false only for a TimeoutException or an ObjectDisposedException; any
					// other exception leaves this method and aborts the whole request.
					if (downloadFile(request, packageFile, fileInfo))
					{
						Packages.Installations.ServiceInstallerState.LogFileDownloaded(packageFile);
						break;
					}

					Packages.Installations.ServiceInstallerState.LogFileDownloadFailed();
				}
			}

			if (Logger.Log.IsInfoEnabled && speedMeter.DataLength > 0)
			{
				Logger.Log.InfoFormat("Během stahování dat pro balíček ID {0} bylo staženo: {1} bytů dat v čase {2}.\nPrůměrná rychlost: {3} Kbps.\nMinimální rychlost: {4} Kbps.\nMaximální rychlost: {5} Kbps.",
					request.PackageId, 
					speedMeter.DataLength.ToString("N"),
					speedMeter.DowloadTime,
					speedMeter.AvgSpeed.ToString("N"),
					speedMeter.MinSpeed.ToString("N"),
					speedMeter.MaxSpeed.ToString("N"));
			}

			if (Logger.Log.IsInfoEnabled)
			{
				Logger.Log.Info("Ukončuji stahování dat pro balíček ID: " + request.PackageId);
			}
		}

		/// <summary>
		/// Stáhne data souboru.
		/// </summary>
		/// <param name="request">Data požadavku.</param>
		/// <param name="packageFile">Prvek balíčku pro stahovaný soubor.</param>
		/// <param name="fileInfo">Informace o cílovém souboru.</param>
		/// <returns>Signalizaci o tom jestli byla operace úspěšná.</returns>
		private bool downloadFile(DownloadRequest request, Base.Files.FileInstallItem packageFile, FileInfo fileInfo)
		{
			// The server path is the request's source root joined with the same relative path used
			// for the local target.
			string sourceFilePath = PathUtility.Combine(request.SourcePath, packageFile.RelativePath);
			
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Zahajuji stahování souboru \"{0}\" ze zdroje \"{1}\".", fileInfo.FullName, sourceFilePath);
			}

			bool success = false;
			Guid sessionId;

			// Called outside the try, so if it throws, neither the cache commit nor the finally's
			// stopDownload runs here.
			startDownload(request, sourceFilePath, packageFile.Length, packageFile.LastWriteTime, out sessionId);
			
			FileStream fileStream = null;

			// Every path through the try below ends in CommitDownload(true) or
			// CommitDownload(false).
			FileDownloadCache.Instance.StartDownload(fileInfo.FullName, packageFile.Length);
			
			try
			{
				fileStream = fileInfo.Open(FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
			    try
			    {
			        // Preallocates the final length; a stream that cannot resize is still written
			        // block by block.
			        fileStream.SetLength(packageFile.Length);
			    }
                catch (NotSupportedException) { /* není podporováno */}

				long downloadedSize = 0;
				long blockStart = 0;
				int currentBlockSize = 0;

				while (true)
				{
					// Reset for every block because downloadBlock overwrites it with the number of
					// bytes actually received.
					currentBlockSize = BLOCK_SIZE;

					byte[] blockData = downloadBlock(request, sourceFilePath, blockStart, ref currentBlockSize, sessionId);

					downloadedSize += currentBlockSize;
					Packages.Installations.ServiceInstallerState.LogFileBlockDownloaded(currentBlockSize);

					// Checked before writing; a 100-byte file that receives two 64-byte blocks
					// reaches 128 and throws.
					if (downloadedSize > packageFile.Length)
					{
						throw new DownloadException(
							"Stažená data souboru svou velikostí přesahují předepsanou velikost souboru.",
							Files.Storage.StorageExceptionTypeEnum.DefinitionNotFits);
					}

					// Each block is written at its own offset in the preallocated file.
					fileStream.Position = blockStart;
					fileStream.Write(blockData, 0, currentBlockSize);

					// With a length of 100 and a block size of 64: the first block gives 64 bytes
					// and the next start is 64; the second gives 36, the total reaches 100 and the
					// loop ends. An empty file ends after one zero-length block.
					if (downloadedSize == packageFile.Length)
					{
						success = true;
						break;
					}

					blockStart = downloadedSize;
				}

				// The cache is told of success before the stream is flushed and closed.
				FileDownloadCache.Instance.CommitDownload(true);
				
				fileStream.Flush();
				fileStream.Close();
				fileStream = null;
			}
			catch (Exception ex)
			{
				// The partial data is truncated to zero length. If Open itself threw, fileStream
				// is still null, and the empty catch below absorbs that call too.
				FileDownloadCache.Instance.CommitDownload(false);
				
                try { fileStream.SetLength(0); }
                catch { /* someone could read data and didn't release stream */ }
				
                // Only these two exception types become a false result; any other exception is
                // rethrown after the finally runs.
                if (ex is ObjectDisposedException)
				{
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.Debug(
							String.Format("Chyba při zápisu do souboru \"{0}\".", fileInfo.FullName), ex);
					}
				}
				else if (ex is TimeoutException)
				{
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.Debug(
							"Vypršel požadavek na stažení souboru.", ex);
					}
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Close();
					fileStream = null;
				}

				// Runs for every outcome once startDownload has succeeded, so the server session
				// is always released here.
				stopDownload(sessionId, request.IsUpdate);
			}

			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Ukončuji stahování souboru \"{0}\" ze zdroje \"{1}\".", fileInfo.FullName, sourceFilePath);
			}

			return success;
		}

		/// <summary>
		/// Stáhne data bloku souboru.
		/// </summary>
		/// <param name="request">Data požadavku.</param>
		/// <param name="sourceFilePath">Plná cesta ke zdrojovému souboru.</param>
		/// <param name="blockStart">Začátek bloku.</param>
		/// <param name="blockSize">Velikost bloku.</param>
		/// <param name="sessionId">Identifikátor stahovacího cyklu.</param>
		/// <returns>Data bloku souboru.</returns>
		private byte[] downloadBlock(DownloadRequest request, string sourceFilePath,
			long blockStart, ref int blockSize, Guid sessionId)
		{
			byte[] blockData = null;
			// Update downloads get one try per block. Every continue below uses up an attempt,
			// including waits for a full queue and empty replies.
			int attempt = request.IsUpdate ? 1 : BLOCK_ATTEMPTS_COUNT;
		    DateTime dateStart, dateEnd;
		    double speed = 0;

			while (true)
			{
				// Starting from 3, the checks pass at 3, 2 and 1; the fourth sees 0 and throws a
				// TimeoutException, which downloadFile turns into a false result.
				if (attempt-- < 1)
				{
					throw new TimeoutException("Vypršel počet pokusů o stažení bloku souboru.");
				}

				// Because nextDownloadTime is an instance field, a delay set while fetching one
				// file also holds back the first block of the next.
				TimeSpan nextDownloadDelay = this.nextDownloadTime - DateTime.UtcNow;
				
				if (nextDownloadDelay > TimeSpan.Zero)
				{
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("Uspávám stahování bloku souboru \"{0}\", počátek: {1}, velikost: {2} B, {3}. pokus na {4} sekund.",
							sourceFilePath, blockStart, blockSize, BLOCK_ATTEMPTS_COUNT - attempt, nextDownloadDelay.TotalSeconds);
					}

					// Sleeps on the calling thread while it holds downloadLock, which blocks other
					// requests too.
					Thread.Sleep(nextDownloadDelay);
				}

				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("Zahajuji stahování bloku souboru \"{0}\", počátek: {1}, velikost: {2} B, {3}. pokus.",
						sourceFilePath, blockStart, blockSize, BLOCK_ATTEMPTS_COUNT - attempt);
				}

				try
				{
				    dateStart = DateTime.UtcNow;
					// Asks for blockSize bytes; the server may return fewer.
					FileDownloadStateEnum result = downloadBlock(sessionId, blockStart, blockSize, out blockData, request.IsUpdate);
                    dateEnd = DateTime.UtcNow;
				    // Commits after every reply, whatever its state, and before the state is
				    // examined; it is skipped only if the request threw.
				    commitBlock(sessionId, request.IsUpdate);

				    switch (result)
					{
						case FileDownloadStateEnum.Ok:
							if (blockData != null)
							{
								// Passed back through ref, so downloadFile advances by the bytes
								// received, not by the bytes requested.
								blockSize = blockData.Length;

								// pokud stahujeme prázdný soubor, není se smysl dostávat
								// do cyklu kdy se zjistuje disponibilita serveru zjišťováním
								// rychlosti stahování (dělení nulou)
								if (blockSize > 0)
								{
								    // Only the block request itself is timed, not the commit.
								    speed = this.speedMeter.Add(blockSize, dateEnd - dateStart);
									// getNextDownloadTime returns the current time, so a
									// successful block clears any pending delay.
									this.nextDownloadTime = getNextDownloadTime();
								}
							}
							else
							{
								// A null payload is retried at once and uses up an attempt.
								continue;
							}

							break;

						case FileDownloadStateEnum.FileChanged:
							throw new DownloadException(string.Format("Zdrojový soubor \"{0}\" byl během stahování změněn.", sourceFilePath),
								Files.Storage.StorageExceptionTypeEnum.DefinitionNotFits);

						case FileDownloadStateEnum.FileNotFound:
							throw new DownloadException(string.Format("Zdrojový soubor \"{0}\" na serveru neexistuje.", sourceFilePath),
								Files.Storage.StorageExceptionTypeEnum.DefinitionNotFits);

						case FileDownloadStateEnum.InvalidSession:
							// A TimeoutException makes downloadFile return false, so
							// processRequest can retry the file with a new session.
							throw new TimeoutException(string.Format("Požadavek \"{0}\" vypršel, nebo není platný.", sessionId));

						case FileDownloadStateEnum.WaitFullQueue:
							// The next attempt sleeps FULL_QUEUE_DELAY seconds in the delay check
							// at the top of the loop.
							this.nextDownloadTime = DateTime.UtcNow.AddSeconds(FULL_QUEUE_DELAY);
							continue;

						default:
							// Any unlisted state aborts the block, the file and the request.
							throw new NotImplementedException();
					}
				}
				catch (SocketException) 
				{
					// Socket, authentication and remoting failures all postpone the next attempt
					// by NETWORK_ERROR_DELAY seconds and retry.
					this.nextDownloadTime = DateTime.UtcNow.AddSeconds(NETWORK_ERROR_DELAY);
					
					if (Logger.Log.IsWarnEnabled)
					{
						Logger.Log.WarnFormat("Chyba spojení při stahování bloku souboru \"{0}\", zbývá {1} pokusů, další pokus bude proveden za {2}.",
							sourceFilePath, (attempt + 1), (this.nextDownloadTime - DateTime.UtcNow));
					}

					continue;
				}
				catch (IOException ex) 
				{
					// An IOException counts as a network error only when it wraps a
					// SocketException; any other IOException propagates without a retry.
					if (ex.InnerException is SocketException)
					{
						this.nextDownloadTime = DateTime.UtcNow.AddSeconds(NETWORK_ERROR_DELAY);
						
						if (Logger.Log.IsWarnEnabled)
						{
							Logger.Log.WarnFormat("Chyba spojení při stahování bloku souboru \"{0}\", zbývá {1} pokusů, další pokus bude proveden za {2}.",
								sourceFilePath, (attempt + 1), (this.nextDownloadTime - DateTime.UtcNow));
						}

						continue;
					}
				    
                    throw;
				}
                catch (AuthenticationException)
                {
                    this.nextDownloadTime = DateTime.UtcNow.AddSeconds(NETWORK_ERROR_DELAY);

                    if (Logger.Log.IsWarnEnabled)
                    {
                        Logger.Log.WarnFormat("Chyba spojení při stahování bloku souboru \"{0}\", zbývá {1} pokusů, další pokus bude proveden za {2}.",
                            sourceFilePath, (attempt + 1), (this.nextDownloadTime - DateTime.UtcNow));
                    }

                    continue;
                }
                catch (RemotingException)
                {
                    this.nextDownloadTime = DateTime.UtcNow.AddSeconds(NETWORK_ERROR_DELAY);

                    if (Logger.Log.IsWarnEnabled)
                    {
                        Logger.Log.WarnFormat("Chyba spojení při stahování bloku souboru \"{0}\", zbývá {1} pokusů, další pokus bude proveden za {2}.",
                            sourceFilePath, (attempt + 1), (this.nextDownloadTime - DateTime.UtcNow));
                    }

                    continue;
                }

				// Reached only after an Ok reply with non-null data.
				break;
			}


            if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Blok souboru \"{0}\", počátek: {1}, velikost: {2} B, byl stažen na {3}. pokus, průměrnou rychlostí {4} Kbps, v čase {5}.",
					 sourceFilePath, blockStart, blockData.Length.ToString("N"), BLOCK_ATTEMPTS_COUNT - attempt, speed.ToString("N"), (dateEnd - dateStart));
			}
                        
			return blockData;
		}
        
        /// <summary>
        /// Vygeneruje nový okamžik pro další stahování.
        /// </summary>
        /// <returns>Okamžik.</returns>
        private static DateTime getNextDownloadTime()
        {
            // Adds zero seconds, so successful blocks follow one another with no pause.
            return DateTime.UtcNow.AddSeconds(0);
        }

		/// <summary>
		/// Inicializuje stahovací cyklus (stáhne základní informace o souboru).
		/// </summary>
		/// <param name="request">Parametry požadavku.</param>
		/// <param name="sourceFilePath">Plná cesta ke zdrojovému souboru.</param>
		/// <param name="expectedFileSize">Velikost zdrojového souboru.</param>
		/// <param name="expectedLastWriteTime">Datum posledního zápisu do zdrojového souboru.</param>
		/// <param name="sessionId">Ticket stahovacího cyklu.</param>
		private void startDownload(DownloadRequest request, string sourceFilePath,
			long expectedFileSize, DateTime expectedLastWriteTime, out Guid sessionId)
		{
			long downloadFileSize = expectedFileSize;
			DateTime downloadLastWriteTime = expectedLastWriteTime;

			// Guid.Empty means "no session yet"; if the server returns an empty id without
			// throwing, the request is repeated at once.
			sessionId = Guid.Empty;

			// pokus o získání ticketu stahování
			while (sessionId == Guid.Empty)
			{
				try
				{
					// The ref values are overwritten with the server's file size and last write
					// time, which are checked after the loop.
					sessionId = startDownload(sourceFilePath, ref downloadFileSize, ref downloadLastWriteTime, request.IsUpdate);
				}
				catch (SocketException)
				{
					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("Chyba spojení při žádosti o stažení souboru \"{0}\", požadavek bude opakován.", sourceFilePath);
					}

					// Connection failures are retried with no limit, pausing START_REPEAT_DELAY
					// milliseconds each time.
					Thread.Sleep(START_REPEAT_DELAY);
					continue;
				}
				catch (FileNotFoundException)
				{
					// Caught before IOException, because FileNotFoundException derives from it and
					// would otherwise be treated as a generic IOException.
					throw new DownloadException(
						string.Format("Zdrojový soubor \"{0}\" na serveru neexistuje.", sourceFilePath),
						Files.Storage.StorageExceptionTypeEnum.DefinitionNotFits);
				}
				catch (IOException ex)
				{
					if (ex.InnerException is SocketException)
					{
						if (Logger.Log.IsDebugEnabled)
						{
							Logger.Log.DebugFormat("Chyba spojení při žádosti o stažení souboru \"{0}\", požadavek bude opakován.", sourceFilePath);
						}

						Thread.Sleep(START_REPEAT_DELAY);
						continue;
					}
					
                    throw;
				}
                catch (AuthenticationException)
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("Chyba spojení při žádosti o stažení souboru \"{0}\", požadavek bude opakován.", sourceFilePath);
                    }

                    Thread.Sleep(START_REPEAT_DELAY);
                    continue;
                }
                catch (RemotingException)
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("Chyba spojení při žádosti o stažení souboru \"{0}\", požadavek bude opakován.", sourceFilePath);
                    }

                    Thread.Sleep(START_REPEAT_DELAY);
                    continue;
                }
			}

			// validace dat
			if (expectedFileSize != downloadFileSize)
			{
				// Stops the session here because the caller's finally only covers code after
				// startDownload.
				stopDownload(sessionId, request.IsUpdate);

				throw new DownloadException(
					string.Format("Velikost zdrojového souboru \"{0}\" na serveru neodpovídá požadavkům ({1} vs {2}).", 
					sourceFilePath, downloadFileSize, expectedFileSize),
					Files.Storage.StorageExceptionTypeEnum.DefinitionNotFits);
			}

			// Compared through CompareUtility rather than with ==, so equality follows that
			// helper's rule.
			if (!CompareUtility.EqualsDateTimes(expectedLastWriteTime, downloadLastWriteTime))
			{
				stopDownload(sessionId, request.IsUpdate);

				throw new DownloadException(
					string.Format("Datum posledního zápisu zdrojového souboru \"{0}\" na serveru neodpovídá požadavkům ({1} vs {2}).",
					sourceFilePath, downloadLastWriteTime, expectedLastWriteTime),
					Files.Storage.StorageExceptionTypeEnum.DefinitionNotFits);
			}
		}

		#region Private staticke metody nastavujici vhodny provider

		/// <summary>
		/// Sends the session request to UpdateProvider for updates and to FilesProvider otherwise;
		/// each helper below branches the same way.
		/// </summary>
		private static Guid startDownload(string sourceFilePath, ref long serverFileSize,
			ref DateTime serverLastWriteTime, bool isUpdate)
		{
			Guid sessionId;

			if (isUpdate)
			{
				sessionId = Update.UpdateProvider.GetInstance().StartDownload(sourceFilePath, ref serverFileSize, ref serverLastWriteTime);
			}
			else
			{
				sessionId = FilesProvider.GetInstance().StartDownload(sourceFilePath, ref serverFileSize, ref serverLastWriteTime);
			}

			return sessionId;
		}

		/// <summary>
		/// Returns the server's state and hands the payload back through blockData.
		/// </summary>
		private static FileDownloadStateEnum downloadBlock(Guid sessionId, long blockStart,
			int blockSize, out byte[] blockData, bool isUpdate)
		{
			FileDownloadStateEnum downloadState;

			if (isUpdate)
			{
				downloadState = Update.UpdateProvider.GetInstance().Download(sessionId, blockStart, blockSize, out blockData);
			}
			else
			{
				downloadState = FilesProvider.GetInstance().Download(sessionId, blockStart, blockSize, out blockData);
			}

			return downloadState;
		}

		/// <summary>
		/// Confirms to the chosen provider that the last block reply was received.
		/// </summary>
		private static void commitBlock(Guid sessionId, bool isUpdate)
		{
			if (isUpdate)
			{
				Update.UpdateProvider.GetInstance().CommitBlock(sessionId);
			}
			else
			{
				FilesProvider.GetInstance().CommitBlock(sessionId);
			}
		}

		/// <summary>
		/// Releases the session on the same provider that opened it.
		/// </summary>
		private static void stopDownload(Guid sessionId, bool isUpdate)
		{
			if (isUpdate)
			{
				Update.UpdateProvider.GetInstance().StopDownload(sessionId);
			}
			else
			{
				FilesProvider.GetInstance().StopDownload(sessionId);
			}
		}

		#endregion
	}
}
