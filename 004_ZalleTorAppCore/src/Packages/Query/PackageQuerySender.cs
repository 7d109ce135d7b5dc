/*
 * Sends package queries to the server through the PackageProvider singleton and polls it for the
 * result. There are two entry points: one package by id with a caller-chosen attempt budget, and a
 * batch PackageQuery with a fixed budget of ERROR_ATTEMPTS_COUNT (20). Each ProceedQuery runs
 * sendQuery, sleeps FIRST_REQUEST_DELAY, then runs the matching askForResponse with the query id
 * the server returned. The delays come from ServiceRuntime configuration, with fallbacks of 200,
 * 500, 1000 and 5000 ms when a configured value is negative. Only ErrorDelay is read in seconds
 * and multiplied by 1000. Connection-type exceptions sleep ERROR_DELAY and use up one attempt,
 * while a result that is not ready yet sleeps RESULT_REQUEST_DELAY without using one.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Security.Authentication;
using System.Threading;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Runtime;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Packages.Query
{
    /// <summary>
    /// Třída zasílající dotazy na balicky.
    /// </summary>
    public class PackageQuerySender
    {
        /// <summary>
        /// Zpoždění, které se použije v první smyčce pro zjištění zda jsme dostali odpověď pro všechny dotazy.
        /// </summary>
        private static readonly int FIRST_REQUEST_DELAY = ServiceRuntime.Configuration.PackageQuery.FirstRequestDelay >= 0 ? ServiceRuntime.Configuration.PackageQuery.FirstRequestDelay : 200;

        /// <summary>
        /// Zpoždění pro dotaz, který ještě nezískal odpověď.
        /// </summary>
        private static readonly int RESULT_REQUEST_DELAY = ServiceRuntime.Configuration.PackageQuery.ResultRequestDelay >= 0 ? ServiceRuntime.Configuration.PackageQuery.ResultRequestDelay : 500;

        /// <summary>
        /// Delay používaný jako perioda pro zjištění, zda jsme již získaly aktuální strukturu balíčku pro hromadné query.
        /// </summary>
        private static readonly int OBSOLETE_STRUCTURE_DELAY = ServiceRuntime.Configuration.PackageQuery.ObsoleteStructureDelay >= 0 ? ServiceRuntime.Configuration.PackageQuery.ObsoleteStructureDelay : 1000;

        /// <summary>
        /// Pevný delay používaný v případě, pokud proběhla chyba spojení.
        /// </summary>
        private static readonly int ERROR_DELAY = ServiceRuntime.Configuration.PackageQuery.ErrorDelay >= 0 ? ServiceRuntime.Configuration.PackageQuery.ErrorDelay * 1000 : 5000;

        /// <summary>
        /// Počet pokusů, který se má použít v případě selhání při pokusu o zaslaní dotazů.
        /// </summary>
        private const int ERROR_ATTEMPTS_COUNT = 20;

        /// <summary>
        /// Zpracuje dotaz na balíček.
        /// </summary>
        /// <param name="packageId">Id balíčku.</param>
        /// <param name="computeTime">Čas pro který se vyhodnocuje stav balíčku. Pokud je <see langword="null"/> tak se vyhodnocuje vůči aktuálnímu času. </param>
        /// <param name="attemptsCount">Počet pokusů.</param>
        /// <param name="response">Odpověď na dotaz.</param>
        /// <returns><c>true</c> pokud dotaz byl úspěšný, <c>false</c> pokud selhal.</returns>
        public static bool ProceedQuery(Guid packageId, DateTime? computeTime, int attemptsCount, out ActualPackageState response)
        {
            // Pokud je attemptsCount <= 0, pak je nastaven na maximální hodnotu int
            attemptsCount = attemptsCount > 0 ? attemptsCount : int.MaxValue;

            // The logged attemptsCount is already normalised, so a caller's 0 or -1 shows up here
            // as 2147483647.
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("PackageQuerySender.ProceedQuery(packageId: \"{0}\", attemptsCount: {1}) - START", packageId, attemptsCount);

            // Stays false on every path except a completed send-and-poll round in which
            // askForResponse returned true.
            bool success = false;
            try
            {
                // Only an ObsoleteStructureException loops back here; every other outcome breaks
                // out or leaves through the outer catch blocks.
                while (true)
                {
                    try
                    {
                        // attemptsCount is passed by value, so sendQuery and askForResponse each
                        // get their own full budget. With attemptsCount 3, a round may retry the
                        // send three times and then survive three connection failures while
                        // polling.
                        Guid queryId;

                        // Dotaz na balicek
                        if (sendQuery(packageId, computeTime, attemptsCount, out queryId))
                        {
                            // Delay, aby se stihla nastavit odpoved, pokud to udela hned
                            Thread.Sleep(FIRST_REQUEST_DELAY);

                            // Cekani na odpoved
                            success = askForResponse(queryId, attemptsCount, out response);
                        }
                        else
                            response = null;

                        // One round ends the loop whether or not it succeeded; a failed send
                        // leaves response null and success false.
                        break;
                    }
                    catch (ObsoleteStructureException oex)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("  Chyba při pokusu o stažení stavu balíčku id: \"{0}\": \"{1}\"", packageId, oex.Message);

                        // Each obsolete-structure restart costs one attempt from the local count,
                        // which also shrinks the budget handed to later sendQuery and
                        // askForResponse calls. With attemptsCount 2, the first exception drops it
                        // to 1 and retries, and the second drops it to 0 and is rethrown out of
                        // ProceedQuery, because only PackageNotFoundException and
                        // UnknownSecurityTokenException are caught below. Starting from
                        // int.MaxValue, the count is practically never exhausted.
                        if (--attemptsCount == 0)
                            throw;

                        // After the wait the loop sends a brand-new query instead of polling the
                        // old query id again.
                        Thread.Sleep(OBSOLETE_STRUCTURE_DELAY);
                    }
                }
            }
            catch (PackageNotFoundException)
            {
                if (Logger.Log.IsDebugEnabled)
                    Logger.Log.DebugFormat("  Chyba při pokusu o stažení stavu balíčku id: \"{0}\". Balíček na serveru již neexistuje.", packageId);

                // A package missing on the server ends the call with false and a null response
                // rather than an exception.
                response = null;
            }
            catch (UnknownSecurityTokenException e)
            {
                // The token problem goes to the runtime's handler and is then reported to the
                // caller as an ordinary failure with a null response.
                Runtime.ExceptionHandler.HandleUnknownSecurityTokenException(e);
                response = null;
            }
            finally
            {
                // The count logged here may be lower than at START because obsolete-structure
                // restarts decrement it.
                if (Logger.Log.IsDebugEnabled)
                    Logger.Log.DebugFormat("PackageQuerySender.ProceedQuery(packageId: \"{0}\", attemptsCount: {1}) - END | Result: {2}\"", packageId, attemptsCount, success);
            }

            return success;
        }

        /// <summary>
        /// Zpracuje dotaz na balíček.
        /// </summary>
        /// <param name="query">Dotaz na balíčky.</param>
        /// <param name="response">Odpověď na dotaz.</param>
        /// <returns><c>true</c> pokud dotaz byl úspěšný, <c>false</c> pokud selhal.</returns>
        public static bool ProceedQuery(PackageQuery query, out PackageResponse response)
        {
            // Assigned first so that every exit, including the UnknownSecurityTokenException
            // catch, leaves the out parameter set, as C# requires.
            response = null;
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.Debug("PackageQuerySender.ProceedQuery() - START");

            bool success = false;
            try
            {
                // Unlike the by-id overload, there is no restart loop here. Anything other than
                // UnknownSecurityTokenException that escapes the helpers, such as
                // ObsoleteStructureException, propagates to the caller, and both helpers use their
                // own fixed budget of 20 attempts.
                Guid queryId;

                // Dotaz na balicek
                if (sendQuery(query, out queryId))
                {
                    // Delay, aby se stihla nastavit odpoved, pokud to udela hned
                    Thread.Sleep(FIRST_REQUEST_DELAY);

                    // Cekani na odpoved
                    success = askForResponse(queryId, out response);
                }
            }
            catch (UnknownSecurityTokenException e)
            {
                Runtime.ExceptionHandler.HandleUnknownSecurityTokenException(e);
            }
            finally
            {
                if (Logger.Log.IsDebugEnabled)
                    Logger.Log.DebugFormat("PackageQuerySender.ProceedQuery() - END | Result: {0}", success);
            }

            return success;
        }

        /// <summary>
        /// Zašle požadavek o odpověď na daný konkrétní balíček.
        /// </summary>
        /// <param name="packageId">Identifikátor požadovaného balíčku.</param>
        /// <param name="computeTime">Čas pro který se vyhodnocuje stav balíčku. Pokud je <see langword="null"/> tak se vyhodnocuje vůči aktuálnímu času.</param>
        /// <param name="attemptsCount">Kolikrát se opakuje při komunikacích chybě.</param>
        /// <param name="queryId">Id požadavku na vyřešení dotazu na server.</param>
        /// <returns><c>true</c> pokud odeslání dotazu proběhlo v pořádku, <c>false</c> jinak.</returns>
        private static bool sendQuery(Guid packageId, DateTime? computeTime, int attemptsCount, out Guid queryId)
        {
            bool success = false;
            queryId = Guid.Empty;
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("  PackageQuerySender.sendQuery(packageId: \"{0}\") - START", packageId);

            // An empty package id skips the server entirely and returns false with queryId left as
            // Guid.Empty.
            if (packageId != Guid.Empty)
            {
                // Ends on the first successful call or when the attempts run out. With 20 attempts
                // and the 5000 ms default delay, the worst case waits about 20 × 5000 ms = 100 s,
                // and from ProceedQuery's int.MaxValue it practically never gives up.
                while (!success && attemptsCount > 0)
                {
                    try
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Odesílám dotaz na balíček ID: \"{0}\" na server.", packageId);

                        // success is set only after the call returns, so a throwing call leaves it
                        // false and the loop tries again.
                        queryId = PackageProvider.GetInstance().QueryPackage(packageId, computeTime);
                        success = true;
                    }
                    catch (SocketException)
                    {
                        // ERROR_DELAY / 1000 in the messages is integer division. Since the
                        // configured value is multiplied by 1000 and the fallback is 5000, it
                        // prints whole seconds, e.g. 5.
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Chyba spojení při odesílání požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                    catch (IOException ioe)
                    {
                        // An IOException counts as a connection failure only when a
                        // SocketException caused it; any other I/O error is rethrown to the caller
                        // without retrying.
                        if (ioe.InnerException is SocketException)
                        {
                            if (Logger.Log.IsDebugEnabled)
                                Logger.Log.DebugFormat("    Chyba spojení při odesílání požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                            Thread.Sleep(ERROR_DELAY);
                            attemptsCount--;
                        }
                        else
                            throw;
                    }
                    catch (AuthenticationException)
                    {
                        // Authentication and remoting failures are retried exactly like socket
                        // errors: sleep ERROR_DELAY and spend one attempt.
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Chyba spojení při odesílání požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                    catch (RemotingException)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Chyba spojení při odesílání požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                    catch (NullReferenceException)
                    {
                        // A NullReferenceException from the provider call is logged as the server
                        // not being ready and retried like a connection error.
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Volaný server není připraven, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                }
            }

            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("  PackageQuerySender.sendQuery(packageId: \"{0}\") - END | Result: {1} | queryId: \"{2}\"", packageId, success, queryId);

            // False when the id was empty or every attempt threw; queryId then stays Guid.Empty
            // because it is assigned only when QueryPackage returns.
            return success;
        }

        /// <summary>
        /// Čeká na dokončení dotazu na balíček.
        /// </summary>
        /// <param name="queryId">Id požadavku na aktuální balíčky.</param>
        /// <param name="attemptsCount">Kolikrát se opakuje při komunikacích chybě.</param>
        /// <param name="response">Odpověď s aktuálním stavem balíčku.</param>
        /// <returns><c>true</c> pokud se povedlo provedení požadavku, <c>false</c> jinak.</returns>
        private static bool askForResponse(Guid queryId, int attemptsCount, out ActualPackageState response)
        {
            bool success = false;
            response = null;

            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("  PackageQuerySender.aksForResponse(queryId: \"{0}\") - START", queryId);

            // Only exceptions decrement attemptsCount. A not-ready answer does not, so polling
            // continues for as long as the server keeps replying that the result is not ready. The
            // loop ends on success, on exhausted attempts, or on ResponseNotFoundException.
            while (!success && attemptsCount > 0)
            {
                try
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Odesílám žádost na výsledek dotazu \"{0}\".", queryId);

                    // A false return means the result is still pending; true ends the loop with
                    // response holding what the provider returned through the out argument.
                    success = PackageProvider.GetInstance().GetQueryResponse(queryId, out response);

                    // Muze se stat, ze se vrati prazdna odpoved pokud aplikace ohlasi chybu
                    if (!success)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Výsledek dotazu \"{0}\" není připraven budu opakovat volání.", queryId);

                        // Waits RESULT_REQUEST_DELAY between polls; with the 500 ms fallback that
                        // is two polls per second, none of them counted against the budget.
                        Thread.Sleep(RESULT_REQUEST_DELAY);
                    }
                }
                catch (SocketException)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Chyba spojení při požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                    Thread.Sleep(ERROR_DELAY);
                    attemptsCount--;
                }
                catch (IOException ioe)
                {
                    // As in sendQuery, only a socket-caused IOException is retried; other I/O
                    // errors leave the method.
                    if (ioe.InnerException is SocketException)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Chyba spojení při požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                    else
                        throw;
                }
                catch (AuthenticationException)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Chyba spojení při požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                    Thread.Sleep(ERROR_DELAY);
                    attemptsCount--;
                }
                catch (RemotingException)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Chyba spojení při požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                    Thread.Sleep(ERROR_DELAY);
                    attemptsCount--;
                }
                catch (NullReferenceException)
                {
                    // A NullReferenceException is again read as a server that is not ready yet and
                    // costs one attempt.
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Volaný server není připraven, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                    Thread.Sleep(ERROR_DELAY);
                    attemptsCount--;
                }
                catch (ResponseNotFoundException)
                {
                    // The server no longer knows this query id, so polling stops at once with
                    // success false, regardless of attempts left.
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Dotaz \"{0}\" vypršel.", queryId);

                    break;
                }
            }

            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("  PackageQuerySender.aksForResponse(queryId: \"{0}\") - END | Result: {1}", queryId, success);

            // True only if a poll returned a ready result before the attempts ran out or the query
            // expired.
            return success;
        }

        /// <summary>
        /// Zašle požadavek na vyřešení dotazu na server.
        /// </summary>
        /// <param name="query">Dotaz na balík.</param>
        /// <param name="queryId">Id požadavku na vyřešení dotazu na server.</param>
        /// <returns><c>true</c> pokud odeslání dotazu proběhlo v pořádku, <c>false</c> jinak.</returns>
        private static bool sendQuery(PackageQuery query, out Guid queryId)
        {
            bool success = false;
            queryId = Guid.Empty;
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.Debug("  PackageQuerySender.sendQuery() - START");

            // A null query returns false without contacting the server.
            if (query != null)
            {
                // The batch path has no caller budget and starts from ERROR_ATTEMPTS_COUNT, i.e.
                // 20 attempts.
                int attemptsCount = ERROR_ATTEMPTS_COUNT;
                while (!success && attemptsCount > 0)
                {
                    try
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Odesílám dotaz na seznam balíčků na server.");

                        // QueryPackages passes the whole PackageQuery to the server and returns
                        // the id used later to poll for its result.
                        queryId = PackageProvider.GetInstance().QueryPackages(query);
                        success = true;
                    }
                    catch (SocketException)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Chyba spojení při odesílání požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                    catch (IOException ioe)
                    {
                        // Same rule as for a single package: retry only when the IOException wraps
                        // a SocketException.
                        if (ioe.InnerException is SocketException)
                        {
                            if (Logger.Log.IsDebugEnabled)
                                Logger.Log.DebugFormat("    Chyba spojení při odesílání požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                            Thread.Sleep(ERROR_DELAY);
                            attemptsCount--;
                        }
                        else
                            throw;
                    }
                    catch (AuthenticationException)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Chyba spojení při odesílání požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                    catch (RemotingException)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Chyba spojení při odesílání požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                    catch (NullReferenceException)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Volaný server není připraven, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                }
            }

            // The placeholders are numbered out of argument order: {1} takes success and {0} takes
            // queryId.
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("  PackageQuerySender.sendQuery() - END | Result: {1} | queryId: \"{0}\"", queryId, success);

            return success;
        }

        /// <summary>
        /// Čeká na dokončení dotazu na strukturu balíčků.
        /// </summary>
        /// <param name="queryId">Id požadavku na aktuální balíčky.</param>
        /// <param name="response">Odpověď s aktuálním stavem balíčků.</param>
        /// <returns><c>true</c> pokud se povedlo provedení požadavku, <c>false</c> jinak.</returns>
        private static bool askForResponse(Guid queryId, out PackageResponse response)
        {
            bool success = false;
            response = null;
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("  PackageQuerySender.aksForResponse(queryId: \"{0}\") - START", queryId);

            // Same fixed budget of 20 as the batch send, spent only by exceptions; not-ready polls
            // repeat without limit.
            int attemptsCount = ERROR_ATTEMPTS_COUNT;
            while (!success && attemptsCount > 0)
            {
                try
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Odesílám žádost na výsledek dotazu \"{0}\".", queryId);

                    // Polls with the id from sendQuery; a false result means the batch answer is
                    // not ready yet.
                    success = PackageProvider.GetInstance().GetQueryResponse(queryId, out response);

                    // Muze se stat, ze se vrati prazdna odpoved pokud aplikace ohlasi chybu
                    if (!success)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Výsledek dotazu \"{0}\" není připraven budu opakovat volání.", queryId);

                        Thread.Sleep(RESULT_REQUEST_DELAY);
                    }
                }
                catch (SocketException)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Chyba spojení při požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                    Thread.Sleep(ERROR_DELAY);
                    attemptsCount--;
                }
                catch (IOException ioe)
                {
                    if (ioe.InnerException is SocketException)
                    {
                        if (Logger.Log.IsDebugEnabled)
                            Logger.Log.DebugFormat("    Chyba spojení při požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                        Thread.Sleep(ERROR_DELAY);
                        attemptsCount--;
                    }
                    else
                        throw;
                }
                catch (AuthenticationException)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Chyba spojení při požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                    Thread.Sleep(ERROR_DELAY);
                    attemptsCount--;
                }
                catch (RemotingException)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Chyba spojení při požadavku na server, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                    Thread.Sleep(ERROR_DELAY);
                    attemptsCount--;
                }
                catch (NullReferenceException)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Volaný server není připraven, za \"{0}\"s budu opakovat volání.", ERROR_DELAY / 1000);

                    Thread.Sleep(ERROR_DELAY);
                    attemptsCount--;
                }
                catch (ResponseNotFoundException)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("    Dotaz \"{0}\" vypršel.", queryId);

                    // Expiry stops polling immediately and leaves success false.
                    break;
                }
            }

            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("  PackageQuerySender.aksForResponse(queryId: \"{0}\") - END | Result: {1}", queryId, success);

            return success;
        }
    }
}
