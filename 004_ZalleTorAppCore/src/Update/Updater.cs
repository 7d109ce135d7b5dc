/*
 * Checks whether the agent matches the version reported by the parent server and, if not, fetches
 * the agent update package and hands it to the installer. Init creates the single instance under a
 * lock and stores it in the base class field; the constructor reads the current agent version and
 * sets the shared polling delays used by the base class query methods. CheckVersion compares
 * versions and calls doUpdate, which fetches the package definition through getActualVersion,
 * points its destination and install command at the Update folder, puts it in PackageCache and
 * calls InstallUpdate. Connection failures become a false result, while thread abort and interrupt
 * propagate.
 */
using System;

using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Runtime.Remoting;

using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Packages;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.Core.Packages.Installations;

namespace ZalleTor.App.Core.Update
{
  /// <summary>
  /// Singleton sloužící k aktualizování agenta
  /// </summary>
  internal class Updater : AbstractUpdater
  {
    /// <summary>
    /// Identifikátor aktualizačního balíčku agenta
    /// </summary>
    public static readonly Guid AGENT_PACKAGE_ID = ServiceRuntime.LocalConfiguration.Update.AgentPackageId;

    /// <summary>
    /// Adresář kam se stahují soubory pro update
    /// </summary>
    public static readonly String UPDATE_DIRECTORY = PathUtility.Combine(ServiceRuntime.Instance.ServiceDataStoragePath, "Update");

    /// <summary>
    /// Příkaz k aktualizaci
    /// </summary>
    public static readonly String INSTALL_COMMAND = PathUtility.Combine(UPDATE_DIRECTORY, "Support.App.Updater.exe");

    /// <summary>
    /// Guards Init only; the instance is read through AbstractUpdater.Instance without this lock.
    /// </summary>
    private static Object singletonLock = new Object();

    /// <summary>
    /// Inicializace singletonu
    /// </summary>
    internal static void Init()
    {
      lock (singletonLock)
      {
        if (AbstractUpdater.instance == null)
        {
          // Stored in the base class field so callers reach it through AbstractUpdater.Instance;
          // later Init calls keep the first instance.
          AbstractUpdater.instance = new Updater();
        }
      }
    }

    /// <summary>
    /// Privátní konstruktor.
    /// </summary>
    private Updater()
    {
      this.actualAgentVersion = UpdateUtility.GetActualVersion();

      // These are static fields of AbstractUpdater, set when the instance is built;
      // getActualVersion sleeps FIRST_REQUEST_DELAY ms once, then polls every RESULT_REQUEST_DELAY
      // ms.
      FIRST_REQUEST_DELAY = ServiceRuntime.LocalConfiguration.PackageQuery.FirstRequestDelay;
      RESULT_REQUEST_DELAY = ServiceRuntime.LocalConfiguration.PackageQuery.ResultRequestDelay;
    }

