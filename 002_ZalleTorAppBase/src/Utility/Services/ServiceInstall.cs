using System;
using System.Runtime.InteropServices;

namespace ZalleTor.App.Base.Utility.Services
{
    /// <summary>
    /// Class pro Instalaci a Odinstalaci služby pomocí W32 API
    /// </summary>
    public class ServiceInstall
    {
        //-------------------------------------------
        // Constanty
        public const Int32 SC_MANAGER_CREATE_SERVICE = 0x0002; //Zpristupni moznost vytvareni sluzeb

        // Pouzite pri instalaci
        public const Int32 SERVICE_WIN32_OWN_PROCESS = 0x00000010; //Typ sluzby volani vlastniho procesu
        public const Int32 SERVICE_INTERACTIVE_PROCESS = 0x00000100; //Typ sluzby pro interakci s uzivatelskou plochou
        public const Int32 SERVICE_ERROR_NORMAL = 0x00000001; //Kontrola chyby

        // Volby duvodu otevreni
        public const Int32 STANDARD_RIGHTS_REQUIRED = 0xF0000;

        // Pouzite pro otevreni
        public const Int32 SERVICE_QUERY_CONFIG = 0x0001;
        public const Int32 SERVICE_CHANGE_CONFIG = 0x0002;
        public const Int32 SERVICE_QUERY_STATUS = 0x0004;
        public const Int32 SERVICE_ENUMERATE_DEPENDENTS = 0x0008;
        public const Int32 SERVICE_START = 0x0010;
        public const Int32 SERVICE_STOP = 0x0020;
        public const Int32 SERVICE_PAUSE_CONTINUE = 0x0040;
        public const Int32 SERVICE_INTERROGATE = 0x0080;
        public const Int32 SERVICE_USER_DEFINED_CONTROL = 0x0100;
        public const Int32 SERVICE_AUTO_START = 0x00000002;
        public const Int32 GENERIC_WRITE = 0x40000000;
        public const Int32 DELETE = 0x10000;

        // Universal
        public const Int32 SERVICE_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED |
                                                        SERVICE_QUERY_CONFIG |
                                                        SERVICE_CHANGE_CONFIG |
                                                        SERVICE_QUERY_STATUS |
                                                        SERVICE_ENUMERATE_DEPENDENTS |
                                                        SERVICE_START |
                                                        SERVICE_STOP |
                                                        SERVICE_PAUSE_CONTINUE |
                                                        SERVICE_INTERROGATE |
                                                        SERVICE_USER_DEFINED_CONTROL);

        //-------------------------------------------
        //API Funkce Advapi32.dll
        // Otevreni manazeru sluzeb Pokud je fce uspesnym testem vraci ukazatel
        //  SCMAN Handle :-)

        [DllImport("advapi32.dll", SetLastError = false)]
        public static extern IntPtr OpenSCManager(String lpMachineName, String lpSCDB, Int32 dwDesiredAccess);

        // Vytvoreni sluzby v SCManazer databazi
        [DllImport("Advapi32.dll", SetLastError = false)]
        public static extern IntPtr CreateService(IntPtr SC_HANDLE,
                                                        String lpSvcName, String lpDisplayName,
                       Int32 dwDesiredAccess, Int32 dwServiceType,
                       Int32 dwStartType, Int32 dwErrorControl,
                       String lpPathName, String lpLoadOrderGroup,
                       Int32 lpdwTagId, String lpDependencies,
                       String lpServiceStartName, String lpPassword);

        // Zavreni aktualniho SC Handle - BOOL
        [DllImport("advapi32.dll", SetLastError = false)]
        public static extern void CloseServiceHandle(IntPtr SCHANDLE);

        // Spusteni sluzby - BOOL
        [DllImport("advapi32.dll", SetLastError = false)]
        public static extern Int32 StartService(IntPtr SVHANDLE, Int32 dwNumServiceArgs, String lpServiceArgVectors);

