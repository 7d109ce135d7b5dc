/*
 * Installs, removes and checks for Windows services by calling the Service Control Manager
 * functions in advapi32 directly. Each public method opens the local Service Control Manager, then
 * a service handle, and closes every handle it obtained, inner handle first, before returning.
 * Failures reported by the API come back as false, while exceptions are logged with log4net and
 * rethrown. ExistsService differs by throwing OpenServiceControllerException when the manager
 * itself cannot be opened.
 */
using System;
using System.Runtime.InteropServices;
using ZalleTor.App.Base.Utility.Services;
using ZalleTor.U7.Base.Services;

namespace ZalleTor.U7.Base.Utility.Services
{
    public class ServiceInstall
    {
        #region Constants and Structures
        /// <summary>
        /// Access rights, service type, start type and error-control values handed to the advapi32
        /// calls; they must keep these exact values, because the Win32 API defines them.
        /// </summary>
        public const int SC_MANAGER_CREATE_SERVICE = 0x0002;
        public const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        public const int SERVICE_ERROR_NORMAL = 0x00000001;
        public const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        public const int SERVICE_QUERY_CONFIG = 0x0001;
        public const int SERVICE_CHANGE_CONFIG = 0x0002;
        public const int SERVICE_QUERY_STATUS = 0x0004;
        public const int SERVICE_ENUMERATE_DEPENDENTS = 0x0008;
        public const int SERVICE_START = 0x0010;
        public const int SERVICE_STOP = 0x0020;
        public const int SERVICE_PAUSE_CONTINUE = 0x0040;
        public const int SERVICE_INTERROGATE = 0x0080;
        public const int SERVICE_USER_DEFINED_CONTROL = 0x0100;
        public const int SERVICE_AUTO_START = 0x00000002;
        public const int GENERIC_WRITE = 0x40000000;
        public const int DELETE = 0x10000;
        public const int SERVICE_ALL_ACCESS = 983551;
        #endregion

        #region win32 API function declarations

        /// <summary>
        /// Null machine and database names select the local machine and its active services
        /// database; the call returns IntPtr.Zero on failure.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenSCManager(string lpMachineName,
                                string lpSCDB, int dwDesiredAccess);

        /// <summary>
        /// Returns a handle to the new service, or IntPtr.Zero on failure, such as when a service
        /// with that name already exists.
        /// </summary>
        [DllImport("Advapi32.dll")]
        public static extern IntPtr CreateService(
            IntPtr SC_HANDLE,
            string lpSvcName,
            string lpDisplayName,
            int dwDesiredAccess,
            int dwServiceType,
            int dwStartType,
            int dwErrorControl,
            string lpPathName,
            string lpLoadOrderGroup,
            int lpdwTagId,
            string lpDependencies,
            string lpServiceStartName,
            string lpPassword);

        /// <summary>
        /// Every handle from OpenSCManager, CreateService or OpenService in this class is released
        /// through this call.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern void CloseServiceHandle(IntPtr SCHANDLE);

