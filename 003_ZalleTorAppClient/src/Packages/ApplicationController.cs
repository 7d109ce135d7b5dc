/*
 * Static client-side handlers for running, refreshing, installing, reinstalling and uninstalling
 * packages. Every handler first checks AgentGuiRuntime's connection state. Only
 * DisconnectedFromService stops it, with a warning or offline dialog, before any service call is
 * made. Otherwise it asks ServiceProvider for an ApplicationStateEnum and turns that state into a
 * dialog, a notification, a launch through ApplicationLauncher, or a dependency prompt built by
 * PrepareDependencyQuestion. The install-type handlers then ask PackageCache to refresh the
 * package. PrepareDependencyQuestion is public and is also used by ApplicationLauncher when it
 * offers a reinstall.
 */
using System;
using System.Text;
using System.Security.Principal;
using System.ServiceModel;

using ZalleTor.App.Client.Applications;
using ZalleTor.App.Client.Packages.Applications;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.Client.Service;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.Base.Package;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.CoreAPI.Packages.Dependencies;
using System.Collections.Generic;

namespace ZalleTor.App.Client.Packages
{
    /// <summary>
    /// Has no instance state. Each call works only from the connection state, the PackageCache
    /// entry and the service reply it reads at that moment.
    /// </summary>
    public class ApplicationController
	{
		
		#region static methods
		#region Run()

		#region "run by id"

		/// <summary>
		/// Looks the package up in PackageCache by id, asks the service how it can be launched, and
		/// then acts on the returned state. That action is to launch, warn, report an error or
		/// prompt about dependencies. Nothing is returned; the outcome is shown to the user.
		/// </summary>
		public static void Run(Guid packageId)
		{
			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("Run() spuštěno, packageId = {0}", packageId);
			}

			// ServiceDisconnectedFromServer does not block here, so the request still goes to the
			// service when only the server link is down.
			if (AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.DisconnectedFromService)
			{
				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.DebugFormat("  jsem offline, nelze provest.");
				}

				Notifier.Instance.DisplayError("Aplikace", "Aplikace nelze spouštět!\r\nPřipojte se prosím k jádru agenta.");

				return;
			}

			
			// A null result sends control to the else branch below, which reports the missing
			// package using PackageCache.GetPackageName for the id.
			UserPackage package = PackageCache.Instance.GetPackage(packageId);

			if (package != null)
			{
				// The pre-install question is asked only for packages still in the Available
				// state; installed packages launch without it. A No answer to a QuestionYesNo
				// prompt returns before the service is contacted.
				if (package.State == UserPackageStateEnum.Available)
				{
					if (!DisplayPreInstallQuestion(package))
					{
						return;
					}
				}

				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.DebugFormat("  balíček naleze, volám službu ... packageName = {0}", package.Name);
				}

                // Both out values come from the service call below; dependenciesInfo is used only
                // in the UnmetDependencies case.
                PackageDependenciesInfo dependenciesInfo;
                // Volani sluzby
                ApplicationLaunchInfo launchInfo;