        // Otevreni specifikovane sluzby
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr SCHANDLE, String lpSvcName, Int32 dwDesiredAccess);

        // Odstraneni sluzby - BOOL
        [DllImport("advapi32.dll", SetLastError = false)]
        public static extern Int32 DeleteService(IntPtr SVHANDLE);

        // A konecne funkce pro navraceni chyb, pokud nejaka vznikne :-)
        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern Int32 GetLastError();

        /// <summary>
        /// Instalace windows služby
        /// </summary>
        /// <param name="path">Cesta k exe windows služby</param>
        /// <param name="serviceName">ServiceName</param>
        /// <param name="serviceDisplayName">ServiceDisplayName</param>
        /// <param name="user">Uživatel pod kterým se se bude služba spouštět</param>
        /// <param name="password">Heslo uživatele</param>
        /// <param name="dependency">Závislost služby</param>
        /// <param name="startService">True - po instalaci spustit službu , False - služba bude po instalaci ve stavu Zatrzeno</param>
        /// <param name="interactUserDeskTop">True - umožňuje interakci s desktopem</param>
        /// <returns>Pokud je instalace provedena úspěšně tak funkce vrací True Pokud je instalace vykonána neúspěšně tak funkce vrací False</returns>
        public bool InstallService(string path, string serviceName, string serviceDisplayName,
            string user, string password, string dependency, bool startService, bool interactUserDeskTop)
        {
            // A null or empty user makes both null, so CreateService runs the service under the
            // LocalSystem account; an empty password is passed on for accounts that have none.
            if (String.IsNullOrEmpty(user))
            {
                user = null;
                password = null;
            }

            try
            {
                //otevřít SC MANAGER 
                IntPtr SCMHANDLE = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);
                // OpenSCManager returns zero on failure; IntPtr.Zero is used for the zero test on the
                // returned handle.
                if (SCMHANDLE != IntPtr.Zero)
                {
                    // The caller separates dependencies with '|'; CreateService expects each name
                    // ended by '\0'. For example "A|B" becomes "A\0B\0", and the marshalled string
                    // adds the final terminator.
                    if (!String.IsNullOrEmpty(dependency))
                        //Jednotlivé závislosti se oddělují znakem \0
                        dependency = dependency.Replace('|', '\0') + "\0";

                    //Vytvořit Service             
                    try
                    {
                        // The service always gets its own process; the interactive flag is only
                        // added on request.
                        int serviceType = SERVICE_WIN32_OWN_PROCESS;

                        if (interactUserDeskTop)
                            serviceType |= SERVICE_INTERACTIVE_PROCESS;

                        // SERVICE_AUTO_START means the service starts with Windows; the null
                        // load-order group and zero tag leave ordering to the system.
                        IntPtr servHandle = CreateService(SCMHANDLE,
                                                                             serviceName, serviceDisplayName,
                                                                             SERVICE_ALL_ACCESS, serviceType,
                                                                             SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
                                                                             path, null,0, dependency,
                                                                             user, password);

                        // A zero handle means creation failed, for example when the name exists or
                        // access is denied; nothing is logged here and false is returned.
                        if (servHandle == IntPtr.Zero)
                            return false;

                        // The service handle is closed on every path, including an early return
                        // from the start attempt.
                        try
                        {
                            if (startService)
                            {
                                //Start Service requested
                                int result = StartService(servHandle, 0, null);
                                // StartService returns nonzero on success. A failed start still
                                // leaves the service installed, yet the method returns false.
                                if (result == 0)
                                    return false;
                                else
                                    return true;
                            }
                            else
                                return true;
                        }
                        finally
                        {
                            CloseServiceHandle(servHandle);
                        }
                    }
                    finally
                    {
                        // The manager handle is closed after the service handle, because the inner
                        // finally runs first.
                        CloseServiceHandle(SCMHANDLE);
                    }
                }
                else
                {
                    // Failing to open the manager is logged and reported as false, not thrown.
                    Logger.Log.Warn("Nepodařilo se inicializovat SC Manager.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Došlo k chybě při instalování služby!", ex);
                // Managed exceptions are logged and rethrown; failures reported by the API come
                // back as false.
                throw;
            }
        }

        /// <summary>
        /// Odinstalace služby
        /// </summary>
        /// <param name="svcName">Jméno služby</param>
        /// <returns> Pokud je odinstalace provedena úspěšně tak funkce vrací True Pokud je odinstalace vykonána neúspěšně tak funkce vrací False</returns> 
        public bool UnInstallService(string svcName)
        {
            //otevřít konekci k  SC Manageru
            try
            {
                // The manager is opened with GENERIC_WRITE, and the service is then opened with
                // DELETE access only.
                IntPtr SCMHANDLE = OpenSCManager(null, null, GENERIC_WRITE);
                if (SCMHANDLE != IntPtr.Zero)
                {
                    //Získat přístup k Service
                    try
                    {
                        IntPtr SVHANDLE = OpenService(SCMHANDLE, svcName, DELETE);
                        if (SVHANDLE != IntPtr.Zero)
                        {
                            try
                            {
                                //Service byl otevřen úspěšně
                                int result = DeleteService(SVHANDLE);
                                // DeleteService returns nonzero on success; Windows may remove a
                                // running service only after it stops and all handles close.
                                if (result != 0)
                                    return true; //Úspěch
                                else
                                    return false; //Neúspěch
                            }
                            finally
                            {
                                //Zavřít handle služby.
                                CloseServiceHandle(SVHANDLE);
                            }
                        }
                        else
                            return false;
                    }
                    finally
                    {
                        //Zavřít handle SC Manageru.
                        CloseServiceHandle(SCMHANDLE);
                    }
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Došlo k chybě při odinstalování služby!", ex);
                throw;
            }
        }

        /// <summary>
        /// Kontrola zda existuje služba
        /// </summary>
        /// <param name="svcName">Jméno služby</param>
        /// <returns></returns> 
        public bool ExistsService(string svcName)
        {
            //otevřít konekci k  SC Manageru
            try
            {
                // Unlike UnInstallService, a manager that cannot be opened here throws
                // OpenServiceControllerException instead of returning false.
                IntPtr SCMHANDLE = OpenSCManager(null, null, GENERIC_WRITE);
                if (SCMHANDLE != IntPtr.Zero)
                {
                    //Získat přístup k Service
                    try
                    {
                        // Existence is tested by opening with DELETE access, so a service the
                        // caller may not delete also reads as missing.
                        IntPtr SVHANDLE = OpenService(SCMHANDLE, svcName, DELETE);
                        if (SVHANDLE != IntPtr.Zero)
                        {
                            CloseServiceHandle(SVHANDLE);
                            return true;
                        }
                        else
                            return false;
                    }
                    finally
                    {
                        //Zavřít handle SC Manageru.
                        CloseServiceHandle(SCMHANDLE);
                    }
                }
                else
                    throw new OpenServiceControllerException();
            }
            catch (Exception ex)
            {
                // The same uninstall message is logged here even though this is an existence
                // check.
                Logger.Log.Error("Došlo k chybě při odinstalování služby!", ex);
                throw;
            }
        }
    }
}
