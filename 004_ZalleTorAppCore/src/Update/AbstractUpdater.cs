using System;
using System.Threading;
using System.Security.Authentication;
using System.Net.Sockets;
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
  /// Abstraktní třída pro zajištění aktualizace databáze definic a samotného agenta
  /// </summary>
  public abstract class AbstractUpdater
  {
    /// <summary>
    /// Prodleva mezi odesláním dotazu na balíček a první kontrolou, zda je odpověď připravena
    /// </summary>
    protected static int FIRST_REQUEST_DELAY;

    /// <summary>
    /// Prodleva mezi kontrolami, zda je dotaz zpracován a odpověď připravena
    /// </summary>
    protected static int RESULT_REQUEST_DELAY;

    /// <summary>
    /// Verze agenta
    /// </summary>
    protected String actualAgentVersion;
    protected static AbstractUpdater instance;
    
    /// <summary>
    /// Singleton agentského updateru
    /// </summary>
    public static AbstractUpdater Instance
    {
      get
      {
        return AbstractUpdater.instance;
      }
    }

    /// <summary>
    /// Zjištuje, zda je verze agenta aktuální a v případě potřeby zahajuje aktualizaci
    /// </summary>
    /// <returns></returns>
    public abstract Boolean CheckVersion();

    #region Protected

    /// <summary>
    /// Zjišťuje aktuální verzi balíčku a stahuje odpovídající definici
    /// </summary>
    /// <param name="packageId">Identifikátor balíčku</param>
    /// <param name="response">Odpoveď s definicí balíčku</param>
    /// <exception cref="ZalleTor.App.Base.Package.Query.PackageNotFoundException">Balíček nebyl na serveru nalezen</exception>
    /// <returns>False pokud se odpověď nestihla do vypršení časového limitu</returns>
    protected Boolean getActualVersion(Guid packageId, out ActualPackageState response, UpdateProvider provider)
    {
      try
      {
        Guid queryId;

        if (this.sendQuery(packageId, out queryId, provider))
        {
          // The first check waits FIRST_REQUEST_DELAY to give the server time to process the
          // query.
          Thread.Sleep(FIRST_REQUEST_DELAY);

          return this.askForResponse(queryId, out response, provider);
        }
        else
        {
          response = null;
          return false;
        }
      }
      catch (PackageNotFoundException)
      {
        if (Logger.Log.IsDebugEnabled)
        {
          Logger.Log.DebugFormat("Chyba při pokusu o stažení aktualizačního balíčku id: \"{0}\". Balíček na serveru neexistuje.", packageId);
        }

        response = null;
        return false;
      }
    }

    #endregion

    /// <summary>
    /// Odešle dotaz na balíček a vrátí jeho identifikátor
    /// </summary>
    /// <param name="packageId">Identifikátor balíčku</param>
    /// <param name="queryId">Identifikátor dotazu</param>
    /// <returns>False pokud se dotaz nestihl odeslat do vypršení časového limitu</returns>
    private Boolean sendQuery(Guid packageId, out Guid queryId, UpdateProvider provider)
    {
      Boolean success = false;
      queryId = Guid.Empty;

      if (Logger.Log.IsDebugEnabled)
      {
        Logger.Log.DebugFormat("Odesílám dotaz na aktualizační balíček ID: \"{0}\".", packageId);
      }

      if (packageId != Guid.Empty)
      {
        // QueryPackage either returns or throws, so this loop always runs once.
        while (!success)
        {
          queryId = provider.QueryPackage(packageId);
          success = true;
        }
      }

      if (Logger.Log.IsDebugEnabled)
      {
        if (success)
        {
          Logger.Log.DebugFormat("Dotaz na aktualizační balíček byl úspěšně odeslán s ID \"{0}\", čekám na odpověď.", queryId);
        }
        else
        {
          Logger.Log.Debug("Dotaz na aktualizační balíček nebyl odeslán.");
        }
      }

      return success;
    }

    /// <summary>
    /// Zjištuje, zda nadřazený server vrátil výsledek dotazu na balíček
    /// </summary>
    /// <param name="queryId">Identifikátor dotazu</param>
    /// <param name="response">Odpověď</param>
    /// <returns>False pokud se odpověd nestihla přijmout do vypršení časového limitu</returns>
    private Boolean askForResponse(Guid queryId, out ActualPackageState response, UpdateProvider provider)
    {
      Boolean retrieved = false;
      response = null;

      if (Logger.Log.IsDebugEnabled)
      {
        Logger.Log.Debug("Žádám server o výsledek dotazu na aktualizační balíček.");
      }

      // There is no retry limit; the loop ends only on a response or when the server reports the
      // query as unknown through ResponseNotFoundException.
      while (!retrieved)
      {
        try
        {
          retrieved = provider.GetQueryResponse(queryId, out response);

          if (!retrieved)
          {
            Thread.Sleep(RESULT_REQUEST_DELAY);
          }
        }

        catch (ResponseNotFoundException)
        {
          if (Logger.Log.IsWarnEnabled)
          {
            Logger.Log.Warn("Dotaz na aktualizační balíček vypršel.");
          }
          break;
        }
      }

      if (Logger.Log.IsDebugEnabled)
      {
        if (retrieved)
        {
          Logger.Log.Debug("Server vrátil výsledek dotazu na aktualizační balíček.");
        }
        else
        {
          Logger.Log.Debug("Server nevrátil výsledek dotazu na aktualizační balíček.");
        }
      }

      return retrieved;
    }
  }
}
