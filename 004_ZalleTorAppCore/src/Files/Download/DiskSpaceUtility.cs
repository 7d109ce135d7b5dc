/*
 * Decides whether the drive holding a download's destination has room for the download's files
 * before downloading starts. TestDiskSpace adds up the lengths of the request's install files and
 * scales the sum by a configured coefficient. It then finds the destination's drive through
 * PathUtility and compares the result with the free space that getFreeDiskSpace reads through WMI.
 * A failed or empty lookup counts as zero free space, so the test then passes only when nothing
 * needs to be stored.
 */
using log4net;
using System;
using System.Management;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Core.Files.Download
{
    public static class DiskSpaceUtility
    {
        /// <summary>
        /// Koeficient pro výpočet volného místa na disku před stahováním.
        /// </summary>
        private static readonly double DISK_SPACE_COEFFICIENT = ServiceRuntime.Configuration.Storage.DiskSpaceCoefficient >= 1 ? ServiceRuntime.Configuration.Storage.DiskSpaceCoefficient : 1.5;

        /// <summary>
        /// Test volného místa na disku před zahájením stahování.
        /// </summary>
        /// <param name="request">Informace o balíčku</param>
        public static bool TestDiskSpace(DownloadRequest request)
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Zahajuji test volného místa na disku před stažením dat balíčku ID: \"{0}\" do cesty: \"{1}\".", request.PackageId, request.DestinationPath);
            }

            // Lengths are added as ulong. An empty file list leaves 0 here, so the check succeeds
            // whatever the free space is.
            ulong requiredDiskSpace = 0;
            foreach (var file in request.InstallFiles)
            {
                requiredDiskSpace += (ulong)file.Length;
            }
            // The product is computed in double and truncated toward zero, e.g. 1,000 B × 1.5 =
            // 1,500 B.
            ulong minRequiredDiskSpace = (ulong)(requiredDiskSpace * DISK_SPACE_COEFFICIENT);
            string driveLetter = PathUtility.GetDriveLetter(request.DestinationPath);

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Suma velikostí souborů ke stažení: {0} B, požadované volné místo na disku \"{1}\": {2} B.", requiredDiskSpace.ToString("n0"), driveLetter, minRequiredDiskSpace.ToString("n0"));
            }

            ulong freeSpace = getFreeDiskSpace(driveLetter);
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Volné místo na disku \"{0}\": {1} B", driveLetter, freeSpace.ToString("n0"));
            }

            // Equality passes: with 1,500 B required, exactly 1,500 B free returns true.
            bool result = freeSpace >= minRequiredDiskSpace;
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Ukončuji test volného místa na disku \"{3}\" před stažením dat balíčku ID: \"{0}\" do cesty: \"{1}\" s výsledkem: {2}.", request.PackageId, request.DestinationPath, result, driveLetter);
            }
            return result;
        }

        /// <summary>
        /// Metoda získá informaci o volném místě na zvoleném disku.
        /// </summary>
        /// <param name="driveLetter">Písmeno disku</param>
        /// <returns>Množství volného místa v bytech. 0 v případě chyby získání informace.</returns>
        private static ulong getFreeDiskSpace(string driveLetter)
        {
            ulong result = 0;

            if (!string.IsNullOrEmpty(driveLetter))
            {
                try
                {
                    // Backslashes are doubled and apostrophes escaped so the drive name stays
                    // inside the quoted WQL string literal.
                    string escapedDriveLetter = driveLetter.Replace("\\", "\\\\").Replace("'", "\\'");
                    SelectQuery query = new SelectQuery("SELECT FreeSpace FROM Win32_LogicalDisk WHERE Name = '" + escapedDriveLetter + "'");
                    ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");

                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    {
                        // Only the first returned disk is read. If no disk matches the name,
                        // result stays 0.
                        foreach (ManagementObject wmiHD in searcher.Get())
                        {
                            result = Convert.ToUInt64(wmiHD.GetPropertyValue("FreeSpace"));
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.Log.IsWarnEnabled)
                    {
                        Logger.Log.Warn(string.Format("Chyba při načítání informace o volném místě na disku \"{0}\":", driveLetter), ex);
                    }
                }
            }

            return result;
        }
    }
}