    /// <summary>
    /// Zjištuje, zda je potřeba provést aktualizaci a v případě nutnosti ji zahaje
    /// </summary>
    /// <returns>true, pokud je verze klienta aktuální nebo je potřeba restartovat službu; false pokud se nepodarilo zjistit verzi serveru</returns>
    public override bool CheckVersion()
    {
      // An empty agent package id means no update package is configured, and the version counts as
      // current.
      if (AGENT_PACKAGE_ID == Guid.Empty)
      {
        return true;
      }

      if (Logger.Log.IsDebugEnabled)
      {
        Logger.Log.Debug("Zahajuji pokus o aktualizaci agenta.");
      }

      try
      {
        UpdateProvider provider = UpdateProvider.GetInstance();

        String serverVersion = provider.GetServerVersion();

        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.DebugFormat("Verze agenta: \"{0}\", verze nadřazeného serveru: \"{1}\".", this.actualAgentVersion, serverVersion);
        }

        // Any difference triggers the update, not only a newer server version; string comparison
        // here is ordinal and case-sensitive.
        if (serverVersion != this.actualAgentVersion)
        {
          return this.doUpdate(provider);
        }
        else
        {
          return true;
        }
      }
      catch (ThreadAbortException)
      {
        // Abort and interrupt are rethrown before the general handler below can take them, so a
        // stopping thread still stops.
        throw;
      }
      catch (ThreadInterruptedException)
      {
        throw;
      }
      catch (SocketException)
      {
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Během pokusu o aktualizaci došlo k výpadku spojení se serverem");
        }
        return false;
      }
      catch (InstallationPrepareException ex)
      {
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Během pokusu o aktualizaci došlo k chybě při přípravě instalace aktualizace:", ex);
        }
        return false;
      }
      catch (IOException ex)
      {
        // A socket-caused IOException counts as a lost connection and is only logged at debug
        // level; other IO errors go to the general handler. Both return false.
        if (ex.InnerException is SocketException)
        {
          if (Logger.Log.IsDebugEnabled)
          {
            Logger.Log.Debug("Během pokusu o aktualizaci došlo k výpadku spojení se serverem");
          }
        }
        else
        {
          ExceptionHandler.HandleUnhandledException(ex, "Chyba při pokusu o aktualizaci agenta");
        }
        return false;
      }
      catch (AuthenticationException)
      {
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Během pokusu o aktualizaci došlo k výpadku spojení se serverem");
        }
        return false;
      }
      catch (RemotingException)
      {
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Během pokusu o aktualizaci došlo k výpadku spojení se serverem");
        }
        return false;
      }
      catch (Exception ex)
      {
        // Any other error goes to ExceptionHandler and is reported as a failed check.
        ExceptionHandler.HandleUnhandledException(ex, "Chyba při pokusu o aktualizaci agenta");
        return false;
      }
      finally
      {
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Ukončuji pokus o aktualizaci agenta");
        }
      }
    }

    /// <summary>
    /// Provádí aktualizaci
    /// </summary>
    /// <param name="provider">Poskytovatek komunikace s nadřazeným serverem</param>
    private bool doUpdate(UpdateProvider provider)
    {
      if (Logger.Log.IsDebugEnabled)
      {
        Logger.Log.Debug("Zahajuji aktualizaci.");
      }

      if (Logger.Log.IsDebugEnabled)
      {
        Logger.Log.Debug("Zahajuji stahování definice aktualizačního balíčku.");
      }

      ActualPackageState updatePackage;

      // The package is used only if a response arrived, is non-null and reports IsComplete;
      // otherwise the update returns false.
      if (this.getActualVersion(AGENT_PACKAGE_ID, out updatePackage, provider) && updatePackage != null && updatePackage.IsComplete)
      {
        updatePackage.Package.ActualVersion.DestinationPath = UPDATE_DIRECTORY;
        // Quoted when the path contains a space, so the command line keeps it as one argument.
        updatePackage.Package.ActualVersion.InstallCommand = INSTALL_COMMAND.Contains(" ")? "\"" + INSTALL_COMMAND + "\"" : INSTALL_COMMAND;
        // Add replaces any cached state for this id with the modified definition before
        // InstallUpdate is called.
        PackageCache.Instance.Add(updatePackage);

        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.Debug("Zahajuji instalaci aktualizace.");
        }

        ServiceRuntime.Instance.PackageInstaller.InstallUpdate(AGENT_PACKAGE_ID);

        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.DebugFormat("Ukončuji aktualizaci s výsledkem: \"{0}\".", true);
        }

        // True is returned once InstallUpdate returns without throwing; its exceptions reach the
        // handlers in CheckVersion.
        return true;
      }
      else
      {
        if (Logger.Log.IsWarnEnabled)
        {
          Logger.Log.Warn("Nepodařilo se stahnout definici aktualizačního balíčku.");
        }

        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.DebugFormat("Ukončuji aktualizaci s výsledkem: \"{0}\".", false);
        }

        return false;
      }
    }
  }
}
