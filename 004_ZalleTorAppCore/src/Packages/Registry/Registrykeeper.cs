using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Packages.Registry
{
	/// <summary>
	/// Správce seznamu nainstalovaných aplikací.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Pro ukládání seznamu nainstalovaných aplikací je používána struktura adresářů se souborovým
	/// systémem, která je v rozsahu použití programu dostatečná a je na disku přímo vidět i
	/// s jednotlivými záznamy. Dále nevyžaduji další prostředky, nemusí se instalovat žádný 
	/// databázový systém a v neposlední řadě lze obsah registru přímo upravovat.
	/// </para>
	/// <para>
	/// Na disku je tedy vytvořen index všech uživatelů, pro které jsou ukládané jejich seznamy
	/// nainstalovaných aplikací. Každý uživatel má svoji celkem neuhlednou složku a v ní soubor
	/// s názvem tvořeným hashem názvu uživatele. Hodnota hashe je zapsaná v indexu spolu s uživatelem.
	/// Důvod je nasnadě, nesmí se použít název uživatele, to by nebyl problém, ale v názvu může být
	/// cokoliv co je povolené v LDAP a to nejde použít jako název souboru, tj. LDAP povoluje nějaké
	/// drobnosti navíc jako název souboru. I správce se může rozhodnout pro tvorbu distribučních
	/// skupin se všema mezerama, tečkama a ostatním. Proto je takto jednodušeji zajištěn jednoznačný
	/// název a zároveň umožněno obejít omezení použitelných znaků, které by rozbilo únosnost
	/// tvořeného řešení.
	/// </para>
	/// </remarks>
	internal sealed class Registrykeeper
	{
		private ReaderWriterLockSlim rwLocker = new ReaderWriterLockSlim();
		private RegistryIndex index;
		private string storageDirPath;
		private Dictionary<UserInfo, RegistryItemList> registry = new Dictionary<UserInfo, RegistryItemList>();

		private static object singletonLock = new object();
		private static Registrykeeper instance;
		internal static Registrykeeper Instance
		{
			get
			{
				return instance;
			}
		}

		/// <summary>
		/// Konstruktor třídy.
		/// </summary>
		private Registrykeeper()
		{
		}

		/// <summary>
		/// This must be called before Instance is used, because Instance stays null until then. A
		/// second call does nothing while an instance exists, and a call after Uninit builds a
		/// fresh instance and reloads everything from disk.
		/// </summary>
		public static void Init()
		{
			lock (Registrykeeper.singletonLock)
			{
				if (Registrykeeper.instance == null)
				{
					if (Logger.Log.IsInfoEnabled)
					{
						Logger.Log.Info("Inicializuji správce seznamu nainstalovaných aplikací.");
					}
					Registrykeeper.instance = new Registrykeeper();
					Registrykeeper.instance.prepareStorageDirectory(
						ServiceRuntime.Instance.ServiceDataStoragePath + Constants.REGISTRYKEEPER_DIRECTORYNAME);
					Registrykeeper.instance.loadRegistry();
				}
			}
		}

		public static void Uninit()
		{
			lock (Registrykeeper.singletonLock)
			{
				if (Registrykeeper.instance != null)
				{
					if (Logger.Log.IsInfoEnabled)
					{
						Logger.Log.Info("Uvoňuji správce seznamu nainstalovaných aplikací.");
					}
					// Only the reference is dropped, and nothing is written here; every change was
					// already saved to disk when it was made.
					Registrykeeper.instance = null;
				}
			}
		}

		/// <summary>
		/// Vrací seznam nainstalovaných aplikací uživatele.
		/// </summary>
		/// <param name="user">Uživatel</param>
		/// <returns>Seznam nainstalovaných aplikací uživatele.</returns>
		internal HashSet<Guid> GetPackageList(UserInfo user)
		{
			this.rwLocker.EnterReadLock();
			try
			{
				RegistryItemList itemList = null;
				if (this.registry.TryGetValue(user, out itemList) && itemList != null)
				{
					// A copy is returned, so the caller can use it after the read lock has been
					// released.
					return new HashSet<Guid>(itemList.Keys);
				}
				else
				{
					return new HashSet<Guid>();
				}
			}
			finally
			{
				this.rwLocker.ExitReadLock();
			}
		}

		internal bool MeetsRequiresDependencies(
			Package package, UserInfo user)
		{
			Dictionary<Dependency, ActualPackageState> unmetDependencies;
			return this.MeetsRequiresDependencies(package, user, out unmetDependencies);
		}

		/// <summary>
		/// Ověří zda balíček závisí na nějakém jiném balíčku a pokud ano, zda je tento požadovaný
		/// balíček nainstalovaný.
		/// </summary>
		/// <param name="package">Ověřovaný balíček.</param>
		/// <param name="user">Uživatel jehož seznam nainstalovaných balíčků se kontroluje.</param>
		/// <param name="unmetDependencies">
		/// Slovník, ve kterém jsou vráceny nesplněné závislosti, vč. příslušných definic balíčků, viz. <see cref="Package"/>.
		/// Pokud je null, pak požadovaný balíček není definován.
		/// </param>
		/// <returns>
		/// True, pokud současný balíček nemá žádné závislosti, které jsou nesplněné, jinak false.
		/// </returns>
		internal bool MeetsRequiresDependencies(
			Package package, UserInfo user,
			out Dictionary<Dependency, ActualPackageState> unmetDependencies)
		{
			// The result is never null. A null value inside it means the required package has no
			// definition in PackageCache.
			unmetDependencies = new Dictionary<Dependency, ActualPackageState>();

			// A null user, or a package with no dependencies, counts as having all its
			// dependencies met.
			if (package.PackageDependencies != null && package.PackageDependencies.Count > 0 && user != null)
			{
				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("MeetsRequiresDependencies(package: \"{0}\", user: {1}) - START", package, user);
				}

				ActualPackageState requiredActualPackageState;
				bool packageInstalled;

				this.rwLocker.EnterReadLock();
				try
				{
					foreach (Dependency dependency in package.PackageDependencies)
					{
						// Only Requires dependencies are checked; all other dependency
						// types are ignored here.
						if (dependency.Type == DependencyTypeEnum.Requires)
						{
							// The PackageCache lookup runs while the read lock is held, so it must
							// never call back into this keeper for a write lock.
							if (PackageCache.Instance.TryGetById(dependency.PackageId, out requiredActualPackageState))
							{
								// A package installed for the system satisfies the dependency for
								// every user, so the system list is checked first and the user's
								// own list after it.
								packageInstalled = this.isPackageInstalled(dependency.PackageId, UserInfo.System);
								if (!packageInstalled && user != UserInfo.System)
								{
									packageInstalled = this.isPackageInstalled(dependency.PackageId, user);
								}

								if (!packageInstalled)
								{
									if (Logger.Log.IsDebugEnabled)
									{
										Logger.Log.DebugFormat("  Požadovaný balíček ID: \"{0}\" není nainstalovaný", dependency.PackageId);
									}
									unmetDependencies.Add(dependency, requiredActualPackageState);
								}
							}
							else
							{
								if (Logger.Log.IsDebugEnabled)
								{
									Logger.Log.DebugFormat("  Chybí definice požadovaného balíčku ID: \"{0}\"", dependency.PackageId);
								}
								unmetDependencies.Add(dependency, null);
							}
						}
					}
				}
				finally
				{
					this.rwLocker.ExitReadLock();
				}

				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("MeetsRequiresDependencies(package: \"{0}\", user: {1}) - END | unmetDependencies.Count: {2}", package, user, unmetDependencies.Count);
				}
			}

			return unmetDependencies.Count == 0;
		}

		/// <summary>
		/// Na základě nainstalovaných balíčků a jejich verzí rozhodne zda je vyžadována inovace.
		/// </summary>
		/// <param name="newPackageState">Stav aktuální verze balíčku.</param>
		/// <param name="user">Uživatel, jehož seznam se má kontrolovat.</param>
		/// <returns>True, pokud balíček je nutné inovovat, jinak false.</returns>
		internal bool IsPackageInstallationNeeded(ActualPackageState newPackageState, UserInfo user)
		{
			if (newPackageState != null && user != null)
			{
				// GetPackageRegistryItem returns a clone, so this check never changes the stored
				// entry.
				var registryItem = this.GetPackageRegistryItem(newPackageState.PackageId, user);
				if (registryItem != null)
				{
					return registryItem.IsReinstallNeeded(newPackageState);
				}
				else
				{
					// A package with no entry for this user counts as not installed, so an
					// installation is needed.
					return true;
				}
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Zaregistruje nebo odregistruje aktuální verzi balíčku. V době kdy je tato metoda volána
		/// nemusí být balíček skutečně nainstalován a může se jednat i o neúspěšnou instalaci nebo
		/// odinstalování instalačního balíčku.
		/// </summary>
		/// <param name="actualPackageState">Stav aktuální verze balíčku.</param>
		/// <param name="user">Uživatel jehož registr nainstalovaných aplikací se má aktualizovat.</param>
		/// <param name="state">Stav na který je balíček nastavován.</param>
		internal void SetPackageState(ActualPackageState actualPackageState, UserInfo user, RegistryItemStateEnum state)
		{
			if (actualPackageState != null && user != null)
			{
				this.rwLocker.EnterWriteLock();
				try
				{
					RegistryItemList itemList = null;
					if (!this.registry.TryGetValue(user, out itemList) || itemList == null)
					{
						itemList = new RegistryItemList(user);
						this.registry.Add(user, itemList);
					}

					RegistryItem registryItem = null;
					if (!itemList.TryGetValue(actualPackageState.PackageId, out registryItem) || registryItem == null)
					{
						registryItem = new RegistryItem();
					}
					registryItem.ItemState = state;
					// The entry object is changed before it is stored or saved. For an existing
					// entry this change is visible in memory even if saving later fails.
					registryItem.PackageState = actualPackageState;

					switch (state)
					{
						case RegistryItemStateEnum.Installed:
						case RegistryItemStateEnum.InstallationFailed:
							//v obou případech je datum instalace právě dnešní
							registryItem.InstallationDate = DateTime.Now;
							itemList[actualPackageState.PackageId] = registryItem;
							// A save failure is only logged inside saveRegistryItemList, so the
							// in-memory registry and the file on disk can differ afterwards.
							this.saveRegistryItemList(user, itemList);
							break;
						case RegistryItemStateEnum.WrongDefinition:
						case RegistryItemStateEnum.DependencyFailed:
							//v obou případech je datum instalace nulové
							registryItem.InstallationDate = DateTime.MinValue;
							itemList[actualPackageState.PackageId] = registryItem;
							this.saveRegistryItemList(user, itemList);
							break;
						// UninstallationFailed keeps the earlier installation date of an existing
						// entry; a new entry keeps the RegistryItem default.
						case RegistryItemStateEnum.UninstallationFailed:
							itemList[actualPackageState.PackageId] = registryItem;
							this.saveRegistryItemList(user, itemList);
							break;
						default:
							// Any other state throws, including one that would mean "uninstalled".
							// Use RemovePackage to drop an entry.
							throw new NotImplementedException(string.Format("Neznámý stav balíčku: \"{0}\".", state));
					}
				}
				finally
				{
					this.rwLocker.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Aktualizuje aktuální verzi balíčku.
		/// </summary>
		/// <param name="actualPackageState">Stav aktuální verze balíčku. Pokud nechcete k balíčku přiřadit definici, dejte zde null.</param>
		/// <param name="user">Uživatel, jehož registr nainstalovaných aplikací se má upravovat.</param>
		internal void UpdatePackageState(ActualPackageState actualPackageState, UserInfo user)
		{
			if (actualPackageState != null && user != null)
			{
				this.rwLocker.EnterWriteLock();
				try
				{
					RegistryItemList itemList = null;
					RegistryItem registryItem = null;
					// Only an existing entry is updated; an unknown user or package is ignored
					// without an error.
					if (this.registry.TryGetValue(user, out itemList) && itemList != null)
					{
						if (itemList.TryGetValue(actualPackageState.PackageId, out registryItem) && registryItem != null)
						{
							registryItem.PackageState = actualPackageState;
							this.saveRegistryItemList(user, itemList);
						}
					}
				}
				finally
				{
					this.rwLocker.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Z registru nainstalovaných balíčků uživatele odebere balíček a aktualizuje registr.
		/// </summary>
		/// <param name="packageId">Identifikátor instalačního balíčku.</param>
		/// <param name="user">Uživatel, jehož registr nainstalovaných aplikací se má aktualizovat.</param>
		internal void RemovePackage(Guid packageId, UserInfo user)
		{
			if (user != null)
			{
				// An upgradeable read lock lets the lookup run alongside readers and takes the
				// exclusive lock only when a list was found. Only one thread at a time can hold
				// the upgradeable lock.
				this.rwLocker.EnterUpgradeableReadLock();
				try
				{
					RegistryItemList itemList = null;
					if (this.registry.TryGetValue(user, out itemList) && itemList != null)
					{
						this.rwLocker.EnterWriteLock();
						try
						{
							// The file is rewritten only when something was actually removed.
							if (itemList.Remove(packageId))
							{
								this.saveRegistryItemList(user, itemList);
							}
						}
						finally
						{
							this.rwLocker.ExitWriteLock();
						}
					}
				}
				finally
				{
					this.rwLocker.ExitUpgradeableReadLock();
				}
			}
		}

		internal Dictionary<UserInfo, List<Guid>> GetAllPackages()
		{
			var retval = new Dictionary<UserInfo, List<Guid>>();
			this.rwLocker.EnterReadLock();
			try
			{
				foreach (var userEntry in this.registry)
				{
					// Each user's keys are copied into a new list, so the result does not change
					// with later edits. Entries in any state are listed, not only installed ones.
					retval.Add(userEntry.Key, new List<Guid>(userEntry.Value.Keys));
				}
			}
			finally
			{
				this.rwLocker.ExitReadLock();
			}
			return retval;
		}

		/// <summary>
		/// Vrací aktuální verzi balíčku, který je nainstalován a je v registru pod uživatelem.
		/// </summary>
		/// <param name="packageId">Identifikátor instalačního balíčku.</param>
		/// <param name="user">Uživatel (systémový, standardní).</param>
		/// <returns>Aktuální verze balíčku nainstalovaného pro uživatele.</returns>
		internal ActualPackageState GetInstalledPackageState(Guid packageId, UserInfo user)
		{
			var packageRegistryItem = this.GetPackageRegistryItem(packageId, user);
			if (packageRegistryItem != null && packageRegistryItem.IsInstalled)
			{
				return packageRegistryItem.PackageState;
			}
			return null;
		}

		/// <summary>
		/// Vrací datum kdy byla verze balíčku nainstalována.
		/// </summary>
		/// <param name="packageId">Identifikátor instalačního balíčku.</param>
		/// <param name="user">Uživatel (systémový, standardní).</param>
		/// <returns>Datum instalace verze balíčku.</returns>
		internal DateTime? GetInstallationDate(Guid packageId, UserInfo user)
		{
			var packageRegistryItem = this.GetPackageRegistryItem(packageId, user);
			if (packageRegistryItem != null && packageRegistryItem.IsInstalled)
			{
				return packageRegistryItem.InstallationDate;
			}
			return null;
		}

		/// <summary>
		/// Indikuje zda je balíček nainstalován.
		/// </summary>
		/// <param name="packageId">Identifikátor instalačního balíčku.</param>
		/// <param name="user">Uživatel (systémový, standardní).</param>
		/// <returns>True, pokud je balíček označen jako nainstalovaný.</returns>
		internal bool IsPackageInstalled(Guid packageId, UserInfo user)
		{
			var packageRegistryItem = this.GetPackageRegistryItem(packageId, user);
			return packageRegistryItem != null && packageRegistryItem.IsInstalled;
		}

		/// <summary>
		/// Vrací položku v registru, neboli getter, celé <see cref="RegistryItem"/> kvůli
		/// jednomu balíčku.
		/// </summary>
		/// <param name="packageId">Identifikátor instalačního balíčku.</param>
		/// <param name="user">Uživatel (systémový, standardní).</param>
		/// <returns>Jednotlivá položka v registru, resp. položka obsahující informace o jednom balíčku.</returns>
		internal RegistryItem GetPackageRegistryItem(Guid packageId, UserInfo user)
		{
			if (user != null)
			{
				this.rwLocker.EnterReadLock();
				try
				{
					RegistryItemList itemList = null;
					if (this.registry.TryGetValue(user, out itemList) && itemList != null)
					{
						RegistryItem item = null;
						if (itemList.TryGetValue(packageId, out item) && item != null)
						{
							// A clone is returned, so callers cannot change registry state without
							// going through the write methods, which save to disk.
							return item.Clone();
						}
					}
				}
				finally
				{
					this.rwLocker.ExitReadLock();
				}
			}
			return null;
		}

		internal void SetPackageTimingNextRunDate(Guid packageId, UserInfo user, DateTime nextRunDate)
		{
			this.rwLocker.EnterWriteLock();
			try
			{
				RegistryItemList itemList = null;
				RegistryItem item = null;
				// Unlike the other methods there is no null check here, so a null user or a null
				// stored entry makes this throw.
				if (this.registry.TryGetValue(user, out itemList) && itemList.TryGetValue(packageId, out item))
				{
					item.PackageTimingNextRunDate = nextRunDate;
					itemList[packageId] = item;
					this.saveRegistryItemList(user, itemList);
				}
			}
			finally
			{
				this.rwLocker.ExitWriteLock();
			}
		}

		/// <summary>
		/// Resolví instalace daného balíčku.
		/// </summary>
		/// <param name="packageId">Identifikátor hledaného instalačního balíčku.</param>
		/// <returns>Seznam uživatelů, kterým je balíček nainstalován.</returns>
		internal List<UserInfo> GetPackageInstallations(Guid packageId)
		{
			var retval = new List<UserInfo>();

			this.rwLocker.EnterReadLock();
			try
			{
				RegistryItem item;

				foreach (var userEntry in this.registry)
				{
					if (userEntry.Value.TryGetValue(packageId, out item) && item != null && item.IsInstalled)
					{
						retval.Add(userEntry.Key);
					}
				}
			}
			finally
			{
				this.rwLocker.ExitReadLock();
			}
		
			return retval;
		}

		/// <summary>
		/// Lock-free variant. The caller must already hold rwLocker; MeetsRequiresDependencies
		/// calls it while holding the read lock.
		/// </summary>
		private bool isPackageInstalled(Guid packageId, UserInfo user)
		{
			RegistryItem registryItem;
			RegistryItemList itemList;
			return this.registry.TryGetValue(user, out itemList) && itemList != null && itemList.TryGetValue(packageId, out registryItem)
				&& registryItem != null && registryItem.IsInstalled;
		}

		private void prepareStorageDirectory(string storagePath)
		{
			try
			{
				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("Inicializuji úložiště seznamů nainstalovaných aplikací ve složce \"{0}\".",
						storagePath);
				}
				storagePath = System.IO.Path.GetFullPath(storagePath);
				System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(storagePath);

				if (!directory.Exists)
				{
					try
					{
						directory.Create();
					}
					catch (Exception exc)
					{
						throw new ArgumentException(
							string.Format("Složku \"{0}\" pro ukládání seznamů nainstalovaných aplikací není možné vytvořit.",
							directory.FullName), "storagePath", exc);
					}
				}

				this.storageDirPath = directory.FullName;
				// storageDirPath always ends with a separator, because file paths are built by
				// plain string joining in prepareFileStream.
				if (!this.storageDirPath.EndsWith(PathUtility.DIRECTORY_SEPARATOR))
				{
					this.storageDirPath += @"\";
				}
			}
			catch (ArgumentException)
			{
				throw;
			}	
			catch (Exception exc)
			{
				throw new ArgumentException(
					string.Format("Chyba při inicializaci složky \"{0}\" pro ukládání seznamů nainstalovaných aplikací.",
					storagePath), "storagePath", exc);
			}
		}
		
		private void loadRegistry()
		{
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.Debug("Zahajuji načítání registru nainstalovaných aplikací.");
			}

			this.rwLocker.EnterWriteLock();
			try
			{
				try
				{
					this.registry.Clear();

					System.IO.FileStream indexFile = null;

					try
					{
						try
						{
							indexFile = this.prepareFileStream("index.xml");
							// OpenOrCreate creates an empty index.xml on the first start. The
							// empty file fails to deserialize, which leads into the reset branch
							// below.
							index = XmlObjectSerializer.LoadFromXml<RegistryIndex>(indexFile);
						}
						catch (Exception exc)
						{
							if (exc is XmlException || exc is InvalidOperationException)
							{
								if (Logger.Log.IsWarnEnabled)
								{
									// Reached only after prepareFileStream has succeeded, because
									// exceptions from the open itself are never XmlException or
									// InvalidOperationException, so indexFile is not null here.
									Logger.Log.WarnFormat("Soubor pro ukládání indexu seznamů nainstalovaných aplikací \"{0}\" není možné deserializovat, připravuji prázdný index.", indexFile.Name);
								}
								// The index stream is closed before clearRegistry, which deletes
								// every file in the folder, index.xml included.
								indexFile.Close();
								indexFile = null;
								this.clearRegistry();
								index = new RegistryIndex();
								this.saveRegistryIndex();
							}
							else
							{
								throw;
							}
						}
					}
					finally
					{
						if (indexFile != null)
						{
							indexFile.Close();
						}
					}

					System.IO.FileStream itemFile;
					string itemFileName;
					RegistryItemList itemList;
					foreach (var indexItem in index)
					{
						itemFile = null;
						itemFileName = indexItem.Value;
						try
						{
							try
							{
								itemFile = this.prepareFileStream(itemFileName);
								itemList = XmlObjectSerializer.LoadFromXml<RegistryItemList>(itemFile);
								// A list that fails to load is skipped, but its user stays in the
								// index, so the next save for that user reuses the same file name.
								this.registry.Add(indexItem.Key, itemList);
							}
							catch (Exception exc)
							{
								if (Logger.Log.IsWarnEnabled)
								{
									Logger.Log.Warn(
										string.Format("Seznam nainstalovaných aplikací ze souboru \"{0}\" není možné načíst.",
										itemFileName), exc);
								}
								// Only unreadable XML is deleted; files that fail with I/O or
								// other errors stay on disk.
								if (exc is XmlException)
								{
									if (Logger.Log.IsDebugEnabled)
									{
										Logger.Log.DebugFormat("Odstraňuji soubor \"{0}\", není možné jej deserializovat.", itemFileName);
									}
									try
									{
										if (itemFile != null)
										{
											itemFile.Close();
											itemFile = null;
										}
										System.IO.File.Delete(this.storageDirPath + itemFileName);
									}
									catch (Exception deleteEx)
									{
										if (Logger.Log.IsDebugEnabled)
										{
											Logger.Log.Debug(string.Format("Chyba při odstraňování souboru \"{0}\":", itemFileName), deleteEx);
										}
									}
								}
							}
						}
						finally
						{
							if (itemFile != null)
							{
								itemFile.Close();
							}
						}
					}
				}
				catch (Exception exc)
				{
					throw new ArgumentException(
						string.Format("Se složkou \"{0}\" pro ukládání seznamů nainstalovaných aplikací není možné plně pracovat.",
						this.storageDirPath), "storagePath", exc);
				}
			}
			finally
			{
				this.rwLocker.ExitWriteLock();
			}

			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.Debug("Ukončuji načítání registru nainstalovaných aplikací.");
			}
		}

		/// <summary>
		/// Deletes every entry in the storage folder, including subfolders, and goes on past items
		/// that fail. Errors are only logged.
		/// </summary>
		private void clearRegistry()
		{
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.Debug("Zahajuji čištění složky pro ukládání seznamů nainstalovaných aplikací.");
			}
			try
			{
				System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(this.storageDirPath);
				foreach (System.IO.FileSystemInfo item in directory.GetFileSystemInfos())
				{
					try
					{
						item.Delete();
					}
					catch (Exception exc)
					{
						if (Logger.Log.IsDebugEnabled)
						{
							Logger.Log.Debug("Chyba při čištění složky pro ukládání seznamů nainstalovaných aplikací:", exc);
						}
					}
				}
			}
			catch (Exception exc)
			{
				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.Debug("Chyba při čištění složky pro ukládání seznamů nainstalovaných aplikací:", exc);
				}
			}

			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.Debug("Ukončuji čištění složky pro ukládání seznamů nainstalovaných aplikací.");
			}
		}

		private void saveRegistryIndex()
		{
			System.IO.FileStream indexFile = null;
			try
			{
				indexFile = this.prepareFileStream("index.xml");
				// The stream was opened with OpenOrCreate and is never truncated, so writing a
				// shorter document leaves old bytes after it. This depends on how SaveToXml
				// handles the stream.
				XmlObjectSerializer.SaveToXml<RegistryIndex>(this.index, indexFile);
			}
			finally
			{
				if (indexFile != null)
				{
					indexFile.Close();
				}
			}
		}

		private void saveRegistryItemList(UserInfo user, RegistryItemList registryItemList)
		{
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Zahajuji ukládání seznamu nainstalovaných aplikací uživatele {0}.", user);
			}

			string fileName = null;
			System.IO.FileStream itemFile = null;
			try
			{
				// The index is updated and saved before the list file is written, so a new user's
				// file name is stored even if writing the list fails.
				if (!this.index.TryGetValue(user, out fileName))
				{
					fileName = this.prepareFileName(user);
					this.index.Add(user, fileName);
					this.saveRegistryIndex();
				}

				itemFile = this.prepareFileStream(fileName);
				XmlObjectSerializer.SaveToXml<RegistryItemList>(registryItemList, itemFile);
			}
			catch (Exception exc)
			{
				if (Logger.Log.IsWarnEnabled)
				{
					Logger.Log.Warn(
						string.Format("Seznam nainstalovaných aplikací uživatele {0}, není možné uložit do souboru \"{1}\".",
						user, (itemFile != null) ? itemFile.Name : fileName), exc);
				}
			}
			finally
			{
				if (itemFile != null)
				{
					itemFile.Close();
				}
			}

			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Ukončuji ukládání seznamu nainstalovaných aplikací uživatele {0}.", user);
			}
		}

		/// <summary>
		/// The file name comes from the MD5 hash of the user name, because user and group names may
		/// contain characters that file names cannot. The same name always gives the same file.
		/// </summary>
		private string prepareFileName(UserInfo user)
		{
			return MD5Utility.GetTextHash(user.Name) + ".xml";
		}

		private System.IO.FileStream prepareFileStream(string fileName)
		{
			string filePath = this.storageDirPath + fileName;
			// Opens for both reading and writing and creates the file if it does not exist.
			// Callers must close the stream.
			return new System.IO.FileStream(filePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
		}
	}
}
