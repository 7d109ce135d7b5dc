/*
 * Updates the U7 client in place. TryUpdateClient validates the client executable path and stores
 * the client folder and its Update subfolder in clientPath and clientUpdatePath. It then fetches
 * the update package state, downloads its files into the Update folder and runs the updater
 * described by the definition file there. The download is retried up to three times when the
 * server data changed or the structure is obsolete; other failures end the call. The path fields
 * are overwritten by each call, and downloadUpdateData and installUpdate rely on initUpdatePaths
 * having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Files.Storage;
using ZalleTor.App.Core.Packages.Query;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.Core.Update;
using ZalleTor.Support.Actualizer;

namespace ZalleTor.App.Core.USevenUpdate
{
	/// <summary>
	/// Třída zajišťující aktualizace U7 klienta.
	/// </summary>
	public class ClientUpdater : AbstractUpdater
	{
		// Proměnná hledaná v souboru USevenGuiUpdate.xml pro své fixování - cesta k U7 klientovi.
		private const string VAR_CLIENT_PATH = "%CLIENT_PATH%";

		// definiční soubor pro inplace-update
		private const string UPDATE_DEFINITION_FILE = "USevenGuiUpdate.xml";

		/// <summary>
		/// Zajišťuje, že je U7 klient aktualizován.
		/// Proces spuštění aktualizace bude opakován nejvýše 3x.
		/// </summary>
		/// <param name="updatePackageId">ID aktualizačního balíčku U7 klienta.</param>
		/// <param name="clientExePath">Úplná cesta k souboru EXE U7 klienta.</param>
		/// <returns>True = aktualizace proběhla/není potřeba; False = došlo k chybě.</returns>
		public bool TryUpdateClient(Guid updatePackageId, string clientExePath, out string errorMessage)
		{
			if (Logger.Log.IsInfoEnabled)
				Logger.Log.Info("Zahajuji pokus o aktualizaci U7 klienta.");

			// An empty id is rejected before any path check or server work.
			if (updatePackageId == Guid.Empty)
			{
				if (Logger.Log.IsWarnEnabled)
					Logger.Log.Warn("    ID aktualizačního balíčku U7 klienta není definováno.");

				errorMessage = String.Format(ERROR_MESSAGE, "ID aktualizačního balíčku U7 klienta není definováno");
				return false;
			}

			try
			{
				// On failure validateClientPath has already filled errorMessage, so it is returned
				// as is.
				if (validateClientPath(clientExePath, out errorMessage))
					initUpdatePaths(clientExePath);
				else
					return false;

				ActualPackageState updatePackage;
				UpdateProvider updateProvider = new UpdateProvider();

				// Counts failed rounds. With 3, the download is tried at most three times, with
				// two ERROR_DELAY pauses between tries.
				int attempts = ATTEMPTS_COUNT;
				while (true)
				{
					try
					{
						// A missing or incomplete package state ends the call at once without
						// using the remaining attempts.
						if (!getActualVersion(updatePackageId, out updatePackage, updateProvider) || updatePackage == null || !updatePackage.IsComplete)
						{
							if (Logger.Log.IsWarnEnabled)
								Logger.Log.Warn("    Nepodařilo se stahnout definici aktualizačního balíčku U7 klienta.");

							errorMessage = String.Format(ERROR_MESSAGE, "Nepodařilo se stahnout definici aktualizačního balíčku.");
							return false;
						}

						try
						{
							downloadUpdateData(updatePackage, clientUpdatePath);
							break;
						}
						catch (StorageException ex)
						{
							switch (ex.Reason)
							{
								// When the downloaded definition or files no longer match, the
								// server is queried again. Only a changed server state makes the
								// failure retryable, and the next round fetches the new version
								// through getActualVersion.
								case StorageExceptionTypeEnum.DefinitionNotFits:
								case StorageExceptionTypeEnum.FilesNotFit:
									if (refreshPackageState(updatePackage, clientUpdatePath))
									{
										if (Logger.Log.IsWarnEnabled)
											Logger.Log.Warn("  Při přípravě na aktualizaci U7 klienta došlo na serveru k aktualizaci instalačních dat. Pokusím se opakovat aktualizaci.");

										errorMessage = String.Format(ERROR_MESSAGE, "Při přípravě na aktualizaci U7 klienta došlo na serveru k aktualizaci instalačních dat");
									}
									else
									{
										errorMessage = String.Format(ERROR_MESSAGE, ex.Message);
										if (Logger.Log.IsWarnEnabled)
											Logger.Log.Warn("  " + errorMessage);

										return false;
									}
									break;

								case ZalleTor.App.Core.Files.Storage.StorageExceptionTypeEnum.StorageSpaceError:
									errorMessage = String.Format(ERROR_MESSAGE, ex.Message);
									if (Logger.Log.IsWarnEnabled)
										Logger.Log.Warn("  " + errorMessage);

									return false;
									
								case ZalleTor.App.Core.Files.Storage.StorageExceptionTypeEnum.DefinitionError:
									errorMessage = String.Format(ERROR_MESSAGE, ex.Message);
									if (Logger.Log.IsWarnEnabled)
										Logger.Log.Warn("  " + errorMessage);

									return false;

								default:
									errorMessage = String.Format(ERROR_MESSAGE, ex.Message);
									if (Logger.Log.IsWarnEnabled)
										Logger.Log.Warn("  " + errorMessage);
									return false;
							}
						}
					}
					catch (ObsoleteStructureException)
					{
						// A new version is being prepared on the server, so this round counts as a
						// retryable failure.
						if (Logger.Log.IsWarnEnabled)
							Logger.Log.Warn("  Nepodařilo se stahnout definici aktualizačního balíčku. Na serveru se připravuje nová verze aplikace.");

						errorMessage = String.Format(ERROR_MESSAGE, "Nepodařilo se stahnout definici aktualizačního balíčku.\r\nNa serveru se připravuje nová verze aplikace.");
					}

					// Reached only by retryable failures. If no attempt remains, errorMessage
					// keeps the last failure's text.
					attempts--;
					if (attempts <= 0)
						return false;
					else
					{
						Thread.Sleep(ERROR_DELAY);
						continue;
					}
				}

				// Cleared so a message from an earlier failed round is not reported after a
				// successful download.
				errorMessage = null;
				return installUpdate();
			}
			catch (Exception exUpdate)
			{
				// Any other exception, including one from installation, becomes a false result
				// carrying the full exception text.
				if (Logger.Log.IsWarnEnabled)
					Logger.Log.WarnFormat(ERROR_MESSAGE, exUpdate.ToString());

				errorMessage = String.Format(ERROR_MESSAGE, exUpdate);
				return false;
			}
			finally
			{
				if (Logger.Log.IsInfoEnabled)
					Logger.Log.Info("Ukončuji pokus o aktualizaci U7 klienta.");
			}
		}

		/// <summary>
		/// Zajišuje, že je instalační struktura verze deploymentu aktuální.
		/// </summary>
		private bool refreshPackageState(ActualPackageState expiredPackageState, string clientUpdatePath)
		{
			try
			{
				ActualPackageState actualState;
				// Queries the package state relative to the stale structure's compute time. The
				// method returns true only when the server's state differs; a failed query or a
				// null result gives false, which the caller treats as final.
				if (PackageQuerySender.ProceedQuery(expiredPackageState.PackageId,
					expiredPackageState.InstallStructure.ComputeTime, 10, out actualState) && actualState != null)
				{
					return !expiredPackageState.Equals(actualState);
				}
				else
					return false;
			}
			catch (ZalleTor.App.Base.Runtime.UnknownSecurityTokenException exToken)
			{
				// If the handler resolves the token problem, the whole check is repeated.
				if (ExceptionHandler.HandleUnknownSecurityTokenException(exToken))
					return refreshPackageState(expiredPackageState, clientUpdatePath);
				else
					return false;
			}
		}

		private void downloadUpdateData(ActualPackageState updatePackage, string destinationPath)
		{
			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug($"    downloadUpdateData(destinationPath: \"{destinationPath}\") - START");

			List<FileInstallItem> files = new List<FileInstallItem>();
			// Only file items matter here. When the structure has none, nothing is prepared.
			foreach (AbstractInstallItem installItem in updatePackage.InstallStructure.Items)
			{
				FileInstallItem fileItem = installItem as FileInstallItem;
				if (fileItem != null)
					files.Add(fileItem);
			}

			if (files.Count > 0)
			{
				StorageRequest storageRequest = new StorageRequest(updatePackage.InstallStructure, destinationPath, UserInfo.System, true);
				// Storage failures surface as StorageException, which TryUpdateClient sorts into
				// retryable and final cases.
				Storagekeeper.Instance.PrepareData(storageRequest);
			}

			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug($"    downloadUpdateData(destinationPath: \"{destinationPath}\") - END");
		}

		private bool installUpdate()
		{
			string updateDefinition = PathUtility.Combine(clientUpdatePath, UPDATE_DEFINITION_FILE);
			ZalleTor.Support.Actualizer.Updater updater = new ZalleTor.Support.Actualizer.Updater(updateDefinition, clientUpdatePath, clientPath);
			Dictionary<string, string> variables = new Dictionary<string, string>();
			variables.Add(VAR_CLIENT_PATH, clientPath);
			// Each %CLIENT_PATH% in the definition file is replaced by the client folder.
			updater.FixExternalVariables(variables);

			// No pending upgrade counts as success; otherwise only an InstallOk exit code does.
			if (updater.CheckUpgradeAvailable())
			{
				ExitCodes resultCode = updater.DoUpgrade();
				return resultCode == ExitCodes.InstallOk;
			}
			else
				return true;
		}

		public override bool CheckVersion()
		{
			return false;
		}

		#region Private

		private string clientPath;
		private string clientUpdatePath;
		private const string ERROR_MESSAGE = "Během pokusu o aktualizaci U7 klienta došlo k chybě: {0}";
		private const int ATTEMPTS_COUNT = 3;
		private const int ERROR_DELAY = 3333;
		private bool validateClientPath(string clientExePath, out string errorMessage)
		{
			// Messages from this check are not wrapped in ERROR_MESSAGE, unlike the other
			// failures.
			if (String.IsNullOrEmpty(clientExePath))
			{
				if (Logger.Log.IsWarnEnabled)
					Logger.Log.Warn("    Cesta k instalaci U7 klienta je prázdná.");

				errorMessage = "Cesta k instalaci U7 klienta je prázdná";
				return false;
			}

			if (!File.Exists(clientExePath))
			{
				if (Logger.Log.IsWarnEnabled)
					Logger.Log.Warn("    Cesta k instalaci U7 klienta není platná.");

				errorMessage = "Cesta k instalaci U7 klienta není platná";
				return false;
			}

			errorMessage = null;
			return true;
		}

		private void initUpdatePaths(string clientExePath)
		{
			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug($"    initUpdatePaths(clientExePath: \"{clientExePath}\") - START");

			// For example, C:\U7\Client.exe gives clientPath C:\U7, with the Update folder beneath
			// it as clientUpdatePath.
			clientPath = Path.GetDirectoryName(clientExePath);
			clientUpdatePath = PathUtility.Combine(clientPath, "Update");

			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug($"    initUpdatePaths(clientExePath: \"{clientExePath}\") - END");
		}
		#endregion
	}
}