        /// <summary>
        /// Returns nonzero on success and zero on failure, which InstallService checks.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int StartService(IntPtr SVHANDLE,
                                    int dwNumServiceArgs, string lpServiceArgVectors);

        /// <summary>
        /// SetLastError lets the failure code be read with Marshal.GetLastWin32Error after
        /// IntPtr.Zero comes back.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr SCHANDLE,
                                    string lpSvcName, int dwDesiredAccess);

        /// <summary>
        /// Returns nonzero on success; the service is only marked for deletion and is removed once
        /// all its handles are closed.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int DeleteService(IntPtr SVHANDLE);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        #endregion

        /// <summary>
        /// Returns true once the service is created and, if requested, started. It returns false
        /// when the manager cannot be opened, which also logs a warning, when CreateService fails,
        /// or when StartService fails; in that last case the service stays registered.
        /// </summary>
        public bool InstallService(string path, string serviceName,
                                    string serviceDisplayName, string user,
                                    string password,string dependency,bool startService)
        {
            // Without a user both are dropped, so CreateService receives null for the account and
            // password; an empty password is passed on for accounts that have none.
            if (String.IsNullOrEmpty(user))
            {
                user = null;  // local system account  
                password = null;
            }

            try
            {
                // Only the create-service right is requested from the manager, which is all
                // CreateService needs on this handle.
                IntPtr sc_handle = ServiceInstall.OpenSCManager(null, null,
                                                    ServiceInstall.SC_MANAGER_CREATE_SERVICE);

                if (sc_handle != IntPtr.Zero)
                {
                    if (!String.IsNullOrEmpty(dependency))
                    {
                        // Callers separate dependency names with '|', but CreateService expects
                        // them separated by NUL characters and the list ended by an extra NUL.
                        // For example, "A|B" becomes "A\0B\0".
                        dependency = dependency.Replace('|', '\0') + "\0";
                    }

                    try
                    {
                        // The service runs in its own process, starts automatically with the
                        // system and uses normal error control; path is the executable command
                        // line the manager will run.
                        IntPtr sv_handle = ServiceInstall.CreateService(
                                        sc_handle, serviceName, serviceDisplayName,
                                        ServiceInstall.SERVICE_ALL_ACCESS,
                                        ServiceInstall.SERVICE_WIN32_OWN_PROCESS,
                                        ServiceInstall.SERVICE_AUTO_START,
                                        ServiceInstall.SERVICE_ERROR_NORMAL,
                                        path, null, 0, dependency, user, password);

                        if (sv_handle == IntPtr.Zero)
                        {
                            return false;
                        }
                        else
                        {
                            try
                            {
                                // When startService is false, the new service is left stopped and
                                // the call still succeeds.
                                if (startService)
                                {
                                    if (ServiceInstall.StartService(sv_handle, 0, null) == 0)
                                    {
                                        return false;
                                    }
                                    return true;
                                }

                                return true;
                            }
                            finally
                            {
                                // Closed before the manager handle in the outer finally, so the
                                // service handle never outlives its manager handle.
                                ServiceInstall.CloseServiceHandle(sv_handle);
                            }
                        }
                    }
                    finally
                    {
                        ServiceInstall.CloseServiceHandle(sc_handle);
                    }
                }
                else
                {
                    Logger.Log.Warn("Nepodařilo se inicializovat SC Manager.");
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Došlo k chybě při instalování služby!", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when DeleteService succeeds; a manager or service that cannot be
        /// opened, or a failed delete, gives false without logging.
        /// </summary>
        public bool UnInstallService(string svcName)
        {
            try
            {
                IntPtr sc_handle = ServiceInstall.OpenSCManager(null, null, ServiceInstall.GENERIC_WRITE);

                if (sc_handle != IntPtr.Zero)
                {
                    try
                    {
                        // DELETE is the only access right DeleteService needs on the service
                        // handle.
                        IntPtr svc_handle = ServiceInstall.OpenService(sc_handle, svcName, ServiceInstall.DELETE);
                        if (svc_handle != IntPtr.Zero)
                        {
                            try
                            {
                                if (ServiceInstall.DeleteService(svc_handle) != 0)
                                {
                                    return true;
                                }

                                return false;
                            }
                            finally
                            {
                                ServiceInstall.CloseServiceHandle(svc_handle);
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        ServiceInstall.CloseServiceHandle(sc_handle);
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Došlo k chybě při odinstalování služby!", ex);
                throw;
            }
        }

        /// <summary>
        /// Reports existence by whether OpenService returns a handle, so any OpenService failure
        /// yields false; that handle is closed at once, before the manager's handle in the finally.
        /// </summary>
        public bool ExistsService(string svcName)
        {
            try
            {
                IntPtr sc_handle = ServiceInstall.OpenSCManager(null, null, ServiceInstall.GENERIC_WRITE);

                if (sc_handle != IntPtr.Zero)
                {
                    try
                    {
                        IntPtr svc_handle = ServiceInstall.OpenService(sc_handle, svcName, ServiceInstall.DELETE);
                        if (svc_handle != IntPtr.Zero)
                        {
                            ServiceInstall.CloseServiceHandle(svc_handle);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        ServiceInstall.CloseServiceHandle(sc_handle);  
                    }
                }
                else
                {
                    // Raised inside the try, so the catch below logs it before rethrowing it to
                    // the caller.
                    throw new OpenServiceControllerException();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Došlo k chybě při odinstalování služby!", ex);
                throw;
            }
        }
    }
}