				try
				{
					// The service fills both out values. launchInfo is read in the Ready and
					// ObsoletePackage cases; dependenciesInfo is read in the UnmetDependencies
					// case.
					ApplicationStateEnum launchState = ServiceProvider.GetApplicationLaunchInfo(packageId, out launchInfo, out dependenciesInfo);

					if (Logger.Log.IsDebugEnabled) 
					{
						Logger.Log.DebugFormat("  launchState = {0}", launchState);
					}

					switch (launchState)
					{
						// ApplicationLauncher catches its own launch failures, logs them and may
						// offer a reinstall, so errors from starting the process do not reach the
						// catch below.
						case ApplicationStateEnum.Ready:
							{
								ApplicationLauncher.Instance.LaunchApplication(launchInfo);
							}
							break;

						case ApplicationStateEnum.Installing:
							{
								Notifier.Instance.DisplayWarning("Aplikace", string.Format("Probíhá instalace aplikace \"{0}\".\r\nVyčkejte do doby než bude nainstalována.", package.Name));
							}
							break;

						case ApplicationStateEnum.InstalledWithRestart:
							{
								Notifier.Instance.DisplayWarning("Aplikace", string.Format("Probíhá instalace aplikace \"{0}\".\r\nVyčkejte do doby než bude nainstalována.\r\n(Bude vyžadován restart.)", package.Name));
							}
							break;

						// NotLaunchable and ProcessError share the same error message.
						case ApplicationStateEnum.NotLaunchable:
						case ApplicationStateEnum.ProcessError:
							{
								Dialogs.ShowError(string.Format("Aplikaci \"{0}\" není možné spustit.", package.Name));
							}
							break;

						case ApplicationStateEnum.UnavailablePackage:
						case ApplicationStateEnum.NotInstallable:
							{
								Dialogs.ShowError(string.Format("Aplikace \"{0}\" již není v tuto chvíli dostupná.", package.Name));
							}
							break;

						case ApplicationStateEnum.DependencyError:
							{
								Dialogs.ShowError(string.Format("Aplikaci \"{0}\" není možné spustit.\r\nPři instalaci byla nalezena chyba v závislostech balíčku.", package.Name));
							}
							break;

                        // Only a Yes answer starts dependency processing, and Run passes true to
                        // ProcessDependencies, while Install and ReInstall pass false. A No answer
                        // leaves things as they are.
                        case ApplicationStateEnum.UnmetDependencies:
                            {
                                if (Dialogs.ShowQuestionYesNoDefaultNo(PrepareDependencyQuestion(dependenciesInfo, "spustit", package.Name)))
                                {
                                    ServiceProvider.ProcessDependencies(dependenciesInfo, true);
                                }
                            }
                            break;

						// A non-null launchInfo means an older version can still be started. Yes
						// launches it, and No asks the service to install via
						// InstallObsoletePackage. Without launchInfo the user only gets an
						// information message.
						case ApplicationStateEnum.ObsoletePackage:
							{
								if (launchInfo != null)
								{
									if (Dialogs.ShowQuestionYesNoDefaultNo(string.Format("Na serveru se připravuje nová verze aplikace \"{0}\". Prozatím není možné novou verzi spustit.\r\nChcete spustit starší verzi aplikace?", package.Name)))
									{
										ApplicationLauncher.Instance.LaunchApplication(launchInfo);
									}
									else
									{
										ServiceProvider.InstallObsoletePackage(packageId);
									}
								}
								else
								{
									Dialogs.ShowInformation(string.Format("Na serveru se připravuje nová verze aplikace \"{0}\". Prozatím není možné zahájit instalaci nové verze.", package.Name));
								}
							}
							break;

						case ApplicationStateEnum.RestartRequired:
							{
								Dialogs.ShowWarning(string.Format("Před spuštěním aplikace \"{0}\" je potřeba restartovat stanici."
									, package.Name));
							}
							break;

						// The exception thrown here is caught by the handler below. An
						// unrecognised state therefore ends as an error notification whose text
						// contains the state name, and Run does not throw.
						default:
							throw new ArgumentOutOfRangeException(launchState.ToString());
					}
				}
				catch (Exception x)
				{
					// Catches failures from the service call, from the dialogs and from the
					// default case. Each is logged with its stack and shown as an error
					// notification that includes the package name and the exception message.
					Logger.Log.Error("Run() exception!", x);

					string message = string.Format("Došlo k chybě při spuštění aplikace {0}:\r\n{1}", package.Name, x.Message);
					Notifier.Instance.DisplayError("Aplikace", message);
				}
			}
			else
			{
				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.DebugFormat("  balíček nebyl nalezen v cache.");
				}

				Dialogs.ShowError("Požadovaná aplikace nebyla nalezena " + PackageCache.GetPackageName(packageId));
			}

			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("Run() hotovo.");
			}
		}

		/// <summary>
		/// Returns false only when a QuestionYesNo-mode prompt is answered No; an empty question text,
		/// Information, Warning, None and unknown modes all let the action go on.
		/// </summary>
		private static bool DisplayPreInstallQuestion(UserPackage package)
		{
			if (string.IsNullOrEmpty(package.QuestionText))
			{
				return true;
			}

			switch (package.QuestionMode)
			{
				case PackageQuestionModeEnum.Information:
				{
					Dialogs.ShowInformation(package.QuestionText);
					return true;
				}

				case PackageQuestionModeEnum.Warning:
				{
					Dialogs.ShowWarning(package.QuestionText);
					return true;
				}

				case PackageQuestionModeEnum.QuestionYesNo:
				{
					return Dialogs.ShowQuestionYesNoDefaultNo(package.QuestionText);
				}
                case PackageQuestionModeEnum.None:
				default:
				{
					return true;
				}
			}
		}

		#endregion

		#endregion

		/// <summary>
		/// Asks the service to refresh every application whenever the GUI is connected to the
		/// service, even if the service has lost the server. Otherwise it shows a warning.
		/// </summary>
		public static void RefreshAll()
		{
			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("RefreshAll() spuštěno...");
			}

			if (AgentGuiRuntime.Instance.ConnectionState != ConnectionStateEnum.DisconnectedFromService)
			{
				ServiceProvider.RefreshAll();
			}
			else
			{
				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.DebugFormat("  jsem offline, nelze provest.");
				}

				Notifier.Instance.DisplayWarning("Aplikace", "Aktualizaci seznamu aplikací není možné spustit.");
			}

			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("RefreshAll() hotovo.");
			}
		}

		/// <summary>
		/// Installs one package after the pre-install question. The service reply is mapped to a
		/// dialog or notification, and the cache entry is refreshed. The package must not be null,
		/// because its id is read for the debug log and the service call.
		/// </summary>
		public static void Install(UserPackage package)
		{
			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("Install() spuštěno, packageId = {0}...", package.PackageId);
			}

			if (AgentGuiRuntime.Instance.ConnectionState != ConnectionStateEnum.DisconnectedFromService)
			{
                // Unlike Run, this asks the question whatever the package's current state is.
                if (!DisplayPreInstallQuestion(package))
				{
					return;
				}

                PackageDependenciesInfo dependenciesInfo;
				// With the flags false, false this is an install; ReInstall passes true, false and
				// UnInstall passes false, true. Exceptions from this call are not caught here and
				// reach the caller.
				ApplicationStateEnum returnState = ServiceProvider.InstallApplication(package.PackageId, false, false, out dependenciesInfo);
				switch (returnState)
				{
					case ApplicationStateEnum.ObsoletePackage:
						{
							Dialogs.ShowWarning(string.Format("Na serveru se připravuje nová verze aplikace \"{0}\".\r\nOpakujte akci později prosím.", package.Name));
						}
						break;

					case ApplicationStateEnum.DependencyError:
						{
							Dialogs.ShowError(string.Format("Aplikaci \"{0}\" se nepodařilo nainstalovat.\r\nPři instalaci byla nalezena chyba v závislostech balíčku.", package.Name));
						}
						break;

                    case ApplicationStateEnum.UnmetDependencies:
                        {
                            if (Dialogs.ShowQuestionYesNoDefaultNo(PrepareDependencyQuestion(dependenciesInfo, "nainstalovat", package.Name)))
                            {
                                ServiceProvider.ProcessDependencies(dependenciesInfo, false);
                            }
                        }
                        break;

					case ApplicationStateEnum.ProcessError:
						{
							Dialogs.ShowError(string.Format("Při zpracování požadavku pro aplikaci \"{0}\" došlo k chybě.", package.Name));
						}
						break;

					// Covers every other state, Ready and Installing included, and reports that
					// the application will be installed.
					default:
						{
							Notifier.Instance.DisplayInfo("Aplikace", string.Format("Aplikace \"{0}\" bude nainstalována.", package.Name));
						}
						break;
				}

				// Runs after every reply, including a declined dependency prompt or an error
				// dialog, but not after an early return from the pre-install question.
				PackageCache.Instance.TryRefresh(package.PackageId);
			}
			else
			{
				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.DebugFormat("  jsem offline, nelze provest.");
				}

				// When offline there is no service call and no cache refresh.
				Dialogs.ShowOffline();
			}

			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("Install() hotovo.");
			}
		}

		/// <summary>
		/// Removes a package through the same service call as Install, with different flags. No
		/// pre-install question is shown, and only ObsoletePackage and ProcessError get their own
		/// messages.
		/// </summary>
		public static void UnInstall(UserPackage package)
		{
			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("UnInstall() spuštěno, packageId = {0}...", package.PackageId);
			}

			if (AgentGuiRuntime.Instance.ConnectionState != ConnectionStateEnum.DisconnectedFromService)
			{
                PackageDependenciesInfo dependenciesInfo;
				// Dependency states are not handled here; anything but ObsoletePackage and ProcessError is
				// reported as a removal that will happen.
				ApplicationStateEnum returnState = ServiceProvider.InstallApplication(package.PackageId, false, true, out dependenciesInfo);
				switch (returnState)
				{
					case ApplicationStateEnum.ObsoletePackage:
						{
							Dialogs.ShowWarning(string.Format("Na serveru se připravuje nová verze aplikace \"{0}\".\r\nOpakujte akci později prosím.", package.Name));
						}
						break;

					case ApplicationStateEnum.ProcessError:
						{
							Dialogs.ShowError(string.Format("Při zpracování požadavku pro aplikaci \"{0}\" došlo k chybě.", package.Name));
						}
						break;

					default:
						{
							Notifier.Instance.DisplayInfo("Aplikace", string.Format("Aplikace \"{0}\" bude odinstalována.", package.Name));
						}
						break;
				}

				PackageCache.Instance.TryRefresh(package.PackageId);
			}
			else
			{
				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.DebugFormat("  jsem offline, nelze provest.");
				}

				Dialogs.ShowOffline();
			}

			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("UnInstall() hotovo.");
			}
		}

		/// <summary>
		/// Mirrors Install in every step, including the question, the dependency prompt and the
		/// cache refresh. The only difference is the flag pair sent to the service and the final
		/// notification text.
		/// </summary>
		public static void ReInstall(UserPackage package)
		{
			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("ReInstall() spuštěno, packageId = {0}...", package.PackageId);
			}

			if (AgentGuiRuntime.Instance.ConnectionState != ConnectionStateEnum.DisconnectedFromService)
			{
				if (!DisplayPreInstallQuestion(package))
				{
					return;
				}

                PackageDependenciesInfo dependenciesInfo;
				// ApplicationLauncher.handleLaunchException uses the same flags when it offers a
				// reinstall after a failed launch.
				ApplicationStateEnum returnState = ServiceProvider.InstallApplication(package.PackageId, true, false, out dependenciesInfo);
				switch (returnState)
				{
					case ApplicationStateEnum.ObsoletePackage:
						{
							Dialogs.ShowWarning(string.Format("Na serveru se připravuje nová verze aplikace \"{0}\".\r\nOpakujte akci později prosím.", package.Name));
						}
						break;

					case ApplicationStateEnum.DependencyError:
						{
							Dialogs.ShowError(string.Format("Aplikaci \"{0}\" se nepodařilo nainstalovat.\r\nPři instalaci byla nalezena chyba v závislostech balíčku.", package.Name));
						}
						break;

					case ApplicationStateEnum.UnmetDependencies:
						{
                            if (Dialogs.ShowQuestionYesNoDefaultNo(PrepareDependencyQuestion(dependenciesInfo, "nainstalovat", package.Name)))
                            {
                                ServiceProvider.ProcessDependencies(dependenciesInfo, false);
                            }
						}
						break;

					case ApplicationStateEnum.ProcessError:
						{
							Dialogs.ShowError(string.Format("Při zpracování požadavku pro aplikaci \"{0}\" došlo k chybě.", package.Name));
						}
						break;

					default:
						{
							Notifier.Instance.DisplayInfo("Aplikace", string.Format("Aplikace \"{0}\" bude přeinstalována.", package.Name));
						}
						break;
				}

				PackageCache.Instance.TryRefresh(package.PackageId);
			}
			else
			{
				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.DebugFormat("  jsem offline, nelze provest.");
				}

				Dialogs.ShowOffline();
			}

			if (Logger.Log.IsDebugEnabled) 
			{
				Logger.Log.DebugFormat("ReInstall() hotovo.");
			}
		}

		
		/// <summary>
		/// Builds the Yes/No text for unmet dependencies. It names the package and the action verb,
		/// then lists the visible predecessors sorted by name, each quoted on its own tab-indented
		/// line. For example, predecessors B, A and a hidden C are listed as "A" then "B", and C is
		/// left out. dependencies must not be null, because its Predecessors list is enumerated
		/// directly.
		/// </summary>
		public static string PrepareDependencyQuestion(PackageDependenciesInfo dependencies, string action, string packageName)
		{
			List<string> predecessorNames = new List<string>();

			// Hidden predecessors are never shown, though ProcessDependencies still receives the
			// full dependenciesInfo.
			foreach (PackageSimpleInfo predecessor in dependencies.Predecessors)
			{
				if (!predecessor.IsHidden)
				{
					predecessorNames.Add(predecessor.Name);
				}
			}
			// Sorts with the default string comparer, so the order follows the current culture.
			predecessorNames.Sort();

			StringBuilder message = new StringBuilder();
			message.AppendFormat("Aplikaci \"{0}\" se nepodařilo {1}.\r\nNejsou splněny závislosti balíčku.\r\n", packageName, action);
			message.Append("\r\nPro splnění závislostí balíčku je potřeba nainstalovat tyto balíčky:\r\n");

			// If every predecessor is hidden the list is empty, and the message still ends with
			// the question.
			foreach (string predecessorName in predecessorNames)
			{
				message.Append("\t\"").Append(predecessorName).Append("\"").Append("\r\n");
			}

			message.Append("\r\nChcete tyto balíčky nainstalovat?");

			return message.ToString();
		}
		#endregion static methods 
	}
}
