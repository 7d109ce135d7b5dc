using System;
using System.Collections.Generic;
using System.Threading;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.Client.Service;

namespace ZalleTor.App.Client.Packages {
	/// <summary>
	/// Process-wide cache of the user's offered packages plus a separate name cache that keeps
	/// names of packages no longer offered.
	/// </summary>
	public class PackageCache {
		#region singleton stuff, rozhraní
		private static PackageCache instance = new PackageCache();
		private PackageCache() {
		}
		public static PackageCache Instance {
			get { return instance; }
		}
		#endregion

		///<summary>Nabízené balíčky.</summary>
		private Dictionary<Guid, UserPackage> packages = new Dictionary<Guid, UserPackage>();

		///<summary>Zámek pro balíčky.</summary>
		private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

		///<summary>Name Cache pro dodatečnou potvrzovanou informaci o názvech aplikací.</summary>
		private Dictionary<Guid, string> packageNames = new Dictionary<Guid, string>();

		///<summary>Zámek pro názvy balíčků.</summary>
		private ReaderWriterLockSlim lockerNames = new ReaderWriterLockSlim();

		///<summary>Event signalizující aktualizaci provedení aktualizace cache.</summary>
		public event EventHandler<PackageListActualizedEventArgs> PackageListActualizedEvent;

		///<summary>
		///Čas poslední aktualizace cache dat. Jedná se o aktualizaci načtením dat z agenta. Slouží
		///formulářům pro průběžné řízení zero-configuration soudržnosti jejich dat s aktuálním stavem
		///na agentu.
		///</summary>
		private DateTime? lastActualization = null;
		public DateTime? LastActualization {
			get {
				// A plain lock, separate from the reader-writer locks that guard the dictionaries.
				lock (this) {
					return lastActualization;
				}
			}
			set {
				lock (this) {
					lastActualization = value;
				}
			}
		}

