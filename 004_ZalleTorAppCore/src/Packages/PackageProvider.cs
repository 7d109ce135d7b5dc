/*
 * Wraps every remote call to the package factory with tracking of the shared connection flag. Each
 * method forwards its arguments to the factory, which FactoriesProvider supplies again on every
 * access, and most methods pass the runtime's SecurityToken. A call that returns sets
 * ServiceRuntime.IsConnected to true. A SocketException, AuthenticationException,
 * RemotingException, or IOException wrapping a SocketException sets it to false and is rethrown.
 * Any other exception propagates and leaves the flag as it was. The query methods return an id,
 * which the matching GetQueryResponse overload takes to fetch the result.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Security.Authentication;

using ZalleTor.App.Base.Package;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.Core.Server;
using ZalleTor.App.ServerAPI.Package;

using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Package.Installations;

namespace ZalleTor.App.Core.Packages {
    /// <summary>
    /// Aktualizace.
    /// </summary>
    class PackageProvider {
        /// <summary>
        /// Interface pro komunikaci s webovou službou, pro agenty.
        /// </summary>
        static IPackageFactory factory { get { return FactoriesProvider.GetPackageFactory(); } }

        public PackageProvider() { }
        static PackageProvider singleton = new PackageProvider();
        /// <summary>
        /// All state this class uses is static, so the shared instance and any instance built with
        /// the public constructor behave the same way.
        /// </summary>
        public static PackageProvider GetInstance() {
            return singleton;
        }

        #region Package
        /// <summary>
        /// Vrací id dotazu na seznam vhodných balíčků.
        /// </summary>
        /// <param name="query">Vlastnosti dotazu, kterým se možou kontrolovat balíčky.</param>
        /// <returns>Id dotazu na seznam vhodných balíčků.</returns>
        internal Guid QueryPackages(PackageQuery query) {
            try {
                // The token is read from ServiceRuntime.Instance. If that instance is null, the
                // resulting NullReferenceException is not one of the caught types, so the flag is
                // not changed.
                Guid queryId = factory.QueryPackages(ServiceRuntime.Instance.SecurityToken, query);
                // The flag is set only after the remote call has returned, never before.
                ServiceRuntime.IsConnected = true;
                return queryId;
            } catch (SocketException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (IOException ex) {
                // An IOException with a different inner cause is still rethrown, but the flag
                // keeps its previous value, which may be true from an earlier call.
                if (ex.InnerException is SocketException) {
                    ServiceRuntime.IsConnected = false;
                }
                throw;
            } catch (AuthenticationException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (RemotingException) {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }
        #endregion

        #region QueryResponse
        /// <summary>
        /// Vrací výsledek dotazu na seznam vhodných balíčků.
        /// </summary>
        /// <param name="queryId">Id Dotazu.</param>
        /// <returns>Výsledek dotazu na seznam vhodných balíčků.</returns>
        internal bool GetQueryResponse(Guid queryId, out PackageResponse response) {
            try {
                // The factory fills the out response, and the boolean result is passed back
                // unchanged.
                bool result = factory.GetQueryResponse(queryId, out response);
                ServiceRuntime.IsConnected = true;
                return result;
            } catch (SocketException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (IOException ex) {
                if (ex.InnerException is SocketException) {
                    ServiceRuntime.IsConnected = false;
                }
                throw;
            } catch (AuthenticationException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (RemotingException) {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// Vrací id dotazu na popis daného balíčku.
        /// </summary>
        /// <param name="packageId">Id balíčku</param>
        /// <returns>id dotazu na popis daného balíčku</returns>
        internal Guid QueryPackage(Guid packageId, DateTime? computeTime) {
            try {
                Guid queryId;
                // A null computeTime selects the factory overload without a time. A value selects
                // the overload that also sends that time.
                if (computeTime.HasValue) {
                    queryId = factory.QueryPackage(packageId, ServiceRuntime.Instance.SecurityToken, computeTime.Value);
                } else {
                    queryId = factory.QueryPackage(packageId, ServiceRuntime.Instance.SecurityToken);
                }
                ServiceRuntime.IsConnected = true;
                return queryId;
            } catch (SocketException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (IOException ex) {
                if (ex.InnerException is SocketException) {
                    ServiceRuntime.IsConnected = false;
                }
                throw;
            } catch (AuthenticationException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (RemotingException) {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }

        /// <summary>
        /// Vrací výsledek dotazu na stav balíčku.
        /// </summary>
        /// <param name="queryId">Id dotazu</param>
        /// <param name="packageState">Stav balíčku</param>
        /// <returns>True, pokud je výsledek dotazu k dispozici</returns>
        internal bool GetQueryResponse(Guid queryId, out ActualPackageState packageState) {
            try {
                // This overload is picked by the type of its out parameter. It is otherwise
                // identical to the response call above.
                bool result = factory.GetQueryResponse(queryId, out packageState);
                ServiceRuntime.IsConnected = true;
                return result;
            } catch (SocketException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (IOException ex) {
                if (ex.InnerException is SocketException) {
                    ServiceRuntime.IsConnected = false;
                }
                throw;
            } catch (AuthenticationException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (RemotingException) {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }
        #endregion

        #region Install
        /// <summary>
        /// Uloží výsledek instalace balíčku.
        /// </summary>
        /// <param name="result">Výsledek instalace balíčku.</param>
        internal void SaveInstallResult(InstallationResult result) {
            try {
                // Nothing is returned, so the caller learns of success only because no exception
                // was thrown.
                factory.SaveInstallResult(ServiceRuntime.Instance.SecurityToken, result);
                ServiceRuntime.IsConnected = true;
            } catch (SocketException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (IOException ex) {
                if (ex.InnerException is SocketException) {
                    ServiceRuntime.IsConnected = false;
                }
                throw;
            } catch (AuthenticationException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (RemotingException) {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }
        #endregion

        #region File

        /// <summary>
        /// Vrací soubor balíčku ve formě pole bajtů.
        /// </summary>
        /// <param name="packageId">Id balíčku</param>
        /// <returns>Soubor balíčku.</returns>
        internal byte[] LoadPackageFile(Guid packageId, PackageFileTypeEnum type) {
            byte[] bytes;
            try {
                // Every catch clause rethrows, so the return statement below is reached only when
                // this assignment has succeeded.
                bytes = factory.LoadPackageFile(ServiceRuntime.Instance.SecurityToken, packageId, type);
                ServiceRuntime.IsConnected = true;
            } catch (SocketException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (IOException ex) {
                if (ex.InnerException is SocketException) {
                    ServiceRuntime.IsConnected = false;
                }
                throw;
            } catch (AuthenticationException) {
                ServiceRuntime.IsConnected = false;
                throw;
            } catch (RemotingException) {
                ServiceRuntime.IsConnected = false;
                throw;
            }

            return bytes;
        }
        #endregion
    }
}
