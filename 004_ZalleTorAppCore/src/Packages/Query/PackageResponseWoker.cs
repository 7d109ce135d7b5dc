using System;
using System.Collections.Generic;

using ZalleTor.App.Base.Evidence;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Core.Clients;
using ZalleTor.App.Core.Packages.Registry;
using ZalleTor.App.Core.Packages.Timing;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Packages.Query
{
    /// <summary>
    /// Obsluhuje seznam balíčků pro uživatele.
    /// </summary>
    public class PackageResponseWoker
    {
        /// <summary>
        /// Odpověď, kterou zpracovává.
        /// </summary>
        protected PackageResponse response;

        /// <summary>
        /// Slovník známých definic stavů balíčků.
        /// </summary>
        private Dictionary<Guid, ActualPackageState> packageStates;

        /// <summary>
        /// Seznam balíčků pro systém.
        /// </summary>
        private HashSet<Guid> systemPackageList;

        /// <summary>
        /// Slovník seznamu balíčků pro jednotlivé uživatele.
        /// </summary>
        private Dictionary<UserInfo, HashSet<Guid>> userPackageLists;

        /// <summary>
        /// Příznak, zda se má spustit rozdílová aktualizace (true) nebo aktualizace odstraňující balíčky neuvedené v seznamu (false).
        /// </summary>
        private bool differencialQuery;

        /// <summary>
        /// Provede obsluhu.
        /// </summary>
        public virtual void DoProceed()
        {
            // Unknown packages must be filtered out first, because every later step indexes
            // packageStates directly and would throw KeyNotFoundException on an id that has no
            // definition.
            filterWrongPackages();
            // Moving user-type packages out of the system list must happen before any list is
            // processed; otherwise they would be installed once under UserInfo.System and never
            // per user.
            fixAllUsersApplications();
            // Icons and check scripts are fetched for every package in the response, including
            // ones filtered out above, so the caches are filled before any install step needs
            // them.
            downloadPackageFiles();

            // The system list is processed before the user lists, so system-level installs and
            // uninstalls finish before per-user work starts.
            processPackageList(systemPackageList, UserInfo.System, differencialQuery);

            foreach (KeyValuePair<UserInfo, HashSet<Guid>> item in userPackageLists)
            {
                processPackageList(item.Value, item.Key, differencialQuery);
            }
        }

        /// <summary>
        /// Odstraní z odpovědi definice balíčků, které nejsou aktualní,
        /// a upraví aktualní definice dle aktuální informace o známých stavech balíčků.
        /// </summary>
        protected void filterWrongPackages()
        {
            //Pokud nám PC aktualizační server poslal null, inicializace seznamů balíčků
            if (response.SystemApplicationList == null)
            {
                // A null list from the server is treated as empty. In a full (non-differential)
                // query this means every installed system package will be uninstalled.
                response.SystemApplicationList = new List<Guid>();
            }
            if (response.UsersApplicationList == null)
            {
                response.UsersApplicationList = new Dictionary<UserInfo, List<Guid>>();
            }

            // Only ids with a resolvable state enter systemPackageList, and the HashSet drops
            // duplicates sent by the server.
            foreach (Guid packageId in response.SystemApplicationList)
            {
                ActualPackageState packageState;
                if (!tryGetPackageState(packageId, out packageState))
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("Ze seznamu balíčků systému odstraňuji ID balíčku \"{0}\" - definice balíčku chybí v seznamu definic.", packageId);
                    }
                    continue; // Neexistující balíček neuvažujeme
                }

                // HashSet.Add already ignores duplicates, so the Contains check only saves the
                // call.
                if (!systemPackageList.Contains(packageId))
                    systemPackageList.Add(packageId);
            }

            // Validní seznam systémových balíčků máme, zbývají nám seznamy uživatelů
            foreach (UserInfo userInfo in new List<UserInfo>(response.UsersApplicationList.Keys))
            {
                // Ověření přihlášení uživatele na PC.
                if (!ClientCache.Instance.IsUserActive(userInfo))
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("Odstraňuji z odpovědi seznam balíčků uživatele {0} - uživatel není přihlášen.", userInfo);
                    }
                    response.UsersApplicationList.Remove(userInfo);
                }
            }
            //Validace balíčků pro neodstraněné uživatele.
            foreach (KeyValuePair<UserInfo, List<Guid>> kvp in response.UsersApplicationList)
            {
                List<Guid> idList = kvp.Value;
                // A user whose list is null gets no entry in userPackageLists, so DoProceed never
                // processes that user. Their installed packages are therefore not uninstalled
                // either, unlike a user sent with an empty list.
                if (idList == null)
                    continue;
                HashSet<Guid> userPackageList = new HashSet<Guid>();
                // Dictionary.Add throws if the same UserInfo was already added. This relies on the
                // response keys being unique under UserInfo's equality.
                userPackageLists.Add(kvp.Key, userPackageList);
                foreach (Guid packageId in idList)
                {
                    ActualPackageState packageState;
                    if (!tryGetPackageState(packageId, out packageState))
                    {
                        if (Logger.Log.IsDebugEnabled)
                        {
                            Logger.Log.DebugFormat("Ze seznamu balíčků uživatele {0} odstraňuji ID balíčku \"{1}\" - definice balíčku chybí v seznamu definic.", kvp.Key, packageId);
                        }
                        continue; // Neexistující balíček neuvažujeme
                    }

                    if (!userPackageList.Contains(packageId))
                        userPackageList.Add(packageId);
                }
            }
        }

        /// <summary>
        /// Instaluje ve prospěch všech uživatelů aplikace, které jsou nastavené jako uživatelské,
        /// ale jsou instalovány s oprávněními systému.
        /// </summary>
        protected void fixAllUsersApplications()
        {
            // The set is copied because ids are removed from systemPackageList inside the loop,
            // and a HashSet cannot be modified while it is being enumerated.
            List<Guid> packageIdList = new List<Guid>(systemPackageList);
            foreach (Guid id in packageIdList)
            {
                // The indexer is safe here only because filterWrongPackages has already made sure
                // every id in systemPackageList has a state in packageStates.
                if (packageStates[id].Package.AccountType == AccountTypeEnum.User)
                {
                    // A user-type package found in the system list is moved to every logged-in
                    // user's list. If no user list exists, it is dropped entirely for this pass.
                    systemPackageList.Remove(id);
                    foreach (HashSet<Guid> userPackageList in userPackageLists.Values)
                    {
                        if (!userPackageList.Contains(id))
                        {
                            userPackageList.Add(id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Převezme a uloží do mezipaměti všechny nalezené soubory ikon a skriptů balíčků.
        /// </summary>
        protected void downloadPackageFiles()
        {
            // A package whose Package lacks an icon or check script is skipped, so only the
            // flagged files are checked and cached, keyed by package id and MD5.
            foreach (ActualPackageState packageState in response.Packages.Values)
            {
                if (packageState.Package.HasIcon)
                {
                    string iconFileName = packageState.Package.IconFileName;
                    string md5 = packageState.Package.IconMd5;
                    ServiceRuntime.IconCache.CheckFileForPackage(packageState.PackageId, md5, iconFileName);
                }

                if (packageState.Package.HasCheckScript)
                {
                    var scriptFileName = packageState.Package.CheckScriptFileName;
                    var scriptMd5 = packageState.Package.CheckScriptMd5;
                    ServiceRuntime.ScriptCache.CheckFileForPackage(packageState.PackageId, scriptMd5, scriptFileName);
                }
            }
        }

        /// <summary>
        /// Zpracuje seznam balíčků daného uživatele a balíčky podle něj nainstaluje/odinstaluje.
        /// </summary>
        /// <param name="packageList">Seznam balíčků k dispozici.</param>
        /// <param name="user">Uživatel, pro kterého seznam zpracovává.</param>
        /// <param name="differencialQuery">Příznak, zda výčet byl rozdílový (true) nebo celkový (false).</param>
        protected void processPackageList(HashSet<Guid> packageList, UserInfo user, bool differencialQuery)
        {
            if (packageList != null)
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("Zahajuji zpracování seznamu balíčků pro uživatele {0}. Počet dostupných balíčků: {1}.", user, packageList.Count);
                }

                HashSet<Guid> packagesToUninstall = new HashSet<Guid>();

                // In a differential query the server sends only changes, so absence from the list
                // means nothing. Only a full list lets anything missing from it be treated as
                // withdrawn.
                if (!differencialQuery)
                {
                    // Pokud odpověď nebyla rozdílová, odstraním všechny balíčky, které nejsou v odpovědi.
                    HashSet<Guid> installedPackageList = Registrykeeper.Instance.GetPackageList(user);
                    foreach (Guid itemPackageId in installedPackageList)
                    {
                        // The Contains check on packagesToUninstall is redundant for a HashSet,
                        // but it is harmless.
                        if (!packageList.Contains(itemPackageId) && !packagesToUninstall.Contains(itemPackageId))
                        {
                            packagesToUninstall.Add(itemPackageId);
                        }
                    }

                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("Počet balíčků k odinstalaci: {0}.", packagesToUninstall.Count);
                    }

                    foreach (Guid packageId in packagesToUninstall)
                    {
                        // Uninstalls run before dependency filtering and before any installs, so a
                        // withdrawn package is removed even if the remaining list later turns out
                        // to be invalid.
                        uninstallPackage(packageId, user);
                    }

                    HashSet<Guid> cachedPackageSet;
                    if (user == UserInfo.System)
                    {
                        cachedPackageSet = UserPackageCache.Instance.GetSystemPackageIdList();
                    }
                    else
                    {
                        cachedPackageSet = UserPackageCache.Instance.GetUserPackageIdList(user, false);
                    }

                    // Packages that were withdrawn are also dropped from the UI cache and the
                    // timing job, so they are no longer offered or scheduled for this user.
                    foreach (Guid cachedPackageId in cachedPackageSet)
                    {
                        if (!packageList.Contains(cachedPackageId))
                        {
                            UserPackageCache.Instance.RemovePackage(user, cachedPackageId);
                            PackageTimingJob.Instance.RemovePackage(cachedPackageId, user);
                        }
                    }
                }

                // Vyhodím z toho balíčky s vadnými závislostmi.
                filterWrongDependencies(user, ref packageList);

                // dostupné balíčky uložím do mezipaměti, aby si v ní uživatelská rozhraní udělala pořádek.
                UserPackageCache.Instance.AddPackageListRange(user, packageList);
                // Cache and timing registration uses the list after dependency filtering, so
                // packages on looping or dead-end paths are not scheduled.
                // registerDependencyFailure has already added those to the user cache separately.
                PackageTimingJob.Instance.AddPackages(user, new List<Guid>(packageList));

                // Identifikace balíčků k instalaci
                HashSet<Guid> packagesToInstall = new HashSet<Guid>();
                foreach (Guid packageId in packageList)
                {
                    // Every id in packageList passed tryGetPackageState earlier, so it is in
                    // packageStates and the indexer will not throw.
                    ActualPackageState packageState = packageStates[packageId];
                    switch (packageState.Package.AccountType)
                    {
                        case AccountTypeEnum.System:
                            processSystemPackage(packageState, user, ref packagesToInstall);
                            break;
                        case AccountTypeEnum.User:
                            processUserPackage(packageState, user, ref packagesToInstall);
                            break;
                        default:
                            // An unknown account type aborts processing of this list and of all
                            // lists after it, because the exception is not caught here.
                            throw new NotImplementedException(string.Format("Typ instalace \"{0}\" není podporován.", packageState.Package.AccountType));
                    }
                }

                // Replaced packages are removed and the rest are reordered so that dependencies
                // come before the packages that need them. Installs depend on HashSet enumeration
                // following insertion order, which holds when nothing has been removed after the
                // Clear.
                proceedDependencies(ref packagesToInstall);

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("Počet balíčků k instalaci: {0}.", packagesToInstall.Count);
                }

                foreach (Guid packageId in packagesToInstall)
                {
                    installPackage(packageId, user);
                }

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("Ukončuji zpracování seznamu balíčků pro uživatele {0}.", user);
                }
            }
        }

        /// <summary>
        /// Prověří instalační předpisy balíčku s indikátorem instalace "Systém".
        /// </summary>
        /// <param name="packageState">Stav, který prověřuje.</param>
        /// <param name="owner">Vlastník registru, pod nímž prověřuje.</param>
        /// <param name="packagesToInstall">Seznam balíčků k instalaci, ve kterém uchovává balíčky vyhovující podmínce.</param>
        private void processSystemPackage(
            ActualPackageState packageState,
            UserInfo owner,
            ref HashSet<Guid> packagesToInstall
        )
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Zpracovávám balíček {0}, instalovaný systémovým ůčtem, pro uživatele {1}.", packageState.Package, owner);
            }

            bool isPackageInstallationNeeded;
            // A package that can only be launched, not installed, is decided by the registry
            // alone, whatever its install modes say.
            if (packageState.IsLaunchable && !packageState.IsInstallable)
            {
                isPackageInstallationNeeded = Registrykeeper.Instance.IsPackageInstallationNeeded(packageState, owner);
            }
            else
            {
                switch (packageState.Package.ModeSystem)
                {
                    case InstallModeSystemEnum.Allways:
                        isPackageInstallationNeeded = true;
                        break;
                    case InstallModeSystemEnum.Automatically:
                        // Vlastník registru je buď uživatel, nebo systém.
                        isPackageInstallationNeeded = Registrykeeper.Instance.IsPackageInstallationNeeded(packageState, owner);
                        break;
                    case InstallModeSystemEnum.Never:
                        isPackageInstallationNeeded = false;
                        break;
                    default:
                        throw new NotImplementedException(string.Format("Typ systémové instalace {0} není podporován.", packageState.Package.ModeSystem));
                }

                // User-mode rules are consulted only if the system mode did not already require
                // installation, and only while at least one user is logged in.
                if (!isPackageInstallationNeeded
                    && ClientCache.Instance.IsAnyUserActive()
                    )
                {
                    switch (packageState.Package.ModeUser)
                    {
                        case InstallModeUserEnum.Allways:
                            isPackageInstallationNeeded = true;
                            break;
                        case InstallModeUserEnum.Automatically:
                            isPackageInstallationNeeded = Registrykeeper.Instance.IsPackageInstallationNeeded(packageState, owner);
                            break;
                        case InstallModeUserEnum.Never:
                            isPackageInstallationNeeded = false;
                            break;
                        case InstallModeUserEnum.OnDemand:
                            // Wait mode never queues an install; it only repairs the registry's
                            // WrongDefinition marking so the package stays offered on demand.
                            processOnDemandPackage(packageState, owner);

                            isPackageInstallationNeeded = false;
                            break;
                        default:
                            throw new NotImplementedException(string.Format("Typ uživatelské instalace \"{0}\" není podporován.", packageState.Package.ModeUser));
                    }
                }
            }

            // A Contains check before Add on a HashSet is redundant; re-adding the same id would
            // not change the order of the set.
            if (isPackageInstallationNeeded
                && !packagesToInstall.Contains(packageState.PackageId))
            {
                packagesToInstall.Add(packageState.PackageId);
            }
        }

        /// <summary>
        /// Prověří instalační předpisy balíčku s indikátorem instalace "Uživatel".
        /// </summary>
        /// <param name="packageState">Stav, který prověřuje.</param>
        /// <param name="owner">Vlastník registru, pod nímž prověřuje.</param>
        /// <param name="packagesToInstall">Seznam balíčků k instalaci, ve kterém uchovává balíčky vyhovující podmínce.</param>
        private void processUserPackage(
            ActualPackageState packageState,
            UserInfo owner,
            ref HashSet<Guid> packagesToInstall
        )
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Zpracovávám balíček {0}, instalovaný uživatelským ůčtem, pro uživatele {1}.", packageState.Package, owner);
            }

            bool isPackageInstallationNeeded;
            // The modes are checked in priority order: Always beats No, No/No beats OneTime,
            // OneTime beats Wait. For example, ModeSystem=No with ModeUser=OneTime resolves
            // through the registry.
            if (packageState.IsLaunchable && !packageState.IsInstallable)
            {
                isPackageInstallationNeeded = Registrykeeper.Instance.IsPackageInstallationNeeded(packageState, owner);
            }
            else if (packageState.Package.ModeSystem == InstallModeSystemEnum.Allways
                || packageState.Package.ModeUser == InstallModeUserEnum.Allways
                )
            {
                isPackageInstallationNeeded = true;
            }
            else if (packageState.Package.ModeSystem == InstallModeSystemEnum.Never
                && packageState.Package.ModeUser == InstallModeUserEnum.Never
                )
            {
                // Balíček se nemá instalovat uživatelsky ani systémově.
                isPackageInstallationNeeded = false;
            }
            else if (packageState.Package.ModeSystem == InstallModeSystemEnum.Automatically ||
                packageState.Package.ModeUser == InstallModeUserEnum.Automatically)
            {
                // Balíček se má jednou instalovat na systém. Od toho se odvíjí instalace pro uživatele.
                // Zda už byl jednou nainstalován v rámci uživatele, je odděleno od operace systému.
                isPackageInstallationNeeded = Registrykeeper.Instance.IsPackageInstallationNeeded(packageState, owner);
            }
            else if (packageState.Package.ModeUser == InstallModeUserEnum.OnDemand)
            {
                // Balíček není potřeba instalovat, čeká na reakci uživatele.
                processOnDemandPackage(packageState, owner);

                isPackageInstallationNeeded = false;
            }
            else
            {
                // Nepokryté varianty - balíček se nemá instalovat.
                isPackageInstallationNeeded = false;
            }

            if (isPackageInstallationNeeded
                && !packagesToInstall.Contains(packageState.PackageId))
            {
                packagesToInstall.Add(packageState.PackageId);
            }
        }

        /// <summary>
        /// Zpracuje balíček "na vyžádání", to jest vrátí instalaci do stavu "balíček je k dispozici".
        /// </summary>
        /// <param name="packageState">Definice balíčku.</param>
        /// <param name="owner">Uživatel.</param>
        private void processOnDemandPackage(
            ActualPackageState packageState,
            UserInfo owner
        )
        {
            // Null arguments make this method do nothing, with no error.
            if (packageState != null && owner != null)
            {
                RegistryItem registryItem = Registrykeeper.Instance.GetPackageRegistryItem(packageState.PackageId, owner);
                if (registryItem != null)
                {
                    // A WrongDefinition record is cleared only once the definition has become
                    // complete and usable, so the next pass can treat the package as fresh.
                    if (registryItem.ItemState == RegistryItemStateEnum.WrongDefinition
                        && packageState.IsComplete
                        && (packageState.IsInstallable || packageState.IsLaunchable)
                        )
                    {
                        Registrykeeper.Instance.RemovePackage(packageState.PackageId, owner);
                    }
                }
                else
                {
                    // With no record yet, an incomplete or unusable definition is marked
                    // WrongDefinition so it shows as broken rather than as available.
                    if (!packageState.IsComplete
                        || (!packageState.IsInstallable && !packageState.IsLaunchable)
                        )
                    {
                        Registrykeeper.Instance.SetPackageState(packageState, owner, RegistryItemStateEnum.WrongDefinition);
                    }
                }
            }
        }
        #region Instalace
        /// <summary>
        /// Instaluje balíček.
        /// </summary>
        /// <param name="packageId">ID instalovaného balíčku.</param>
        /// <param name="user">Jméno uživatele, do které instalační záznamy zapisuje</param>
        /// <remarks>Spouští se z přijatého příkazu.</remarks>
        private void installPackage(Guid packageId, UserInfo user)
        {
            ActualPackageState packageState = packageStates[packageId];

            // An incomplete definition that is already installed is left as it is, with no
            // reinstall, because there is not enough definition to act on.
            if (!packageState.IsComplete)
            {
                if (!Registrykeeper.Instance.IsPackageInstalled(packageId, user))
                {
                    // Package state nemá kompletní definici balíčku, a balíček není instalován => vadná definice balíčku.
                    Registrykeeper.Instance.SetPackageState(packageState, user, RegistryItemStateEnum.WrongDefinition);
                    return;
                }
            }
            else
            {
                if (!packageState.IsInstallable)
                {
                    // A launch-only package is recorded as Installed without running the
                    // installer.
                    if (packageState.IsLaunchable)
                    {
                        // Balíček není instalovatelný, přesto se spustí
                        Registrykeeper.Instance.SetPackageState(packageState, user, RegistryItemStateEnum.Installed);
                        return;
                    }
                    else
                    {
                        // Balíček není instalatelný ani spustitelný => vadná definice balíčku
                        Registrykeeper.Instance.SetPackageState(packageState, user, RegistryItemStateEnum.WrongDefinition);
                        return;
                    }
                }

                RegistryItem registryItem = Registrykeeper.Instance.GetPackageRegistryItem(packageId, user);
                if (registryItem != null)
                {
                    if (registryItem.IsReinstallNeeded(packageState))
                    {
                        if (registryItem.ItemState == RegistryItemStateEnum.WrongDefinition)
                        {
                            // Žádný balíček by neměl být ve stavu "Vadná definice balíčku", to by nemělo nastat.
                            ActualPackageState cachedPackageState = registryItem.PackageState;
                            // The definition cached in the record is compared with the current
                            // one. If it still differs, a forced uninstall (when possible)
                            // followed by a reinstall is attempted. If it matches, only the
                            // registry state is refreshed.
                            if (cachedPackageState.IsReinstallNeeded(packageState))
                            {
                                // Vadný stav balíčku se nepodařilo vyřešit odinstalací a opětovnou instalací.
                                if (registryItem.IsUninstallable)
                                {
                                    // Balíček může být odinstalován - lze odinstalovat.
                                    ServiceRuntime.Instance.PackageInstaller.UninstallPackage(packageId, user, UserInfo.System, InstallRecordOperationEnum.UninstallAutomatic, false);
                                }
                                // Nainstaluji balíček.
                                ServiceRuntime.Instance.PackageInstaller.InstallPackage(packageId, user, UserInfo.System, InstallRecordOperationEnum.InstallAutomatic, false);
                            }
                            else
                            {
                                // Opětovná instalace vyřešila vadný stav balíčku.
                                Registrykeeper.Instance.UpdatePackageState(packageState, user);
                            }
                        }
                        else
                        {
                            // Balíček by měl být nainstalován.
                            ServiceRuntime.Instance.PackageInstaller.InstallPackage(packageId, user, UserInfo.System, InstallRecordOperationEnum.InstallAutomatic, false);
                        }
                    }
                    else
                    {
                        // When no reinstall is needed and the last attempt failed, the package is
                        // skipped so a failing installer is not retried on every pass.
                        if (registryItem.LastInstallationFailed)
                        {
                            if (Logger.Log.IsDebugEnabled)
                            {
                                Logger.Log.DebugFormat("Poslední pokus o instalaci balíčku {0} selhal, vyřazuji ho ze seznamu balíčků k instalaci.", packageState.Package);
                            }
                        }
                        else
                        {
                            // Balíček je nainstalován, ale může být upgradován
                            ServiceRuntime.Instance.PackageInstaller.InstallPackage(packageId, user, UserInfo.System, InstallRecordOperationEnum.InstallAutomatic, false);
                        }
                    }
                }
                else
                {
                    // Balíček není v seznamu nainstalovaných balíčků - musí být nainstalován
                    ServiceRuntime.Instance.PackageInstaller.InstallPackage(packageId, user, UserInfo.System, InstallRecordOperationEnum.InstallAutomatic, false);
                }
            }
        }
        #endregion

        #region Odinstalace
        /// <summary>
        /// Zkusí spustit odinstalaci balíčku.
        /// </summary>
        /// <param name="packageId">ID balíčku.</param>
        /// <param name="user">Uživatel</param>
        private void uninstallPackage(Guid packageId, UserInfo user)
        {
            RegistryItem registryItem = Registrykeeper.Instance.GetPackageRegistryItem(packageId, user);
            if (registryItem != null)
            {
                if (registryItem.PackageState != null
                    && registryItem.IsInstalled
                    && registryItem.PackageState.Package != null
                )
                {
                    Package package = registryItem.PackageState.Package;
                    List<UserInfo> installations = Registrykeeper.Instance.GetPackageInstallations(packageId);
                    switch (package.AccountType)
                    {
                        case AccountTypeEnum.System:
                            // A system-account package installed for several owners only has this
                            // owner's record removed. The real uninstall runs only for the last
                            // remaining installation.
                            if (installations.Count > 1)
                            {
                                Registrykeeper.Instance.RemovePackage(packageId, user);
                            }
                            else
                            {
                                proceedUninstall(packageId, user, registryItem, true);
                            }
                            break;
                        case AccountTypeEnum.User:
                            // For user installs, user data is deleted only when this is the
                            // package's only installation. A count of 0 would also give false.
                            bool deleteData = installations.Count == 1;
                            proceedUninstall(packageId, user, registryItem, deleteData);
                            break;
                        default:
                            throw new NotImplementedException(string.Format("Neznámý typ instalace balíčku: \"{0}\"", package.AccountType));
                    }
                }
                else
                {
                    // A record with no usable state or package, or one that is not installed, is
                    // just dropped from the registry.
                    Registrykeeper.Instance.RemovePackage(packageId, user);
                }
            }
        }

        /// <summary>
        /// Upraví záznam v seznamu balíčků v souladu se skutečným stavem a pokud je to potřeba, zavolá instalátor na jeho odinstalaci.
        /// </summary>
        /// <param name="packageId">ID balíčku.</param>
        /// <param name="user">Uživatel</param>
        /// <param name="registryItem">Stav balíčku v seznamu nainstalovaných balíčků.</param>
        /// <param name="deleteData">Příznak, zda se mají z lokálního disku odstranit také uživatelská data (pouze pro user instalace).</param>
        private void proceedUninstall(Guid packageId, UserInfo user, RegistryItem registryItem, bool deleteData)
        {
            // A package that cannot be uninstalled is only forgotten by the registry; the software
            // stays on disk.
            if (!registryItem.IsUninstallable)
            {
                Registrykeeper.Instance.RemovePackage(packageId, user);
            }
            else if (registryItem.ItemState == RegistryItemStateEnum.UninstallationFailed)
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("Poslední pokus o odinstalaci balíčku ID: \"{0}\" selhal, vyřazuji ho ze seznamu balíčků k odinstalaci.", packageId);
                }
            }
            else
            {
                ServiceRuntime.Instance.PackageInstaller.UninstallPackage(packageId, user, UserInfo.System, InstallRecordOperationEnum.UninstallAutomatic, deleteData);
            }
        }
        #endregion

        #region Vyhledávání závislostí
        /// <summary>
        /// Prověří balíčky v seznamu, zajistí, že ze seznamu budou odebrány balíčky neplatné s ohledem na závislosti a evidenci balíčků na cílovém pc.
        /// </summary>
        /// <param name="user">Uživatel, pro kterého hodnotí balíčky v seznamu.</param>
        /// <param name="packageList">Seznam balíčků, který se má implementovat.</param>
        private void filterWrongDependencies(UserInfo user, ref HashSet<Guid> packageList)
        {
            // Failures are removed from a copy because packageList is being enumerated. The
            // original is then refilled from that copy so the caller's set object keeps its
            // identity.
            HashSet<Guid> packageListCopy = new HashSet<Guid>(packageList);
            foreach (Guid packageId in packageList)
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("Vyhledávám zacyklení závislostí od balíčku {0}.", packageStates[packageId].Package);
                }
                List<List<Guid>> loopsFailedPaths = new List<List<Guid>>();
                // Dead ends are searched only when no loop was found, because a package whose
                // paths loop is removed anyway.
                findDependencyLoops(packageStates[packageId].Package, new List<Guid>(), ref loopsFailedPaths);
                if (loopsFailedPaths.Count > 0)
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.Debug("Odstraňuji zacyklené cesty závislostí:");
                    }
                    // Failures are registered only for packages still in the copy, so a package
                    // already removed on an earlier path is not registered twice.
                    registerDependencyFailure(packageListCopy, user, loopsFailedPaths);
                    filterPackageList(ref packageListCopy, loopsFailedPaths);
                }
                else
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("Vyhledávám slepých uliček závislostí od balíčku {0}.", packageStates[packageId].Package);
                    }
                    List<List<Guid>> impassesFailedPaths = new List<List<Guid>>();
                    findDependencyImpasses(packageStates[packageId].Package, new List<Guid>(), ref impassesFailedPaths);
                    if (impassesFailedPaths.Count > 0)
                    {
                        if (Logger.Log.IsDebugEnabled)
                        {
                            Logger.Log.Debug("Odstraňuji nesplnitelné cesty závislostí:");
                        }
                        registerDependencyFailure(packageListCopy, user, impassesFailedPaths);
                        filterPackageList(ref packageListCopy, impassesFailedPaths);
                    }
                }
            }
            // Clearing the set and then taking SymmetricExceptWith with the copy leaves exactly
            // the contents of the copy.
            packageList.Clear();
            packageList.SymmetricExceptWith(packageListCopy);
        }

        /// <summary>
        /// Vyhledá v zadaném balíčku závislosti, které se vrací ke zpracovávanému balíčku.
        /// </summary>
        /// <param name="package">Prohledávaný balíček.</param>
        /// <param name="parentPath">Cesta závislostí, kterou se k balíčku došlo.</param>
        /// <param name="loops">Seznam smyček. Každý prvek seznamu je seznam identifikátorů balíčků, kterými vede zacyklená cesta.</param>
        private void findDependencyLoops(Package package, List<Guid> parentPath, ref List<List<Guid>> loops)
        {
            // A package with no dependencies can never close a loop, so it adds no path and does
            // not recurse.
            if (package.PackageDependencies.Count > 0)
            {
                List<Guid> path = new List<Guid>(parentPath);
                path.Add(package.Id);

                foreach (Dependency dependency in package.PackageDependencies)
                {
                    // The reported path runs up to the package whose dependency closes the loop;
                    // the repeated id itself is not added to it. For A→B→A the path is [A, B].
                    if (path.Contains(dependency.PackageId))
                    {
                        loops.Add(path);
                        // Returning at the first loop means later dependencies of this package are
                        // not explored. One loop is enough to reject the path.
                        return; // Nalezená cesta smyčky, již nepotřebuji prozkoumávat.
                    }
                    ActualPackageState packageState;
                    // Dependencies with no known definition are skipped here;
                    // findDependencyImpasses catches them later.
                    if (tryGetPackageState(dependency.PackageId, out packageState))
                    {
                        findDependencyLoops(packageState.Package, path, ref loops);
                    }
                }
            }
        }

        /// <summary>
        /// Vyhledá v daném balíčku slepé uličky - závislosti typu instalace na balíčky, jejichž definice není k dispozici.
        /// </summary>
        /// <param name="package">Balíček, který se má prověřit.</param>
        /// <param name="parentPath">Cesta závislostí, kterou se k balíčku došlo.</param>
        /// <param name="impasses">Seznam slepých uliček. Každý prvek seznamu je seznam identifikátorů balíčků,
        /// ve kterém v závislostech jsou odkazy na balíčky, které nelze instalovat zde.</param>
        private void findDependencyImpasses(Package package, List<Guid> parentPath, ref List<List<Guid>> impasses)
        {
            if (package.PackageDependencies.Count > 0)
            {
                List<Guid> path = new List<Guid>(parentPath);
                path.Add(package.Id);
                foreach (Dependency dependency in package.PackageDependencies)
                {
                    // Slepá ulička se definuje pouze závislostí na "Instalovat".
                    if (dependency.Type == DependencyTypeEnum.Requires)
                    {
                        ActualPackageState packageState;
                        if (!tryGetPackageState(dependency.PackageId, out packageState))
                        {
                            // Definice balíčku není k dispozici.
                            impasses.Add(path);
                            return; // Slepá ulička, zjištění dostačující.
                        }
                        // Zpracování dalších závislostí
                        findDependencyImpasses(packageState.Package, path, ref impasses);
                    }
                }
            }
        }

        /// <summary>
        /// Vyhledá v zadaném balíčku závislosti, které se v rámci seznamu packageList nahrazují jiným balíčkem.
        /// </summary>
        /// <param name="package">Prohledávaný balíček.</param>
        /// <param name="packageList">Seznam platných balíčků.</param>
        /// <param name="path">Cesta závislostí, kterou se k balíčku došlo.</param>
        /// <param name="replacedPackages">Seznam cest k nahrazeným balíčkům v projednávané větvi.
        /// Každý prvek seznamu je seznam identifikátorů balíčků, kterými cesta vede.</param>
        private bool findReplacedPackages(Package package, HashSet<Guid> packageList, List<Guid> path, ref List<List<Guid>> replacedPackages)
        {
            bool isReplacedPackageSet = false;

            if (package.PackageDependencies.Count > 0)
            {
                foreach (Dependency dependency in package.PackageDependencies)
                {
                    // Only a replacement target that is itself in the list counts. A replaced
                    // package that is not offered is ignored.
                    if (dependency.Type == DependencyTypeEnum.Replace
                        && packageList.Contains(dependency.PackageId)
                        )
                    {
                        // Poznačíme si, že obsloužená cesta z tohoto balíčku odkazuje na nějaký nahrazený balíček.
                        isReplacedPackageSet = true;

                        // Z balíčku vede závislost, kterou proceduji, vytvořím novou cestu a jdu se dál prokousávat závislostmi.
                        List<Guid> newPath = new List<Guid>(path);
                        newPath.Add(dependency.PackageId);
                        ActualPackageState packageState;
                        // The path is recorded only at its deepest point, where the replaced
                        // package has no further replacements of its own in the list. For A
                        // replaces B replaces C the path is [B, C], so both B and C are removed
                        // and A survives.
                        if (!tryGetPackageState(dependency.PackageId, out packageState)
                            || !findReplacedPackages(packageState.Package, packageList, newPath, ref replacedPackages)
                            )
                        {
                            replacedPackages.Add(newPath);
                        }
                    }
                }
            }

            return isReplacedPackageSet;
        }

        /// <summary>
        /// Nalezne cesty závislostí typu instalace mezi balíčky v packageList.
        /// Cesta končí u balíčku, který nemá závislost instalace na žádný další balíček v packageList.
        /// </summary>
        /// <param name="package">Prozkoumávaný balíček</param>
        /// <param name="packageList">Seznam balíčků, který se může uplatňovat v cestě.</param>
        /// <param name="parentPath">Seznam předchozích prohledaných balíčků, které odkazují na závislost v odpovídající cestě.</param>
        /// <param name="paths">Seznam platných cest závislostí mezi balíčky v zadaném seznamu.
        /// Každý prvek seznamu je seznam identifikátorů balíčků, kterými vede platná cesta.</param>
        private void findSequentialityPaths(
            Package package,
            HashSet<Guid> packageList,
            List<Guid> parentPath,
            ref List<List<Guid>> paths
        )
        {
            // Every package produces at least one path, even with no dependencies, so every
            // package ends up in the sort output.
            List<Guid> path = new List<Guid>(parentPath);
            path.Add(package.Id);

            bool isLinkSet = false; // Nalezena cesta závislosti mezi balíčky v packageList.

            if (package.PackageDependencies.Count > 0)
            {
                foreach (Dependency dependency in package.PackageDependencies)
                {
                    if (packageList.Contains(dependency.PackageId)
                        && (dependency.Type == DependencyTypeEnum.Requires || dependency.Type == DependencyTypeEnum.MustBeAfter)
                        )
                    {
                        isLinkSet = true;

                        // The indexer is safe because only ids in packageList, all of which passed
                        // tryGetPackageState, are followed. Loops were filtered out earlier, so
                        // the recursion ends.
                        findSequentialityPaths(packageStates[dependency.PackageId].Package, packageList, path, ref paths);
                    }
                }
            }

            if (!isLinkSet)
            {
                // Balíček nemá závislost na dalším balíčku v seznamu, cesta zde končí.
                paths.Add(path);
            }
        }

        /// <summary>
        /// Odstraní z packageList balíčky, které jsou nahrazeny jinými balíčky v seznamu.
        /// Současně vyhledá všechny platné cesty závislostí mezi nimi a na základě toho
        /// seřadí balíčky v packageList.
        /// </summary>
        /// <param name="packageList">Seznam platných balíčků.</param>
        private void proceedDependencies(ref HashSet<Guid> packageList)
        {
            if (packageList.Count > 0)
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Zahajuji zpracování závislostí.");
                }

                List<List<Guid>> failedPaths = new List<List<Guid>>();

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Vyhledávám nahrazené balíčky.");
                }
                foreach (Guid packageId in packageList)
                {
                    findReplacedPackages(packageStates[packageId].Package, packageList, new List<Guid>(), ref failedPaths);
                }
                filterPackageList(ref packageList, failedPaths);

                List<List<Guid>> paths = new List<List<Guid>>();

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Vyhledávám platné cesty závislostí.");
                }
                foreach (Guid packageId in packageList)
                {
                    findSequentialityPaths(packageStates[packageId].Package, packageList, new List<Guid>(), ref paths);
                }

                if (paths.Count > 0)
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.Debug("Zahajuji třídění balíčků dle závislostí.");
                    }
                    // Paths are sorted longest first, so depthOccurenceList[d] counts the paths
                    // long enough to have a position d, and those paths are exactly
                    // paths[0..count-1].
                    paths.Sort(compareListsByLength);

                    int longestPathLen = paths[0].Count;
                    // depthOccurenceList[i] is the number of paths longer than i. For path lengths
                    // 3, 2, 1 it becomes [3, 2, 1].
                    int[] depthOccurenceList = new int[longestPathLen];

                    foreach (List<Guid> path in paths)
                    {
                        for (int i = 0; i < path.Count; i++)
                        {
                            depthOccurenceList[i]++;
                        }
                    }

                    packageList.Clear();
                    // Reading from the deepest position up places dependencies before their
                    // dependents. For the path [A, B, C], with A needing B and B needing C, the
                    // order is C, B, A.
                    for (int depthIndex = longestPathLen - 1; depthIndex >= 0; depthIndex--)
                    {
                        for (int pathIndex = 0; pathIndex < depthOccurenceList[depthIndex]; pathIndex++)
                        {
                            Guid packageId = paths[pathIndex][depthIndex];
                            // A package shared by several paths is kept at its first, deepest
                            // position.
                            if (!packageList.Contains(packageId))
                            {
                                packageList.Add(packageId);
                            }
                        }
                    }

                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.Debug("Ukončuji třídění balíčků dle závislostí.");
                    }
                }

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Ukončuji zpracování závislostí.");
                }
            }
        }

        /// <summary>
        /// Označí balíčky na cestách jako vadné.
        /// </summary>
        /// <param name="packageList">Seznam balíčků</param>
        /// <param name="user">Uživatel</param>
        /// <param name="failedPaths">Seznam vadných cest balíčků.</param>
        private void registerDependencyFailure(
            HashSet<Guid> packageList,
            UserInfo user,
            List<List<Guid>> failedPaths
        )
        {
            foreach (List<Guid> path in failedPaths)
            {
                foreach (Guid packageId in path)
                {
                    ActualPackageState packageState;
                    if (packageList.Contains(packageId) && tryGetPackageState(packageId, out packageState))
                    {
                        RegistryItem registryItem = Registrykeeper.Instance.GetPackageRegistryItem(packageId, user);
                        // A package that is already installed keeps its current registry state;
                        // only one that is missing or not installed is marked DependencyFailed.
                        if (registryItem == null || !registryItem.IsInstalled)
                            Registrykeeper.Instance.SetPackageState(packageState, user, RegistryItemStateEnum.DependencyFailed);
                        // Nainstalovaný balíček zůstává ve svém stavu.

                        // Balíček zaregistruji do mezipaměti uživatele, žádné další operace s ním se neprovádějí.
                        UserPackageCache.Instance.AddUserPackage(user, packageId);
                    }
                }
            }
        }

        /// <summary>
        /// Z packageList odstraní balíčky ze zadaných cest.
        /// </summary>
        /// <param name="packageList">Seznam balíčků.</param>
        /// <param name="pathsToRemove">Seznam cest balíčků.</param>
        private void filterPackageList(ref HashSet<Guid> packageList, List<List<Guid>> pathsToRemove)
        {
            foreach (List<Guid> path in pathsToRemove)
            {
                if (Logger.Log.IsDebugEnabled && path.Count > 0)
                {
                    List<string> packageNames = new List<string>();
                    foreach (Guid packageId in path)
                    {
                        // Logging indexes packageStates, which would throw for an id with no
                        // state. findReplacedPackages can add such an id to a path.
                        packageNames.Add(packageStates[packageId].Package.ToString());
                    }
                    Logger.Log.Debug("Odstraňuji cestu závislostí:\n" + string.Join(" -> ", packageNames.ToArray()));
                }

                foreach (Guid packageId in path)
                {
                    if (packageList.Contains(packageId))
                    {
                        packageList.Remove(packageId);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Vyhledá stav balíčku v seznamu známých stavů, případně v mezipaměti balíčků.
        /// </summary>
        /// <param name="packageId">ID balíčku.</param>
        /// <param name="packageState">Stav balíčku - určí se v metodě.</param>
        /// <returns>Příznak, zda je stav balíčku dostupný (true)
        /// nebo nikoli (false - a packageState obsahuje null).</returns>
        protected bool tryGetPackageState(Guid packageId, out ActualPackageState packageState)
        {
            bool result;
            // A null entry stored in packageStates counts as missing, and the package cache is not
            // consulted for it.
            if (this.packageStates.TryGetValue(packageId, out packageState))
            {
                result = packageState != null;
            }
            else if (PackageCache.Instance.TryGetById(packageId, out packageState) && packageState != null)
            {
                // A state found in the package cache is memoised in packageStates, so later
                // lookups by direct indexer succeed.
                this.packageStates.Add(packageState.PackageId, packageState);
                result = true;
            }
            else
            {
                packageState = null;
                result = false;
            }
            return result;
        }

        private int compareListsByLength(List<Guid> x, List<Guid> y)
        {
            // The arguments are reversed, so longer lists sort first.
            return y.Count.CompareTo(x.Count);
        }

        public PackageResponseWoker(PackageResponse response, bool differencialQuery)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }
            this.response = response;
            systemPackageList = new HashSet<Guid>();
            userPackageLists = new Dictionary<UserInfo, HashSet<Guid>>();
            // The packages from the response are copied, so states added from the package cache do
            // not change response.Packages.
            packageStates = new Dictionary<Guid, ActualPackageState>(response.Packages);
            this.differencialQuery = differencialQuery;
        }
    }
}
