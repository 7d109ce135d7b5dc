using System;
using System.Collections.Generic;
using ZalleTor.App.Base.Evidence;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Clients;
using ZalleTor.App.Core.Files.Storage;
using ZalleTor.App.Core.Packages.Applications;
using ZalleTor.App.Core.Packages.Dependencies;
using ZalleTor.App.Core.Packages.Installations;
using ZalleTor.App.Core.Packages.Query;
using ZalleTor.App.Core.Packages.Registry;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Packages.Dependencies;

namespace ZalleTor.App.Core.Packages {

	/// <summary>
	/// Maintains the package management operations.
	/// </summary>
	static class PackageManager {

		#region [ Package methods ]

		/// <summary>
		/// Refreshes the state of the package state.
		/// </summary>
		/// <param name="expiredPackageState">State of the expired package.</param>
		/// <param name="actualPackageState">State of the actual package.</param>
		/// <returns><c>true</c> if refreshed, <c>false</c> otherwise.</returns>
		internal static bool RefreshPackageState(ActualPackageState expiredPackageState, out ActualPackageState actualPackageState)
		{
			if (expiredPackageState == null) {
				throw new ArgumentNullException("expiredPackageState");
			}
			ActualPackageState serverPackageState;
			// Sends the known ComputeTime and uses 10 attempts. A null result counts as no update.
			if (PackageQuerySender.ProceedQuery(expiredPackageState.PackageId, expiredPackageState.InstallStructure.ComputeTime, 10, out serverPackageState) && serverPackageState != null) {
				if (!expiredPackageState.Equals(serverPackageState)) {
					// Data structure were updated and new immediately added to cache.
					PackageCache.Instance.Add(serverPackageState);
					actualPackageState = serverPackageState;
					return true;
				}
				else {
					// State is up-to-date.
					actualPackageState = null;
					return false;
				}
			}
			else {
				// Server cannot be contacted or checked out package definition exists no longer.
				actualPackageState = null;
				return false;
			}
		}

		/// <summary>
		/// Removes the inactive package files.
		/// </summary>
		/// <param name="oldPackageState">State of the old package.</param>
		/// <param name="newPackageState">State of the new package.</param>
		/// <param name="user">User information.</param>
		internal static void RemoveOldPackageFiles(ActualPackageState oldPackageState, ActualPackageState newPackageState, UserInfo user)
		{
			// Network installations and incomplete old states have no local files to remove.
			if (oldPackageState != null && oldPackageState.IsComplete && !oldPackageState.Package.ActualVersion.IsNetworkInstallation) {
				string oldDestinationPath = oldPackageState.Package.ActualVersion.DestinationPath;
				List<AbstractInstallItem> itemsToRemove;
				// With no usable new state, or with a new destination path, every old item is
				// removed. Paths are compared treating null as empty.
				if (newPackageState == null || !newPackageState.IsComplete) {
					itemsToRemove = new List<AbstractInstallItem>(oldPackageState.InstallStructure.Items);
				}
				else if (!StringUtility.EqualsStringsNullAsEmpty(oldDestinationPath, newPackageState.Package.ActualVersion.DestinationPath, false, true)) {
					itemsToRemove = new List<AbstractInstallItem>(oldPackageState.InstallStructure.Items);
				}
				else {
					ComparePackageInstallItems(oldPackageState.InstallStructure.Items, newPackageState.InstallStructure.Items, out itemsToRemove);
				}
				if (itemsToRemove.Count > 0) {
					Storagekeeper.Instance.DeleteData(new StorageRequest(oldPackageState.PackageId, itemsToRemove, oldDestinationPath, user, false));
				}
			}
		}