		public List<UserPackage> GetPackages() {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.GetPackages() spuštěno...");
			}
			locker.EnterReadLock();
			List<UserPackage> result = null;
			try {
				result = new List<UserPackage>(packages.Values);
			} finally {
				locker.ExitReadLock();
			}
			// Sorted outside the lock on a copy, so callers may change the list freely.
			result.Sort(new UserPackageComparer());
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.GetPackages() hotovo, result.Count = {0}", result.Count);
			}
			return result;
		}

		public int Count {
			get {
				locker.EnterReadLock();
				try {
					int result = packages.Count;
					if (Logger.Log.IsDebugEnabled) {
						Logger.Log.DebugFormat("PackageCache.Count result = {0}", result);
					}
					return result;
				} finally {
					locker.ExitReadLock();
				}
			}
		}

		public UserPackage GetPackage(Guid packageId) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.GetPackage() spuštěno ID = {0}", packageId);
			}
			UserPackage result = null;
			locker.EnterReadLock();
			try {
				packages.TryGetValue(packageId, out result);
			} finally {
				locker.ExitReadLock();
			}
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.GetPackage() hotovo, result = {0}", result);
			}
			return result;
		}

		/// <summary>
		/// Order: offered package, then name cache, then server; an empty ID or no name gives the
		/// GUID text.
		/// </summary>
		public static string GetPackageName(Guid packageId) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.GetPackageName() spuštěno ID = {0}", packageId);
			}
			string result = null;
			if (packageId != Guid.Empty) {
				UserPackage package = Instance.GetPackage(packageId);
				if (package != null) {
					result = package.Name;
				} else {
					result = instance.findPackageName(packageId);
				}
			}
			if (string.IsNullOrEmpty(result)) {
				result = packageId.ToString();
			}
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.GetPackageName() hotovo, result = {0}", result);
			}
			return result;
		}

		private bool refreshRunning = false;

		///<summary>
		///Pokusí se o nové načtení celé cache. Pokud se něco změnilo, tak probíhne notifikace.
		///Pokud refresh běží, tak se nespustí v dalším vlákně, ale metoda se okamžitě ukončí.
		///</summary>
		///<param name="notifyRequired">Zda se má notifikovat i v případě, že nikdo na notifikaci nečeká.</param>
		public void TryRefresh(bool notifyRequired) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.TryRefresh() spuštěno...");
				Logger.Log.DebugFormat("  notifyRequired = {0}", notifyRequired);
			}
			bool wasChange;
			// refreshRunning is a plain unsynchronized flag shared by both TryRefresh overloads; a
			// call made while either runs returns at once.
			if (refreshRunning) {
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.DebugFormat("PackageCache.TryRefresh() ukončuji už jednou běží...");
				}
				return;
			}
			try {
				refreshRunning = true;
				// načtu ze serveru
				List<UserPackage> newPackages = ServiceProvider.GetUserPackages();
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.DebugFormat("  načteno {0} balíčků ...", newPackages != null ? newPackages.Count : 0);
				}
				// nahradím cache, získám zda se něco změnilo a jestli je třeba notifikovat
				bool shouldNotify;
				wasChange = actualizeCache(newPackages, out shouldNotify);
			} finally {
				refreshRunning = false;
			}
			// The event fires after refreshRunning is reset and outside the write lock.
			if (wasChange) {
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.DebugFormat("  propagace změn...");
				}
				// Always passes true here, so the shouldNotify computed by actualizeCache does not
				// reach listeners.
				propagateCacheChange(true);
			}
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.TryRefresh() hotovo, wasChange = {0}", wasChange);
			}
		}

		///<summary>
		///Provede načtení prvku pro jeden package ID.
		///Pokud refresh řého prvku běží, tak se nespustí v dalším vlákně, ale metoda se okamžitě ukončí.
		///</summary>
		///<param name="packageId">ID aplikace, pro kterou se má načíst stav.</param>
		///<returns>Zda se něco změnilo.</returns>
		public bool TryRefresh(Guid packageId) {
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.TryRefresh() [single] spuštěno...");
				Logger.Log.DebugFormat("  packageId = {0}", packageId);
			}
			bool wasChange;
			// Returns false when skipped, the same as no change.
			if (refreshRunning) {
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.DebugFormat("PackageCache.TryRefresh() ukončuji už jednou běží...");
				}
				return false;
			}
			try {
				refreshRunning = true;
				// načtu ze serveru
				UserPackage actualState = ServiceProvider.GetUserPackage(packageId);
				// changena cache pro jeden prvek
				wasChange = actualizeCacheSingleItem(packageId, actualState);
			} finally {
				refreshRunning = false;
			}
			if (wasChange) {
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.DebugFormat("  propagace změn...");
				}
				propagateCacheChange(false);
			}
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("PackageCache.TryRefresh() [single] hotovo, wasChange = {0}", wasChange);
			}
			return wasChange;
		}

		///<summary>Zveřejně změnu cache.</summary>
		private void propagateCacheChange(bool shouldNotify) {
			// The event gets both the previous and the new timestamp; previous is null on the
			// first change.
			DateTime? lastActualization = this.lastActualization;
			this.lastActualization = DateTime.Now;
			if (PackageListActualizedEvent != null) {
				PackageListActualizedEventArgs args = new PackageListActualizedEventArgs(lastActualization, this.lastActualization.Value,
					GetPackages(), shouldNotify);
				PackageListActualizedEvent(this, args);
			}
		}

		///<summary>Provede nahrazení prvku v cache, když se jedná o změnu pro single item.</summary>
		private bool actualizeCacheSingleItem(Guid packageId, UserPackage actualState) {
			bool changed = false;
			locker.EnterWriteLock();
			try {
				// mám prvek v balíčcích ze které vyplývá jeho ID?
				if (actualState != null) {
					UserPackage oldState;
					if (packages.TryGetValue(packageId, out oldState)) {
						if (!oldState.Equals(actualState)) {
							// vyměním
							packages[packageId] = actualState;
							cacheName(actualState);
							// signalizuji
							changed = true;
							if (Logger.Log.IsDebugEnabled) {
								Logger.Log.DebugFormat("  actualizeCacheSingle() změna v ID = " + packageId);
							}
						}
					} else {
						// není tam, tak prvek přidám
						packages[packageId] = actualState;
						cacheName(actualState);
						// signalizuji
						changed = true;
						if (Logger.Log.IsDebugEnabled) {
							Logger.Log.DebugFormat("  actualizeCacheSingle() přidáno ID = " + packageId);
						}
					}
				} else {
					// nemám na serveru prvek, je tedy třeba ho odebrat z cache
					packages.Remove(packageId);
					// signalizuji
					changed = true;
					if (Logger.Log.IsDebugEnabled) {
						Logger.Log.DebugFormat("  actualizeCacheSingle() odstraněno ID = " + packageId);
					}
				}
			} finally {
				locker.ExitWriteLock();
			}
			return changed;
		}

		///<summary>Provede nahrazení ceché kolekce novými daty.</summary>
		private bool actualizeCache(List<UserPackage> newPackages, out bool shouldNotify) {
			bool changed = false;
			shouldNotify = false;
			locker.EnterWriteLock();
			try {
				// přechozí ID pro zjištění odebraných
				HashSet<Guid> receivedPackageIds = new HashSet<Guid>();
				// aktualizace od nového, yjistím nové přidané balíčky
				foreach (UserPackage newPackage in newPackages) {
					UserPackage oldPackage;
					if (packages.TryGetValue(newPackage.PackageId, out oldPackage)) {
						if (!oldPackage.Equals(newPackage)) {
							if (Logger.Log.IsDebugEnabled) {
								Logger.Log.DebugFormat("  actualizeCache() změna v ID = " + newPackage.PackageId);
							}
							packages[newPackage.PackageId] = newPackage;
							cacheName(newPackage);
							changed = true;
						}
					} else {
						packages[newPackage.PackageId] = newPackage;
						cacheName(newPackage);
						changed = true;
						// Only additions and removals request notification; a changed existing
						// package does not.
						shouldNotify = true;
						if (Logger.Log.IsDebugEnabled) {
							Logger.Log.DebugFormat("  actualizeCache() přidáno ID = " + newPackage.PackageId);
						}
					}
					// zapamatuji si agent ID nového prvku
					receivedPackageIds.Add(newPackage.PackageId);
				}
				// najdu packageId, které již ve starém jsou, a takové co zůstaly v receivedPackageIds fakticky 
				// nepřišly ze serveru, jsou tedy tím, co se odebírá
				HashSet<Guid> removedPackageIds = new HashSet<Guid>();
				// Removals are collected first because a Dictionary cannot be modified while its
				// keys are enumerated.
				foreach (Guid oldPackageId in packages.Keys) {
					if (!receivedPackageIds.Contains(oldPackageId)) {
						removedPackageIds.Add(oldPackageId);
					}
				}
				changed = changed || removedPackageIds.Count > 0;
				shouldNotify = shouldNotify || removedPackageIds.Count > 0;
				foreach (Guid removedPackageId in removedPackageIds) {
					// Removed packages keep their entry in packageNames, so their names stay
					// resolvable.
					packages.Remove(removedPackageId);
					if (Logger.Log.IsDebugEnabled) {
						Logger.Log.DebugFormat("  actualizeCache() odstraněno ID = " + removedPackageId);
					}
				}
			} finally {
				locker.ExitWriteLock();
			}
			return changed;
		}

		/// <summary>
		/// Called while holding the package write lock; the names lock is always taken after it,
		/// never the reverse.
		/// </summary>
		private void cacheName(UserPackage item) {
			if (item != null) {
				try {
					lockerNames.EnterWriteLock();
					packageNames[item.PackageId] = item.Name;
				} finally {
					lockerNames.ExitWriteLock();
				}
			}
		}

		private void cacheName(Guid packageId, string name) {
			try {
				lockerNames.EnterWriteLock();
				packageNames[packageId] = name;
			} finally {
				lockerNames.ExitWriteLock();
			}
		}

		private string findPackageName(Guid packageId) {
			string result = null;
			try {
				instance.lockerNames.EnterReadLock();
				instance.packageNames.TryGetValue(packageId, out result);
			} finally {
				instance.lockerNames.ExitReadLock();
			}
			// Server lookup only when online; failures are logged and the empty result stands.
			if (string.IsNullOrEmpty(result) && AgentGuiRuntime.Instance.ConnectionState != ConnectionStateEnum.DisconnectedFromService) {
                try {
				result = ServiceProvider.GetPackageName(packageId);
					if (!string.IsNullOrEmpty(result)) {
						// Only non-empty names are cached, so a missing name is asked for again
						// next time.
						cacheName(packageId, result);
					}
				} catch (Exception ex) {
					Logger.Log.Error("Chyba načítání názvu aplikace...", ex);
                }
			}
			return result;
		}
	}
}
