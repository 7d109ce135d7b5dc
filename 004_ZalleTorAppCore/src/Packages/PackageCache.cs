using System;
using System.Collections.Generic;
using System.Threading;

using ZalleTor.App.Base.Package;

namespace ZalleTor.App.Core.Packages
{
  /// <summary>
  /// Singleton pro zprostředkování aktuálních definic balíčků
  /// </summary>
  public class PackageCache
  {
    /// <summary>
    /// Jediná instance
    /// </summary>
    private static PackageCache instance;

    /// <summary>
    /// Zámek pro inicializaci instance
    /// </summary>
    private static Object singletonLock = new Object();

    /// <summary>
    /// PackageCache singleton
    /// </summary>
    public static PackageCache Instance
    {
      get
      {
        // Returns null before Init and after Uninit; callers must be ready for that.
        return instance;
      }
    }

    /// <summary>
    /// Inicializuje instanci
    /// </summary>
    public static void Init()
    {
      lock (singletonLock)
      {
        if (instance == null)
        {
          if (Logger.Log.IsInfoEnabled)
          {
            Logger.Log.Info("Inicializuji seznam definic balíčků.");
          }
          instance = new PackageCache();
        }
      }
    }

    /// <summary>
    /// Dealokuje instanci
    /// </summary>
    public static void Uninit()
    {
      lock (singletonLock)
      {
        if (instance != null)
        {
          if (Logger.Log.IsInfoEnabled)
          {
            Logger.Log.Info("Čistím seznam definic balíčků.");
          }
          // Clears the entries before dropping the reference, so anyone still holding the old
          // instance sees it empty.
          instance.Clear();
          instance = null;
        }
      }
    }

    /// <summary>
    /// List platných balíčků
    /// </summary>
    private Dictionary<Guid, ActualPackageState> packageList = new Dictionary<Guid, ActualPackageState>();

    /// <summary>
    /// Zámek, který řeší konflikty při synchronizaci nového listu balíčků se stávajícím
    /// </summary>
    private ReaderWriterLockSlim cacheLocker = new ReaderWriterLockSlim();

    /// <summary>
    /// Privátní konstruktor
    /// </summary>
    private PackageCache() { }

    /// <summary>
    /// Přidá stav balíčku do kolekce
    /// </summary>
    /// <param name="packageState">Stav balíčku</param>
    public void Add(ActualPackageState packageState)
    {
      if (packageState != null && packageState.Package != null)
      {
        this.cacheLocker.EnterWriteLock();
        try
        {
          // Indexer assignment replaces an existing entry with the same package id instead of
          // throwing.
          this.packageList[packageState.PackageId] = packageState;
        }
        finally
        {
          this.cacheLocker.ExitWriteLock();
        }
      }
    }

    /// <summary>
    /// Přidává list balíčků do kolekce
    /// </summary>
    /// <param name="packages"></param>
    public void AddRange(IEnumerable<ActualPackageState> packages)
    {
      if (packages != null)
      {
        this.cacheLocker.EnterWriteLock();
        try
        {
          foreach (ActualPackageState package in packages)
          {
            // Null states and states without a package are skipped; the rest of the batch is still
            // added.
            if (package != null && package.Package != null)
            {
              this.packageList[package.PackageId] = package;
            }
          }
        }
        finally
        {
          this.cacheLocker.ExitWriteLock();
        }
      }
    }

    /// <summary>
    /// Pokud existuje, vrací stav balíčku, jinak null.
    /// </summary>
    /// <param name="packageId">Identifikátor balíčku</param>
    public ActualPackageState GetById(Guid packageId)
    {
      this.cacheLocker.EnterReadLock();
      try
      {
        ActualPackageState packageState;
        if (!this.packageList.TryGetValue(packageId, out packageState))
        {
          packageState = null;
        }
        return packageState;
      }
      finally
      {
        this.cacheLocker.ExitReadLock();
      }
    }
    
    public Boolean TryGetById(Guid packageId, out ActualPackageState actualPackageState)
    {
      this.cacheLocker.EnterReadLock();
      try
      {
        // A stored null counts as not found.
        return this.packageList.TryGetValue(packageId, out actualPackageState) && actualPackageState != null;
      }
      finally
      {
        this.cacheLocker.ExitReadLock();
      }
    }

    /// <summary>
    /// Vymaže obsah záznamu
    /// </summary>
    public void Clear()
    {
      this.cacheLocker.EnterWriteLock();
      try
      {
        this.packageList.Clear();
      }
      finally
      {
        this.cacheLocker.ExitWriteLock();
      }
    }

    /// <summary>
    /// Vrátí příznak, zda je balíček označen jako skrytý z důvodu nepotvrzeného licenčního ujednání
    /// </summary>
    /// <param name="packageId">Identifikátor balíčku</param>
    public static Boolean IsHidden(Guid packageId)
    {
      // Before Init, no package is reported as hidden.
      if (instance == null)
      {
        return false;
      }

      ActualPackageState state = instance.GetById(packageId);
      return state != null && state.Package != null && state.Package.IsHidden;
    }
  }
}
