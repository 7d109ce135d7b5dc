/*
 * Keeps an in-memory set of package ids for each user and turns those ids into UserPackage views
 * by combining package state from PackageCache with registry items from Registrykeeper. One
 * instance exists between Init and Uninit, and Instance returns null outside that window, so Init
 * must run before any lookup. A single ReaderWriterLockSlim guards the user-to-ids dictionary, and
 * readers get copies of the id sets from getUserPackageIdList. The UserInfo.System entry holds
 * shared packages, which the lookups merge into an ordinary user's results; for an id in both, the
 * user's own entry wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Core.Packages;
using ZalleTor.App.Core.Packages.Registry;
using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Core.Clients
{
    internal class UserPackageCache
    {
        /// <summary>
        /// Private, so an instance can only be created by Init.
        /// </summary>
        private UserPackageCache() { }

        /// <summary>
        /// Stays null until Init runs and is reset to null by Uninit; Instance hands it out as is
        /// and never creates it.
        /// </summary>
        private static UserPackageCache instance = null;
        /// <summary>
        /// Serializes Init and Uninit, so two concurrent Init calls still create a single instance.
        /// </summary>
        private static object singletonLock = new object();

        /// <summary>
        /// Maps each user to its package ids, with the UserInfo.System key holding the shared ids;
        /// lookups use UserInfo's own equality and hash code.
        /// </summary>
        private Dictionary<UserInfo, HashSet<Guid>> userPackagesList = new Dictionary<UserInfo, HashSet<Guid>>();
        /// <summary>
        /// Guards userPackagesList and the sets inside it. With the default no-recursion policy a
        /// thread already holding it must not call getUserPackageIdList, which enters the read lock
        /// again.
        /// </summary>
        private System.Threading.ReaderWriterLockSlim cacheLocker = new System.Threading.ReaderWriterLockSlim();

        static internal UserPackageCache Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Calling Init twice is harmless: the second call finds the instance and does nothing.
        /// </summary>
        static public void Init()
        {
            lock (singletonLock)
            {
                if (instance == null)
                {
                    if (Logger.Log.IsInfoEnabled) { Logger.Log.Info("Inicializuji cache seznamů balíčků pro jednotlivé uživatele."); }

                    instance = new UserPackageCache();
                }
            }
        }

        static public void Uninit()
        {
            lock (singletonLock)
            {
                if (instance != null)
                {
                    if (Logger.Log.IsInfoEnabled) { Logger.Log.Info("Čistím cache seznamů balíčků pro jednotlivé uživatele."); }

                    // The cache is emptied before the reference is dropped, so code still holding
                    // the old instance sees no entries.
                    instance.Clear();
                    instance = null;
                }
            }
        }

        /// <summary>
        /// Merges ids into the user's set and creates the set if it is missing. A null user or a
        /// null sequence is ignored, repeated ids collapse in the HashSet, and UserInfo.System is
        /// accepted here.
        /// </summary>
        internal void AddPackageListRange(UserInfo user, IEnumerable<Guid> userPackages)
        {
            if ((user != null) && (userPackages != null))
            {
                cacheLocker.EnterWriteLock();
                try
                {
                    HashSet<Guid> packageList;
                    if (userPackagesList.TryGetValue(user, out packageList))
                    {
                        foreach (Guid packageId in userPackages)
                        {
                            if (!packageList.Contains(packageId))
                            {
                                packageList.Add(packageId);
                            }
                        }
                    }
                    else
                    {
                        // The new set copies the incoming ids, so later changes to the caller's
                        // collection do not reach the cache.
                        packageList = new HashSet<Guid>(userPackages);
                        userPackagesList[user] = packageList;
                    }
                }
                finally { cacheLocker.ExitWriteLock(); }
            }
        }

        internal void AddUserPackage(UserInfo user, Guid packageId)
        {
            if (user != null)
            {
                // The upgradeable read lock lets the lookup run before the write lock is taken.
                // Only one thread can hold it at a time, so no other writer changes the dictionary
                // between the check and the upgrade.
                cacheLocker.EnterUpgradeableReadLock();
                try
                {
                    HashSet<Guid> packageList;
                    if (userPackagesList.TryGetValue(user, out packageList))
                    {
                        if (!packageList.Contains(packageId))
                        {
                            cacheLocker.EnterWriteLock();
                            try { packageList.Add(packageId); }
                            finally { cacheLocker.ExitWriteLock(); }
                        }
                    }
                    else
                    {
                        // The set is built before the write lock is taken, because only the
                        // dictionary insert needs exclusive access.
                        packageList = new HashSet<Guid>();
                        packageList.Add(packageId);
                        cacheLocker.EnterWriteLock();
                        try { userPackagesList[user] = packageList; }
                        finally { cacheLocker.ExitWriteLock(); }
                    }
                }
                finally { cacheLocker.ExitUpgradeableReadLock(); }
            }
        }

        /// <summary>
        /// Returns views of the user's own packages first, then of system packages the user does
        /// not hold; a null or System user gets an empty list. For example, user ids {A,B} and
        /// system ids {B,C} give A and B with the user as owner, then C with System as owner. Ids
        /// that getUserPackage cannot turn into a view are skipped.
        /// </summary>
        internal List<UserPackage> GetUserPackageList(UserInfo user)
        {
            List<UserPackage> userPackages = new List<UserPackage>();
            if ((user != null) && (user != UserInfo.System))
            {
                HashSet<Guid> userPackageIds = getUserPackageIdList(user);
                foreach (Guid packageId in userPackageIds)
                {
                    var package = getUserPackage(user, packageId, user);
                    if (package != null)
                        userPackages.Add(package);
                }

                // Each getUserPackageIdList call takes and releases the read lock on its own, so
                // the two id snapshots can come from different moments.
                var systemPackageIds = getUserPackageIdList(UserInfo.System);
                foreach (Guid packageId in systemPackageIds)
                {
                    if (!userPackageIds.Contains(packageId))
                    {
                        var package = getUserPackage(user, packageId, UserInfo.System);
                        if (package != null)
                            userPackages.Add(package);
                    }
                }
            }

            return userPackages;
        }

        /// <summary>
        /// Looks for the id in the user's cached set under the read lock. getUserPackage takes no
        /// cacheLocker lock, so calling it here does not enter the lock a second time.
        /// </summary>
        internal UserPackage GetUserPackage(UserInfo user, Guid packageId)
        {
            UserPackage userPackage = null;
            if ((user != null) && (user != UserInfo.System))
            {
                cacheLocker.EnterReadLock();
                try
                {
                    HashSet<Guid> packageList;
                    if (userPackagesList.TryGetValue(user, out packageList) && packageList.Contains(packageId))
                        userPackage = getUserPackage(user, packageId, user);
                }
                finally { cacheLocker.ExitReadLock(); }

                // For this fallback, system membership comes from Registrykeeper's package list
                // rather than the cached System entry. The view is built with System as owner, so
                // it carries System's registry state.
                if (userPackage == null)
                {
                    // Jako fallback zkusim ověřit, zda je mezi globálními systémovými balíčky.
                    var systemPackageList = new HashSet<Guid>(Registrykeeper.Instance.GetPackageList(UserInfo.System));
                    if (systemPackageList.Contains(packageId))
                        userPackage = getUserPackage(user, packageId, UserInfo.System);
                }
            }

            return userPackage;
        }

        /// <summary>
        /// Always returns a new set the caller may change. With includeSystem, user ids {A,B} and
        /// system ids {B,C} give {A,B,C}; a null or System user gets an empty set whatever the
        /// flag.
        /// </summary>
        internal HashSet<Guid> GetUserPackageIdList(UserInfo user, bool includeSystem)
        {
            HashSet<Guid> userPackageIds;
            if ((user != null) && (user != UserInfo.System))
            {
                userPackageIds = getUserPackageIdList(user);
                if (includeSystem)
                {
                    var systemPackageIds = getUserPackageIdList(UserInfo.System);
                    foreach (var systemPackageId in systemPackageIds)
                    {
                        if (!userPackageIds.Contains(systemPackageId))
                            userPackageIds.Add(systemPackageId);
                    }
                }
            }
            else
            {
                userPackageIds = new HashSet<Guid>();
            }

            return userPackageIds;
        }

        /// <summary>
        /// A copy of the cached system ids, or an empty set if none were ever added.
        /// </summary>
        internal HashSet<Guid> GetSystemPackageIdList()
        {
            return getUserPackageIdList(UserInfo.System);
        }

        /// <summary>
        /// Drops the user's whole entry. The System entry cannot be removed here, only by Clear.
        /// </summary>
        internal void RemoveUserPackageList(UserInfo user)
        {
            if (Logger.Log.IsDebugEnabled) { Logger.Log.DebugFormat("RemoveUserPackageList() - Start\tuser: {0}", user); }

            if ((user != null) && (user != UserInfo.System))
            {
                cacheLocker.EnterUpgradeableReadLock();
                try
                {
                    if (userPackagesList.ContainsKey(user))
                    {
                        cacheLocker.EnterWriteLock();
                        try { userPackagesList.Remove(user); }
                        finally { cacheLocker.ExitWriteLock(); }
                    }
                }
                finally
                {
                    cacheLocker.ExitUpgradeableReadLock();
                }
            }

            if (Logger.Log.IsDebugEnabled) { Logger.Log.DebugFormat("RemoveUserPackageList() - End\tuser: {0}", user); }
        }

        /// <summary>
        /// Removes a single id. Unlike RemoveUserPackageList it accepts UserInfo.System, and a set
        /// left empty stays in the dictionary.
        /// </summary>
        internal void RemovePackage(UserInfo user, Guid packageId)
        {
            if (user != null)
            {
                cacheLocker.EnterUpgradeableReadLock();
                try
                {
                    HashSet<Guid> packageList;
                    if (userPackagesList.TryGetValue(user, out packageList) && (packageList != null) && packageList.Contains(packageId))
                    {
                        cacheLocker.EnterWriteLock();
                        try { packageList.Remove(packageId); }
                        finally { cacheLocker.ExitWriteLock(); }
                    }
                }
                finally { cacheLocker.ExitUpgradeableReadLock(); }
            }
        }

        /// <summary>
        /// True when the id is in the user's own set or in the System set; a null or System user
        /// always gets false. Only cached ids are checked, so this can be true for an id whose view
        /// GetUserPackage would not build.
        /// </summary>
        internal bool IsUserPackageAvailable(UserInfo user, Guid packageId)
        {
            bool isAvailable;
            if ((user != null) && (user != UserInfo.System))
            {
                HashSet<Guid> userPackageList = getUserPackageIdList(user);
                if (userPackageList.Contains(packageId))
                {
                    isAvailable = true;
                }
                else
                {
                    HashSet<Guid> systemPackageList = getUserPackageIdList(UserInfo.System);
                    isAvailable = systemPackageList.Contains(packageId);
                }
            }
            else
            {
                isAvailable = false;
            }

            return isAvailable;
        }

        /// <summary>
        /// Empties every entry, the System one included.
        /// </summary>
        internal void Clear()
        {
            cacheLocker.EnterWriteLock();
            try { userPackagesList.Clear(); }
            finally { cacheLocker.ExitWriteLock(); }
        }

        /// <summary>
        /// Live state from PackageCache takes precedence; without it, the registry item's stored
        /// PackageState is used. The registry item is looked up under owner, not user, so a system
        /// package shown to a user reflects System's registry record. With neither source available
        /// it returns null.
        /// </summary>
        private UserPackage getUserPackage(UserInfo user, Guid packageId, UserInfo owner)
        {
            App.Base.Package.ActualPackageState packageState = PackageCache.Instance.GetById(packageId);
            RegistryItem registryItem = Registrykeeper.Instance.GetPackageRegistryItem(packageId, owner);

            UserPackage userPackage;
            if (packageState != null)
            {
                userPackage = prepareUserPackage(packageState, registryItem);
            }
            else if (registryItem != null)
            {
                userPackage = prepareUserPackage(registryItem.PackageState, registryItem);
            }
            else
            {
                userPackage = null;
            }

            return userPackage;
        }

        /// <summary>
        /// Returns null when the state or its Package is missing or the package is hidden, which is
        /// how hidden packages drop out of every list. A registry item, when present, sets the
        /// state one to one.
        /// </summary>
        private UserPackage prepareUserPackage(App.Base.Package.ActualPackageState packageState, RegistryItem registryItem)
        {
            UserPackage package = null;
            if ((packageState != null) && (packageState.Package != null) && !packageState.Package.IsHidden)
            {
                package = new UserPackage(packageState);
                package.IconPath = App.Core.Runtime.ServiceRuntime.IconCache.GetPackageFilePath(packageState.PackageId, packageState.Package.IconFileName);

                if (registryItem != null)
                {
                    switch (registryItem.ItemState)
                    {
                        case RegistryItemStateEnum.Installed:
                            package.State = UserPackageStateEnum.IsInstalled;
                            // DateTime.MinValue marks an unset date, so in that case
                            // InstallationDate keeps whatever the UserPackage constructor gave it.
                            if (registryItem.InstallationDate != DateTime.MinValue)
                                package.InstallationDate = registryItem.InstallationDate;
                            break;

                        case RegistryItemStateEnum.InstallationFailed:
                            package.State = UserPackageStateEnum.InstallationFailed;
                            break;

                        case RegistryItemStateEnum.UninstallationFailed:
                            package.State = UserPackageStateEnum.UninstallationFailed;
                            break;

                        case RegistryItemStateEnum.WrongDefinition:
                            package.State = UserPackageStateEnum.ErrorStructure;
                            break;

                        case RegistryItemStateEnum.DependencyFailed:
                            package.State = UserPackageStateEnum.DependencyFailed;
                            break;

                        // Any other registry state throws, and the exception passes out through
                        // the public lookup that asked for the view.
                        default:
                            throw new NotImplementedException(string.Format("Neznámý stav balíčku: \"{0}\".", registryItem.ItemState));
                    }
                }
                else
                {
                    // With no registry item the state comes from the definition alone. An
                    // installable package is Available, a launchable one that needs no
                    // installation is IsInstalled, and any other or incomplete one is
                    // ErrorStructure.
                    if (packageState.IsComplete)
                    {
                        if (packageState.IsInstallable)
                        {
                            package.State = UserPackageStateEnum.Available;
                        }
                        else
                        {
                            if (packageState.IsLaunchable)
                                package.State = UserPackageStateEnum.IsInstalled;
                            else
                                package.State = UserPackageStateEnum.ErrorStructure;
                        }
                    }
                    else
                    {
                        package.State = UserPackageStateEnum.ErrorStructure;
                    }
                }
            }

            return package;
        }

        /// <summary>
        /// Copies the user's set under the read lock, so callers can add to or enumerate the result
        /// without holding the lock. A user with no entry gets an empty set.
        /// </summary>
        private HashSet<Guid> getUserPackageIdList(UserInfo user)
        {
            HashSet<Guid> packageIds;

            cacheLocker.EnterReadLock();
            try
            {
                if (userPackagesList.TryGetValue(user, out packageIds))
                    packageIds = new HashSet<Guid>(packageIds);
                else
                    packageIds = new HashSet<Guid>();
            }
            finally { cacheLocker.ExitReadLock(); }

            return packageIds;
        }
    }
}