		/// <summary>
		/// Compares the package install items and returns those items which should be removed.
		/// </summary>
		/// <param name="oldItems">The old items.</param>
		/// <param name="newItems">The new items.</param>
		/// <param name="itemsToRemove">The items to remove.</param>
		internal static void ComparePackageInstallItems(List<AbstractInstallItem> oldItems, List<AbstractInstallItem> newItems, out List<AbstractInstallItem> itemsToRemove)
		{
			itemsToRemove = new List<AbstractInstallItem>();
			foreach (AbstractInstallItem oldItem in oldItems) {
				bool found = false;
				foreach (AbstractInstallItem newItem in newItems) {
					// An item is kept only when one with the same runtime type and the same path
					// ignoring case exists in the new list. The cost is O(old × new).
					if (oldItem.GetType() == newItem.GetType() && string.Equals(oldItem.RelativePath, newItem.RelativePath, StringComparison.OrdinalIgnoreCase)) {
						found = true;
						break;
					}
				}
				if (!found) {
					itemsToRemove.Add(oldItem);
				}
			}
		}

		/// <summary>
		/// Gets the package owner.
		/// </summary>
		/// <param name="packageId">The package id.</param>
		/// <param name="user">The user.</param>
		/// <returns>Package owner.</returns>
		internal static UserInfo GetPackageOwner(Guid packageId, UserInfo user)
		{
			// Packages missing from the user's own list belong to System.
			if (!UserPackageCache.Instance.GetUserPackageIdList(user, false).Contains(packageId)) {
				return UserInfo.System;
			}
			return user;
		}

		#endregion

		#region [ Application methods ]

