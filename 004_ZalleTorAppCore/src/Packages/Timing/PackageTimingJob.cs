/*
 * Runs a background thread that installs scheduled packages when their next run time arrives.
 * AddPackage, AddPackages, RemovePackage and RemovePackages maintain a static dictionary of timing
 * entries keyed by package and user, guarded by a reader-writer lock, and interrupt the sleeping
 * thread when the dictionary changes so it recomputes its wait. Each pass of run calls
 * checkNextRuns, which starts due installs, advances their next run, persists it in the registry
 * as UTC, drops entries with no future run and returns how long to sleep. Package definitions come
 * from PackageCache, so PackageCache.Init must have run before packages are added.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Package.Timing;
using ZalleTor.App.Core.Clients;
using ZalleTor.App.Core.Packages;
using ZalleTor.App.Core.Packages.Installations;
using ZalleTor.App.Core.Packages.Registry;

namespace ZalleTor.App.Core.Packages.Timing
{
  /// <summary>
  /// Singleton zajišťující časové spouštění balíčků podle harmonogramu
  /// </summary>
  internal class PackageTimingJob
  {
    /// <summary>
    /// Název aktivního vlákna
    /// </summary>
    private const String THREAD_NAME = "PackageTimingJob";

    /// <summary>
    /// Jediná instance
    /// </summary>
    private static PackageTimingJob instance = null;

    /// <summary>
    /// Kolekce informací o časech spouštění balíčků
    /// </summary>
    private static Dictionary<PackageTimingInfoId, PackageTimingInfo> timings = new Dictionary<PackageTimingInfoId, PackageTimingInfo>();

    /// <summary>
    /// Zámek kolekce časů spouštění
    /// </summary>
    private static ReaderWriterLockSlim timingsLock = new ReaderWriterLockSlim();

    /// <summary>
    /// Aktivní vlákno
    /// </summary>
    private Thread thread;

    /// <summary>
    /// Příznak běhu vlákna
    /// </summary>
    private volatile Boolean running;

    /// <summary>
    /// Privátní konstruktor
    /// </summary>
    private PackageTimingJob() { }

    /// <summary>
    /// Jediná instance
    /// </summary>
    internal static PackageTimingJob Instance
    {
      // Created on first access rather than through an Init call.
      get
      {
        if (PackageTimingJob.instance == null)
        {
          PackageTimingJob.instance = new PackageTimingJob();
        }
        return PackageTimingJob.instance;
      }
    }

    /// <summary>
    /// Spustí vlákno
    /// </summary>
    internal void Start()
    {
      try
      {
        if (this.running)
        {
          return;
        }
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Spouštím vlákno kontrolující časové spouštění balíčků...");
        }
        // The thread sets running to true itself when run begins; Stop and refreshRun act only
        // once that flag is set.
        this.thread = new Thread(new ThreadStart(this.run));
        this.thread.Start();
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Vlákno kontrolující časové spuštění balíčků spuštěno");
        }
      }
      catch (Exception ex)
      {
        Logger.Log.Error("Chyba při spouštění vlákna kontrolující časové spouštění balíčků", ex);
      }
    }

    /// <summary>
    /// Ukončí vlákno
    /// </summary>
    internal void Stop()
    {
      try
      {
        if (!this.running)
        {
          return;
        }
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Ukončuji vlákno kontrolující časové spouštění balíčků...");
        }
        // running is cleared before Interrupt, so when the thread wakes from Sleep with
        // ThreadInterruptedException the while condition ends the loop; Join then waits for run to
        // return.
        this.running = false;
        this.thread.Interrupt();
        this.thread.Join();
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Vlákno kontrolující časové spouštění balíčků ukončeno");
        }
      }
      catch (Exception ex)
      {
        Logger.Log.Error("Chyba při ukončování vlákna kontrolující časové spouštění balíčků", ex);
      }
    }

    /// <summary>
    /// Prida definici balicku
    /// </summary>
    /// <param name="packageId"></param>
    /// <param name="user"></param>
    internal void AddPackage(Guid packageId, UserInfo user)
    {
      PackageTimingInfo timingInfo = null;
      // The definition is read from PackageCache before the timings lock is taken, so the two
      // locks are not held together here.
      Package package = this.getPackage(packageId);

      timingsLock.EnterReadLock();
      try
      {
        if (package != null && user != null)
        {
          // Looked up only when both package and user exist; otherwise timingInfo stays null and
          // the add path runs, which makes no change for a missing package or one without
          // schedules.
          timings.TryGetValue(new PackageTimingInfoId(package.Id, user), out timingInfo);
        }
      }
      finally
      {
        timingsLock.ExitReadLock();
      }

      Boolean changed;
      // An existing entry is rebuilt only when its schedule list differs; the read lock is already
      // released, so update and add each take the write lock themselves.
      if (timingInfo != null)
      {
        changed = this.onUpdatePackage(package, timingInfo, user);
      }
      else
      {
        changed = this.onAddPackage(package, user);
      }

      // Wakes the worker so its wait is recomputed with the changed entries.
      if (changed)
      {
        this.refreshRun();
      }
    }

    /// <summary>
    /// Přidá balíčky do listu balíčků, kterým je přiřazena služba
    /// </summary>
    /// <param name="user"></param>
    /// <param name="packageIds"></param>
    internal void AddPackages(UserInfo user, List<Guid> packageIds)
    {
      if (user != null)
      {
        Boolean refresh = false;
        // Only adds: a package already present keeps its current entry, even with changed
        // schedules, because onAddPackage skips existing keys.
        foreach (Guid id in packageIds)
        {
          Package package = this.getPackage(id);
          if (this.onAddPackage(package, user))
          {
            refresh = true;
          }
        }
        if (refresh)
        {
          this.refreshRun();
        }
      }
    }

    /// <summary>
    /// Odstraní definici balíčku
    /// </summary>
    /// <param name="packageId"></param>
    /// <param name="user"></param>
    internal void RemovePackage(Guid packageId, UserInfo user)
    {
      if (this.onRemovePackage(packageId, user))
      {
        this.refreshRun();
      }
    }

    /// <summary>
    /// Odstraní balíčky uživatele z listu balíčků, kterým je přiřazena služba
    /// </summary>
    /// <param name="user"></param>
    internal void RemovePackages(UserInfo user)
    {
      Boolean refresh = false;

      // Keys are collected first and removed afterwards through onRemovePackage, since the
      // dictionary cannot change while its Keys are enumerated and onRemovePackage takes the lock
      // itself.
      List<PackageTimingInfoId> removeTimingIds = new List<PackageTimingInfoId>();

      timingsLock.EnterWriteLock();
      try
      {
        foreach (PackageTimingInfoId timingId in timings.Keys)
        {
          if (timingId.User.Equals(user))
          {
            removeTimingIds.Add(timingId);
          }
        }
      }
      finally
      {
        timingsLock.ExitWriteLock();
      }

      foreach (PackageTimingInfoId removeId in removeTimingIds)
      {
        if (this.onRemovePackage(removeId.PackageId, removeId.User))
        {
          refresh = true;
        }
      }

      if (refresh)
      {
        this.refreshRun();
      }
    }

    /// <summary>
    /// Vlákno kontrolující časové limity balíčků
    /// </summary>
    private void run()
    {
      // Set here on the worker thread, which is what lets Stop and refreshRun act.
      this.running = true;

      while (this.running)
      {
        // Recorded on each pass, including passes woken early by refreshRun.
        ServiceInfoUtility.RefreshThreadLastRun(THREAD_NAME);
        try
        {
          if (Logger.Log.IsDebugEnabled)
          {
            Logger.Log.Debug("Provádím kontrolu časového spouštění balíčků");
          }

          DateTime now = DateTime.Now;

          // Example: with the nearest run 90 seconds away, wait is 90000 ms; with no entries it is
          // Int32.MaxValue, about 24.8 days.
          Int32 wait = checkNextRuns(now);

          if (Logger.Log.IsDebugEnabled)
          {
            Logger.Log.DebugFormat("Uspávám vlákno kontrolující časové spouštění balíčků na {0} ms, příští běh bude {1}", wait, now.AddMilliseconds(wait));
          }

          // An interrupt from refreshRun or Stop ends this sleep with ThreadInterruptedException,
          // caught below, so the loop re-checks running and recomputes the wait.
          Thread.Sleep(wait);
        }
        catch (ThreadInterruptedException)
        {
        }
        catch (Exception ex)
        {
          // Other errors are stored and logged, and the loop starts its next pass without
          // sleeping.
          ServiceInfoUtility.SetThreadLastException(THREAD_NAME, ex);
          Logger.Log.Error("Chyba v běhu vlákna kontrolující časové spouštění balíčků", ex);
        }
      }
    }

    /// <summary>
    /// Provede kontrolu balíčků s naplánovaným spouštěním
    /// </summary>
    /// <param name="now"></param>
    /// <returns></returns>
    private Int32 checkNextRuns(DateTime now)
    {
      DateTime nextRun = DateTime.MaxValue;

      // The write lock is held for the whole pass, including install calls and registry reads and
      // writes, so additions and removals wait until it ends.
      timingsLock.EnterWriteLock();
      try
      {
        List<PackageTimingInfoId> removed = new List<PackageTimingInfoId>();

        foreach (PackageTimingInfo info in timings.Values)
        {
          // An entry is due when its time has come or passed; future entries only contribute to
          // the next wait.
          if (info.NextRunDate <= now)
          {
            if (Logger.Log.IsDebugEnabled)
            {
              Logger.Log.DebugFormat("Vlákno kontrolující časové spouštění balíčků zadává pokyn pro spuštění balíčku ID = {0}", info.Id.PackageId);
            }

            // The package is installed for the stored user, with System as the second user
            // argument and InstallTimed as the operation.
            ServicePackageInstaller.Instance.InstallPackage(
              info.Id.PackageId,
              info.Id.User,
              UserInfo.System,
              ZalleTor.App.Base.Evidence.InstallRecordOperationEnum.InstallTimed,
              false
            );

            // The search starts 1 ms after the run just handled, so a schedule cannot return the
            // same instant again. If the result still lies before now, as when several runs were
            // missed, it is recomputed from now, so missed runs produce one install rather than
            // one per pass.
            info.ComputeNextRunDate(info.NextRunDate.AddMilliseconds(1));
            if (info.NextRunDate < now)
            {
              info.ComputeNextRunDate(now);
            }
            this.saveNextRunDate(info.Id.PackageId, info.Id.User, info.NextRunDate);
          }

          // MaxValue means no schedule yields a later time; such entries are collected and removed
          // after the loop, since the dictionary cannot change during enumeration.
          if (info.NextRunDate == DateTime.MaxValue)
          {
            removed.Add(info.Id);
          }
          else
          {
            // The registry copy is written when it is missing or differs; saveNextRunDate makes
            // its own comparison in local time before writing.
            DateTime? savedNextRunDate = this.getNextRunDate(info.Id.PackageId, info.Id.User);
            if (!savedNextRunDate.HasValue || !savedNextRunDate.Value.Equals(info.NextRunDate))
            {
              this.saveNextRunDate(info.Id.PackageId, info.Id.User, info.NextRunDate);
            }
            
            if (info.NextRunDate < nextRun)
            {
              nextRun = info.NextRunDate;
            }
          }
        }

        foreach (PackageTimingInfoId id in removed)
        {
          timings.Remove(id);
        }
      }
      finally
      {
        timingsLock.ExitWriteLock();
      }

      if (nextRun == DateTime.MaxValue)
      {
        return Int32.MaxValue;
      }
      else
      {
        // Example: now 10:00:00 and nearest run 10:05:00 give 300000 ms; a gap above
        // Int32.MaxValue ms is capped at that value.
        TimeSpan ts = nextRun - now;
        if (ts.TotalMilliseconds > Int32.MaxValue)
        {
          return Int32.MaxValue;
        }
        else
        {
          // Convert.ToInt32 rounds fractional milliseconds to the nearest integer.
          return Convert.ToInt32(ts.TotalMilliseconds);
        }
      }
    }

    /// <summary>
    /// Provede akci při přidávání definice balíčku
    /// </summary>
    /// <param name="package"></param>
    /// <param name="user"></param>
    private Boolean onAddPackage(Package package, UserInfo user)
    {
      // createTimingInfo returns null for a missing package or one without schedule definitions,
      // which makes this method return false.
      PackageTimingInfo info = this.createTimingInfo(package, user);
      if (info != null)
      {
        DateTime now = DateTime.Now;

        // A next run stored in the registry (kept as UTC) is reused while it is still in the
        // future, so a saved time survives re-adding the package; otherwise the time is computed
        // from now.
        DateTime? nextRun = this.getNextRunDate(info.Id.PackageId, info.Id.User);
        if (nextRun.HasValue && nextRun.Value.ToLocalTime() > now)
        {
          info.NextRunDate = nextRun.Value.ToLocalTime();
        }
        else
        {
          info.ComputeNextRunDate(now);
        }

        // The next run is computed before the lock is taken; if the same key was added meanwhile,
        // the existing entry stays and this returns false.
        timingsLock.EnterWriteLock();
        try
        {
          if (!timings.ContainsKey(info.Id))
          {
            if (Logger.Log.IsDebugEnabled)
            {
              Logger.Log.DebugFormat("Přidávám balíček ID = {0} do vlákna kontrolující časové spouštění balíčků", package.Id);
            }
            timings.Add(info.Id, info);
            return true;
          }
        }
        finally
        {
          timingsLock.ExitWriteLock();
        }
      }
      return false;
    }

    /// <summary>
    /// Provede akci při editaci definice balíčku
    /// </summary>
    /// <param name="package"></param>
    /// <param name="info"></param>
    /// <param name="user"></param>
    private Boolean onUpdatePackage(Package package, PackageTimingInfo info, UserInfo user)
    {
      // Any difference in schedules replaces the entry by remove then add, which takes the next
      // run from the registry or computes it from now.
      if (!this.isScheduleListEqual(package.ScheduleDefinition, info.ScheduleList))
      {
        Boolean removed = this.onRemovePackage(package.Id, user);
        Boolean added = this.onAddPackage(package, user);
        // True if either step changed the dictionary, which makes the caller refresh the worker.
        return (removed || added);
      }
      return false;
    }

    /// <summary>
    /// Provede akci při odebrání definice balíčku
    /// </summary>
    /// <param name="packageId"></param>
    /// <param name="user"></param>
    private Boolean onRemovePackage(Guid packageId, UserInfo user)
    {
      timingsLock.EnterWriteLock();
      try
      {
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.DebugFormat("Odebírám balíček ID = {0} z vlákna kontrolující časové špouštění balíčků", packageId);
        }
        // Keys match by package id and user, so only that user's entry goes; false when none
        // existed.
        return timings.Remove(new PackageTimingInfoId(packageId, user));
      }
      finally
      {
        timingsLock.ExitWriteLock();
      }
    }

    /// <summary>
    /// "Probuzení" vlákna kvůli nutnosti přepočítání dalšího časového limitu pro spuštění příkazu
    /// </summary>
    private void refreshRun()
    {
      // Before the thread is running there is nothing to wake; new entries are read on its first
      // pass.
      if (this.running)
      {
        this.thread.Interrupt();
      }
    }

    /// <summary>
    /// Vrací definici balíčku
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    private Package getPackage(Guid id)
    {
      ActualPackageState state;
      // Returns null when the cache holds no state for the id.
      if (PackageCache.Instance.TryGetById(id, out state))
      {
        return state.Package;
      }
      return null;
    }

    /// <summary>
    /// Vrací, zda listy definic jsou shodné
    /// </summary>
    /// <param name="listA"></param>
    /// <param name="listB"></param>
    /// <returns></returns>
    private Boolean isScheduleListEqual(List<ScheduleDefinition> listA, List<ScheduleDefinition> listB)
    {
      // Lists count as equal when their counts match and every item of listA is found in listB by
      // Contains, which uses ScheduleDefinition equality; order is ignored, e.g. [a, b] equals [b,
      // a].
      if (listA == null && listB != null)
      {
        return false;
      }
      if (listA != null && listB == null)
      {
        return false;
      }
      if (listA.Count != listB.Count)
      {
        return false;
      }

      foreach (ScheduleDefinition scheduleDefinition in listA)
      {
        if (!listB.Contains(scheduleDefinition))
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Vytvoří info o spuštění z definice balíčku
    /// </summary>
    /// <param name="package"></param>
    private PackageTimingInfo createTimingInfo(Package package, UserInfo user)
    {
      PackageTimingInfo info = null;
      // Entries exist only for packages with at least one schedule; the definitions are copied
      // into the entry's own list, which isScheduleListEqual later compares with the package's
      // list.
      if (package != null && package.ScheduleDefinition != null && package.ScheduleDefinition.Count > 0)
      {
        info = new PackageTimingInfo(new PackageTimingInfoId(package.Id, user));
        info.ScheduleList.AddRange(package.ScheduleDefinition);
      }
      return info;
    }

    /// <summary>
    /// Returns the value from the package's registry item, or null when there is no item; callers
    /// treat it as UTC.
    /// </summary>
    private DateTime? getNextRunDate(Guid packageId, UserInfo user)
    {
      RegistryItem item = Registrykeeper.Instance.GetPackageRegistryItem(packageId, user);
      if (item == null)
      {
        return null;
      }
      return item.PackageTimingNextRunDate;
    }

    /// <summary>
    /// Writes only when nothing is stored or the stored value in local time differs from
    /// nextRunDate, and stores UTC; e.g. local 14:00 in a UTC+1 zone is stored as 13:00 UTC.
    /// </summary>
    private void saveNextRunDate(Guid packageId, UserInfo user, DateTime nextRunDate)
    {
      DateTime? savedNextRunDate = this.getNextRunDate(packageId, user);
      DateTime? dateToSave = null;
      if (savedNextRunDate.HasValue)
      {
        if (!savedNextRunDate.Value.ToLocalTime().Equals(nextRunDate))
        {
          dateToSave = nextRunDate;
        }
      }
      else
      {
        dateToSave = nextRunDate;
      }

      if (dateToSave.HasValue)
      {
        Registrykeeper.Instance.SetPackageTimingNextRunDate(packageId, user, dateToSave.Value.ToUniversalTime());
      }
    }
  }
}
