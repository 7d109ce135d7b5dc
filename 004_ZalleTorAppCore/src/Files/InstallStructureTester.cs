using System;
using System.IO;
using System.Security;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Core.Files
{
    /// <summary>
    /// Třída provadí testy instalační struktury.
    /// </summary>
    public class InstallStructureTester
    {
        /// <summary>
        /// Instalační struktura nad kterou budou prováděny testy.
        /// </summary>
        private InstallStructure installStructure;

        /// <summary>
        /// Konstruktor třídy.
        /// </summary>
        /// <param name="installStructure">Test nad instalační strukturou je prováděn.</param>
        public InstallStructureTester(InstallStructure installStructure)
        {
            // A null structure is rejected here so that the later calls to Items and SourcePath
            // never have to check for it.
            if (installStructure == null)
                throw new ArgumentNullException("installStructure");

            // Every file is looked up relative to SourcePath, so a structure without a source path
            // cannot be tested at all.
            if (!installStructure.ContainesSourcePath)
                throw new ArgumentException("Instalační struktura neobsahuje cestu ke zdroji dat.", "installStructure");

            this.installStructure = installStructure;
        }

        /// <summary>
        /// Testuje korektnost umístění balíku na aktuální umístění jako síťový balík. Test bude proveden pouze nad souborovými datky.
        /// </summary>
        /// <returns><c>true</c> pokud struktura balíčku v aktuálním umístění je pro síťovou instalaci korektní, <c>false</c> jinak.</returns>
        public bool TestNetworkInstallData()
        {
            // Priznak uspechu procedury
            bool success = true;

            // Otestovani jednotlivych souboru
            foreach (AbstractInstallItem item in this.installStructure.Items)
            {
                // Pouze soubory
                FileInstallItem installFile = item as FileInstallItem;
                // Only file items are checked, so a structure with no file items (or no items)
                // passes and the method returns true.
                if (installFile != null)
                {
                    // Ostatni datka nejsou umistena na disku, takze je testovat nema cenu
                    if (!this.testInstallFile(installFile, this.installStructure.SourcePath))
                    {
                        // The first failing file ends the test; the remaining files are not opened
                        // or hashed.
                        success = false;
                        break;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Testuje zda aktualní adresář ve kterém se nachazí balíšek je jeho aktuálním umístěním. Test bude proveden pouze pro daný soubor.
        /// </summary>
        /// <param name="installFile">Soubor nad kterým je test prováděn.</param>
        /// <param name="sourcePath">Cesta ke zdroji dat.</param>
        /// <returns><c>true</c> pokud soubor v aktuálním adresáři je pro síťovou instalaci korektní, <c>false</c> jinak.</returns>
        private bool testInstallFile(FileInstallItem installFile, string sourcePath)
        {
            // Priznak uspechu procedury
            bool success = false;
            // Size is compared before the MD5 hash, and && stops at the first mismatch, so a
            // missing or wrongly sized file is never hashed.
            try
            {
                // Umisteni souboru v adresari coby nasetovany install
                FileInfo fileInfo = new FileInfo(PathUtility.Combine(sourcePath, installFile.RelativePath));

                // Zkontrolovani, zda se soubor nachazi pro install na miste
                success = fileInfo.Exists &&                                                                                // Soubor existuje a nachazi se na miste
                          fileInfo.Length == installFile.Length &&                                                          // Kontrola velikosti
                          MD5Utility.GetFileHash(fileInfo) == installFile.Md5;                                              // Kontrola MD5
                
                // The creation time check is separate so that a platform without creation times
                // skips only this step and keeps the size and hash result.
                try
                {
                    // Kontrola data vzniku souborovych datek
                    success &= CompareUtility.EqualsDateTimes(fileInfo.CreationTimeUtc, installFile.CreationTimeUtc);
                }
                catch (PlatformNotSupportedException)
                {
                    // Nelze provadet kontrolu vzniku souboru na CE systemech
                }
            }
            catch (Exception exception)
            {
                // Only file-access and path errors are logged and reported as a failed file
                // (success stays false if they occur before it is set). Any other exception
                // propagates to the caller.
                if (exception is IOException || exception is SecurityException || exception is ArgumentException || exception is UnauthorizedAccessException)
                {
                    if (Logger.Log.IsErrorEnabled)
                        Logger.Log.Error(String.Format("Při testování souboru \"{0}\" nastala chyba.", installFile.RelativePath), exception);
                }
                else
                    throw;
            }

            // True only if the file exists, its length and MD5 match, and the creation time
            // matches where the platform supports it.
            return success;
        }
    }
}