		/// <summary>
		/// Maintains the application query.
		/// </summary>
		/// <param name="packageId">The package id.</param>
		/// <param name="user">The user info.</param>
		/// <param name="launchInfo">The launch information.</param>
		/// <param name="dependencies">The dependencies.</param>
		/// <returns>Application start state.</returns>
		internal static ApplicationStateEnum GetApplicationLaunchInfo(Guid packageId, UserInfo user, out ApplicationLaunchInfo launchInfo, out PackageDependenciesInfo dependencies)
		{
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Zahajuji zpracování požadavku na spuštění balíčku ID: \"{0}\".", packageId);
			}
			dependencies = null;
			ApplicationStateEnum state;
			try {
				// Determines if the specified user has a claim to start the package.
				if (user != null && user != UserInfo.System && UserPackageCache.Instance.IsUserPackageAvailable(user, packageId)) {
					ActualPackageState serverPackageState;
					// When the service is offline or unregistered, or the query fails, it falls
					// back to the cached definition so a known package can still start.
					if (!ServiceRuntime.IsConnected || !ServiceRuntime.IsRegistered || !getServerPackageState(packageId, ZalleTor.App.Core.Runtime.ServiceRuntime.Configuration.PackageQuery.AttemptsCount, false, out serverPackageState)) {
						serverPackageState = PackageCache.Instance.GetById(packageId);
					}
					// A package not listed for the user is owned by System, so both the registry
					// lookup and the install target the shared installation.
					UserInfo owner = GetPackageOwner(packageId, user);
					ActualPackageState installedPackageState = Registrykeeper.Instance.GetInstalledPackageState(packageId, owner);
					// An incomplete or missing server definition is never installed. Only an
					// already installed version may be launched.
					if (serverPackageState != null && serverPackageState.IsComplete) {
						// Launchable package with complete definition.
						if (serverPackageState.Package.IsHidden) {
							// Package in hidden state - cannot be launched.
							state = ApplicationStateEnum.NotLaunchable;
							launchInfo = null;
						}
						else if (installedPackageState == null) {
							// Newly defined package earlier not launched.
							if (serverPackageState.IsInstallable) {
								installAndLaunchApplication(serverPackageState, owner, user, out state, out launchInfo, out dependencies);
							}
							else {
								// Just launch it.
								launchApplication(serverPackageState, owner, false, out state, out launchInfo);
							}
						}
						else if (installedPackageState.IsReinstallNeeded(serverPackageState)) {
							// It is necessary to reinstall the loaded server version.
							if (Logger.Log.IsDebugEnabled) {
								Logger.Log.DebugFormat("\tSpouštěná verze balíčku {0} neodpovídá aktuální verzi, provádím reinstalaci balíčku.", serverPackageState.Package);
							}
							if (installedPackageState.Package.IsUninstallable) {
								// The old version is removed only when its installed definition
								// allows uninstall. Otherwise the new version is installed on top.
								ServicePackageInstaller.Instance.UninstallPackage(packageId, owner, UserInfo.System, InstallRecordOperationEnum.ReinstallAutomatic, false);
							}
							if (serverPackageState.IsInstallable) {
								installAndLaunchApplication(serverPackageState, owner, user, out state, out launchInfo, out dependencies);
							}
							else {
								// Just launch it, even it's wrong reinstalled.
								launchApplication(serverPackageState, owner, false, out state, out launchInfo);
							}
						}
						else if (!installedPackageState.Equals(serverPackageState)) {
							// The structure was updated. Valid state is installed/reinstalled, just renew the package state and launch.
							Registrykeeper.Instance.UpdatePackageState(serverPackageState, owner);
							launchApplication(serverPackageState, owner, serverPackageState.IsInstallable, out state, out launchInfo);
						}
						else {
							// The structure is unchanged, launch the application.
							launchApplication(serverPackageState, owner, serverPackageState.IsInstallable, out state, out launchInfo);
						}
					}
					else if (installedPackageState != null) {
						// There is the rescue - launch the previous version without update.
						launchApplication(installedPackageState, owner, installedPackageState.IsInstallable, out state, out launchInfo);
					}
					else {
						// Wrong package definitions.
						Registrykeeper.Instance.SetPackageState(serverPackageState, owner, RegistryItemStateEnum.WrongDefinition);
						state = ApplicationStateEnum.NotLaunchable;
						launchInfo = null;
					}
				}
				else {
					state = ApplicationStateEnum.UnavailablePackage;
					launchInfo = null;
				}
			}
			catch (ObsoleteStructureException) {
				processObsoletePackage(packageId, user, out launchInfo, out state);
			}
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Ukončuji zpracování požadavku na spuštění balíčku ID: \"{0}\", stav balíčku: \"{1}\".", packageId, state);
			}
			return state;
		}

		/// <summary>
		/// Processes the obsolete package.
		/// </summary>
		/// <param name="packageId">The package id.</param>
		/// <param name="user">The user.</param>
		/// <param name="launchInfo">The launch info.</param>
		/// <param name="state">The state.</param>
		private static void processObsoletePackage(Guid packageId, UserInfo user, out ApplicationLaunchInfo launchInfo, out ApplicationStateEnum state)
		{
			UserInfo owner = GetPackageOwner(packageId, user);
			ActualPackageState installedPackageState = Registrykeeper.Instance.GetInstalledPackageState(packageId, owner);
			if (installedPackageState != null && installedPackageState.IsLaunchable) {
				// There is installed older package with compatible structure - start it anyway.
				state = ApplicationStateEnum.ObsoletePackage;
				string launchCommand = PathUtility.ReplaceDefaultPathVariable(installedPackageState.Package.ActualVersion.RunCommand, ServiceRuntime.Instance.DefaultStoragePath);
				launchInfo = new ApplicationLaunchInfo(packageId, launchCommand, installedPackageState.Package.Name);
			}
			else {
				// There is nothing to launch - enqueue the launch request to run it after successful instalation.
				ApplicationLauncher.Instance.EnqueueApplicationLaunch(packageId, user);
				ServicePackageInstaller.Instance.InstallPackage(packageId, owner, user, InstallRecordOperationEnum.InstallDemand, false);
				state = ApplicationStateEnum.Installing;
				launchInfo = null;
			}
		}

		/// <summary>
		/// Installs the application and prepare to launch it.
		/// </summary>
		/// <param name="packageState">The package state.</param>
		/// <param name="owner">The owner.</param>
		/// <param name="launchUser">The launch user.</param>
		/// <param name="state">Application start state.</param>
		/// <param name="launchInfo">The launch info.</param>
		/// <param name="dependencies">The dependencies.</param>
		private static void installAndLaunchApplication(ActualPackageState packageState, UserInfo owner, UserInfo launchUser, out ApplicationStateEnum state, out ApplicationLaunchInfo launchInfo, out PackageDependenciesInfo dependencies)
		{
			// Returns true when dependencies were found or failed. The dependency step then sets
			// the state and queues any installs, including this package.
			if (!testPackageDependencies(packageState, launchUser, true, out state, out dependencies)) {
				// No dependencies - install the package and launch it afterwards.
				if (packageState.Package.ActualVersion.RestartRequired) {
					state = ApplicationStateEnum.InstalledWithRestart;
				} else {
					state = ApplicationStateEnum.Installing;
				}
				ApplicationLauncher.Instance.EnqueueApplicationLaunch(packageState.PackageId, launchUser);
				ServicePackageInstaller.Instance.InstallPackage(packageState.PackageId, owner, launchUser, InstallRecordOperationEnum.InstallDemand, false);
			}
			launchInfo = null;
		}

		/// <summary>
		/// State of application launch.
		/// </summary>
		/// <param name="actualPackageState">State of the actual package.</param>
		/// <param name="owner">The owner.</param>
		/// <param name="isInstallable">The package is installable.</param>
		/// <param name="state">State of launch processing.</param>
		/// <param name="launchInfo">The launch information.</param>
		private static void launchApplication(ActualPackageState actualPackageState, UserInfo owner, bool isInstallable, out ApplicationStateEnum state, out ApplicationLaunchInfo launchInfo)
		{
			if (actualPackageState.IsLaunchable) {
				// Launch enabled.
				if (isInstallable && actualPackageState.Package.ActualVersion.RestartRequired && isRestartRequired(Registrykeeper.Instance.GetInstallationDate(actualPackageState.PackageId, owner))) {
					state = ApplicationStateEnum.RestartRequired;
					launchInfo = null;
				}
				else {
					string launchCommand = PathUtility.ReplaceDefaultPathVariable(actualPackageState.Package.ActualVersion.RunCommand, ServiceRuntime.Instance.DefaultStoragePath);
					launchInfo = new ApplicationLaunchInfo(actualPackageState.PackageId, launchCommand, actualPackageState.Package.Name);
					state = ApplicationStateEnum.Ready;
				}
			}
			else {
				// Package definition is wrong - enable reinstall.
				if (!isInstallable) {
					Registrykeeper.Instance.SetPackageState(actualPackageState, owner, RegistryItemStateEnum.WrongDefinition);
				}
				state = ApplicationStateEnum.NotLaunchable;
				launchInfo = null;
			}
		}

		#endregion

		#region [ User packages methods ]

		/// <summary>
		/// Installs the user package, for which it is necessary to uninstall previous instance first.
		/// </summary>
		/// <param name="packageId">The package id.</param>
		/// <param name="user">The user.</param>
		internal static void InstallObsoletePackage(Guid packageId, UserInfo user)
		{
			if (user != null && user != UserInfo.System && UserPackageCache.Instance.IsUserPackageAvailable(user, packageId)) {
				UserInfo owner = GetPackageOwner(packageId, user);
				ApplicationLauncher.Instance.EnqueueApplicationLaunch(packageId, user);
				// The final true is passed only here. According to this method's summary, it is
				// the request to uninstall the previous instance first.
				ServicePackageInstaller.Instance.InstallPackage(packageId, owner, user, InstallRecordOperationEnum.InstallDemand, true);
			}
		}

		/// <summary>
		/// Installs the package according to user request.
		/// </summary>
		/// <param name="packageId">The package identifier.</param>
		/// <param name="user">The user.</param>
		/// <param name="reinstall">if set to <c>true</c> [reinstall].</param>
		/// <param name="uninstall">if set to <c>true</c> [uninstall].</param>
		/// <param name="dependencies">The dependencies.</param>
		internal static ApplicationStateEnum InstallPackageByUser(Guid packageId, UserInfo user, bool reinstall, bool uninstall, out PackageDependenciesInfo dependencies)
		{
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Zahajuji zpracování požadavku na uživatelskou instalaci balíčku ID: \"{0}\".", packageId);
			}
			dependencies = null;
			ApplicationStateEnum state;
			if (user != null && user != UserInfo.System && UserPackageCache.Instance.IsUserPackageAvailable(user, packageId)) {
				try {
					ActualPackageState serverPackageState;
					if (getServerPackageState(packageId, ZalleTor.App.Core.Runtime.ServiceRuntime.Configuration.PackageQuery.AttemptsCount, true, out serverPackageState)) {
						UserInfo owner = GetPackageOwner(packageId, user);
						if (serverPackageState != null && serverPackageState.Package != null && !serverPackageState.Package.IsHidden) {
							state = ApplicationStateEnum.Licensed;
							// Uninstall is ignored when the server definition disables it, and
							// then the install branch below does not run either.
							if (reinstall || (uninstall && !serverPackageState.Package.UninstallDisabled)) {
								ActualPackageState installedPackageState = Registrykeeper.Instance.GetInstalledPackageState(packageId, owner);
								if (installedPackageState != null && installedPackageState.IsComplete) {
									// Installed and complete package - uninstall it.
									if (uninstall) {
										// By user request.
										ServicePackageInstaller.Instance.UninstallPackage(packageId, owner, user, InstallRecordOperationEnum.UninstallDemand, true);
										// Attempt of uninstallation without ability to success (maybe by error) should not block this process.
										state = ApplicationStateEnum.Installing;
									}
									else if (reinstall && installedPackageState.Package.IsUninstallable) {
										// State only like a hint to user to restart application (to prevent reads locked files that has changed during install).
										ServicePackageInstaller.Instance.UninstallPackage(packageId, owner, user, InstallRecordOperationEnum.ReinstallDemand, false);
									}
								}
							}
							// On uninstall, state keeps Installing or Licensed and nothing is
							// installed.
							if (!uninstall) {
								if (!serverPackageState.IsComplete) {
									Registrykeeper.Instance.SetPackageState(serverPackageState, owner, RegistryItemStateEnum.WrongDefinition);
								}
								else if (serverPackageState.IsInstallable) {
									// Passing doLaunch=false means no launch is queued here,
									// unlike the startup path.
									if (!testPackageDependencies(serverPackageState, user, false, out state, out dependencies)) {
										ServicePackageInstaller.Instance.InstallPackage(packageId, owner, user, InstallRecordOperationEnum.InstallDemand, false);
										if (serverPackageState.Package.ActualVersion.RestartRequired) {
											state = ApplicationStateEnum.InstalledWithRestart;
										}
										else {
											state = ApplicationStateEnum.Installing;
										}
									}
								}
								else if (!serverPackageState.IsLaunchable) {
									Registrykeeper.Instance.SetPackageState(serverPackageState, owner, RegistryItemStateEnum.WrongDefinition);
								}
							}
						}
						else {
							// This is reached when the definition is null, has no Package, or is
							// hidden. Licensed is still returned to the caller.
							Registrykeeper.Instance.SetPackageState(serverPackageState, owner, RegistryItemStateEnum.WrongDefinition);
							state = ApplicationStateEnum.Licensed;
						}
					}
					else {
						state = ApplicationStateEnum.Licensed;
					}
				}
				catch (ObsoleteStructureException) {
					state = ApplicationStateEnum.ObsoletePackage;
				}
				// Everything else is done by service installer.
			}
			else {
				// Operation is not permitted for this user.
				state = ApplicationStateEnum.UnavailablePackage;
			}
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Ukončuji zpracování požadavku na uživatelskou instalaci balíčku ID: \"{0}\", stav balíčku: \"{1}\".", packageId, state);
			}
			return state;
		}

		#endregion

		#region [ Service methods ]

		/// <summary>
		/// Gets the state of the server package.
		/// </summary>
		/// <param name="packageId">PACkage id.</param>
		/// <param name="attemptsCount">Count of request attempts.</param>
		/// <param name="ignoreWrongDefinition">if set to <c>true</c> the correct structure is not necessary. Only state value is returned.</param>
		/// <param name="serverPackageState">Actual package state from server.</param>
		/// <returns><c>true</c> if server package is available, <c>false</c> otherwise.</returns>
		private static bool getServerPackageState(Guid packageId, int attemptsCount, bool ignoreWrongDefinition, out ActualPackageState serverPackageState)
		{
			// ProceedQuery may have set serverPackageState even when it returns false. The else
			// branch resets it so callers always get null on failure.
			if (PackageQuerySender.ProceedQuery(packageId, null, attemptsCount, out serverPackageState)) {
				// Because && binds tighter than ||, ignoreWrongDefinition=true caches and returns
				// the state even when it is null or incomplete.
				if (serverPackageState != null && serverPackageState.IsComplete || ignoreWrongDefinition) {
					// Add package into system cache.
					PackageCache.Instance.Add(serverPackageState);
					return true;
				}
			} else {
				serverPackageState = null;
			}
			return false;
		}

		/// <summary>
		/// Determines whether the restart is required by comparing installation time and system start time.
		/// </summary>
		/// <param name="installationTime">The installation time.</param>
		/// <returns><c>true</c> if restart is required, <c>false</c> otherwise.</returns>
		private static bool isRestartRequired(DateTime? installationTime)
		{
			if (installationTime != null) {
				// Estimates the system boot time. Environment.TickCount is milliseconds since
				// start and wraps after about 24.9 days of uptime, which makes the estimate
				// unreliable from then on.
				DateTime systemBootTime = DateTime.Now.AddMilliseconds(-Environment.TickCount);
				// If the package was installed after the last boot, the machine has not restarted
				// since that install.
				return installationTime.Value > systemBootTime;
			}
			return false;
		}

		#endregion

		#region [ Dependencies methods ]

		/// <summary>
		/// Tests the package dependencies.
		/// </summary>
		/// <param name="packageState">The package state.</param>
		/// <param name="user">The user.</param>
		/// <param name="doLaunch">Indicates whether the application should be launched (used only for hidden packages).</param>
		/// <param name="state">The package state.</param>
		/// <param name="dependenciesInfo">The definition.</param>
		/// <returns><c>true</c> if there are dependencies to be installed, <c>false</c> otherwise.</returns>
		private static bool testPackageDependencies(ActualPackageState packageState, UserInfo user, bool doLaunch, out ApplicationStateEnum state, out PackageDependenciesInfo dependenciesInfo)
		{
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.Debug("Zahajuji kontrolu závislostí balíčku");
			}
			dependenciesInfo = null;
			bool hasDependencies;
			Dictionary<Guid, PackageSimpleInfo> packagesToInstall = new Dictionary<Guid, PackageSimpleInfo>();
			try {
				List<Guid> parentPath = new List<Guid>();
				List<List<Guid>> paths = new List<List<Guid>>();
				findPackageDependencies(packageState, user, ref packagesToInstall, parentPath, ref paths);
				if (packagesToInstall.Count > 0) {
					hasDependencies = true;
					if (Logger.Log.IsDebugEnabled) {
						Logger.Log.Debug("Zahajuji třídění balíčků dle závislostí.");
					}
					// Sorting longest path first makes paths[0] the longest, so longestPathLength
					// covers every depth index. Paths always start with the requested package, so
					// a non-empty packagesToInstall means at least one path exists.
					paths.Sort(compareListsByLength);
					int longestPathLength = paths[0].Count;
					int[] pathsUsage = new int[longestPathLength];
					// Gets the usage of the each package in dependency paths.
					foreach (List<Guid> singlePath in paths) {
						for (int i = 0; i < singlePath.Count; i++) {
							pathsUsage[i]++;
						}
					}
					HashSet<Guid> dependencyIds = new HashSet<Guid>();
					// Create correct installation order of dependent packages.
					for (int i = longestPathLength - 1; i >= 0; i--) {
						// After the descending sort, pathsUsage[i] paths have an element at depth
						// i, and they are the first pathsUsage[i] entries. Example: path lengths
						// 3, 2, 2 give usage {3, 3, 1}, so depth 2 reads only paths[0].
						for (int pathIndex = 0; pathIndex < pathsUsage[i]; pathIndex++) {
							Guid dependencyId = paths[pathIndex][i];
							if (!dependencyIds.Contains(dependencyId)) {
								dependencyIds.Add(dependencyId);
							}
						}
					}
					Guid requestedPackageId = packageState.PackageId;
					// Every path begins with the requested package itself, so it is taken out and
					// only predecessors remain.
					dependencyIds.Remove(requestedPackageId);
					dependenciesInfo = new PackageDependenciesInfo(requestedPackageId);
					foreach (Guid dependencyId in dependencyIds) {
						dependenciesInfo.Predecessors.Add(packagesToInstall[dependencyId]);
					}
					if (Logger.Log.IsDebugEnabled) {
						Logger.Log.Debug("Ukončuji třídění balíčků dle závislostí.");
					}
					// The dependencies are installed automatically only when AllHidden holds;
					// otherwise UnmetDependencies is reported and nothing is installed.
					if (dependenciesInfo.AllHidden) {
						ProcessDependencies(dependenciesInfo, user, doLaunch);
						if (packageState.Package.ActualVersion.RestartRequired) {
							state = ApplicationStateEnum.InstalledWithRestart;
						}
						else {
							state = ApplicationStateEnum.Installing;
						}
					}
					else {
						// Some of dependent packages is not user visible, so cannot be installed.
						state = ApplicationStateEnum.UnmetDependencies;
					}
				}
				else {
					// There are no dependencies, just launch.
					state = ApplicationStateEnum.Ready;
					hasDependencies = false;
				}
			}
			catch (DependencyException e) {
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.DebugFormat("Během zpracování závislostí pro instalaci balíčku {0} došlo k chybě:", packageState.Package, e);
				}
				// Covers both a dependency cycle and a dependency that cannot be installed.
				// Returning true stops the callers from installing the requested package.
				state = ApplicationStateEnum.DependencyError;
				hasDependencies = true;
			}
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.Debug("Ukončuji kontrolu závislostí balíčku");
			}
			return hasDependencies;
		}

		/// <summary>
		/// Finds the package dependecies.
		/// </summary>
		/// <param name="packageState">State of the package.</param>
		/// <param name="user">The user.</param>
		/// <param name="packagesToInstall">The packages to install.</param>
		/// <param name="parentPath">The parent path.</param>
		/// <param name="paths">The paths.</param>
		private static void findPackageDependencies(ActualPackageState packageState, UserInfo user, ref Dictionary<Guid, PackageSimpleInfo> packagesToInstall, List<Guid> parentPath, ref List<List<Guid>> paths)
		{
			// The current chain already holds this package, which means a cycle. Throwing here
			// stops otherwise endless recursion.
			if (parentPath.Contains(packageState.PackageId)) {
				throw new DependencyException("Bylo nalezeno zacyklení závislostí balíčků.");
			}
			// Add current non-backtracking path for unsatisfied dependent package.
			List<Guid> path = new List<Guid>(parentPath);
			path.Add(packageState.PackageId);
			Dictionary<Dependency, ActualPackageState> unsatisfiedDependencies;
			if (!Registrykeeper.Instance.MeetsRequiresDependencies(packageState.Package, user, out unsatisfiedDependencies)) {
				// The package requires other packages, so it is necessary to meet with their conditions;
				foreach (KeyValuePair<Dependency, ActualPackageState> requestedPackage in unsatisfiedDependencies) {
					Dependency dependency = requestedPackage.Key;
					ActualPackageState requestedPackageState = requestedPackage.Value;
					// A dependency must exist, be installable and be available to this user. A
					// package installed at startup in both system and user mode cannot be
					// installed on request.
					if (requestedPackageState == null || !requestedPackageState.IsInstallable || !UserPackageCache.Instance.IsUserPackageAvailable(user, requestedPackageState.PackageId) || (requestedPackageState.Package.ModeSystem == InstallModeSystemEnum.Allways && requestedPackageState.Package.ModeUser == InstallModeUserEnum.Allways)) {
						throw new DependencyException("Jeden ze závislých balíčků není možné nainstalovat.");
					}
					// The key tested is dependency.PackageId, but the key written is
					// requestedPackageState.PackageId. A package reached through several paths is
					// recorded once, yet it is still traversed again.
					if (!packagesToInstall.ContainsKey(dependency.PackageId)) {
						packagesToInstall[requestedPackageState.PackageId] = new PackageSimpleInfo(dependency.PackageId, requestedPackageState.Package.Name, requestedPackageState.Package.IsHidden);
					}
					findPackageDependencies(requestedPackageState, user, ref packagesToInstall, path, ref paths);
				}
			}
			else {
				// All dependencies are satisfied, so complete dependent path is done.
				paths.Add(path);
			}
		}

		/// <summary>
		/// Compares the lists by lenght.
		/// </summary>
		/// <param name="x">The x.</param>
		/// <param name="y">The y.</param>
		/// <returns>A 32-bit signed integer that indicates the relative order of the values being compared: Less than zero (<paramref name="x"/> &lt; <paramref name="y"/>), Zero (<paramref name="x"/>=<paramref name="y"/>), Greater than zero (<paramref name="x"/> &gt; <paramref name="y"/>).</returns>
		private static int compareListsByLength(List<Guid> x, List<Guid> y)
		{
			// Arguments are reversed, so the sort is descending by length.
			return y.Count.CompareTo(x.Count);
		}

		/// <summary>
		/// Processes the dependencies (package to install and launch with its dependencies according to user request).
		/// </summary>
		/// <param name="definition">The definition.</param>
		/// <param name="user">The user.</param>
		/// <param name="doLaunch">Indicates whether the application should be launched (used only for hidden packages).</param>
		internal static void ProcessDependencies(PackageDependenciesInfo definition, UserInfo user, bool doLaunch)
		{
			// Predecessors are queued in dependency order before the requested package itself is
			// queued last.
			foreach (PackageSimpleInfo package in definition.Predecessors) {
				UserInfo owner = GetPackageOwner(package.PackageId, user);
				ServicePackageInstaller.Instance.InstallPackage(package.PackageId, owner, user, InstallRecordOperationEnum.InstallDemand, false);
			}
			// The launch is enqueued before the install request, so it can run once the
			// installation finishes.
			if (doLaunch) {
				ApplicationLauncher.Instance.EnqueueApplicationLaunch(definition.PackageId, user);
			}
			UserInfo packageOwner = GetPackageOwner(definition.PackageId, user);
			ServicePackageInstaller.Instance.InstallPackage(definition.PackageId, packageOwner, user, InstallRecordOperationEnum.InstallDemand, false);
		}

		#endregion

	}

}
