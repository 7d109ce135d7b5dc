using System;
using System.IO;

namespace ZalleTor.Support.Actualizer.Files
{
	/// <summary>
	/// Kontroluje a maže staré soubory z minulé aktualizace.
	/// </summary>
	public class OldFilesCleaner
	{     
        /// <summary>
        /// Zkontroluje adresář a odmaže staré, nepotřebné soubory z adresáře (případně z podadresářů)
        /// Soubory mají tvar Xxxxx/Y/Zzzzz.$delete$ a Xxxxx.$delete$, Zzzzz.$delete$
        /// </summary>
        /// <param name="directory">adresář kde se soubory nacházejí</param>
        /// <returns>kolik bylo odmazáno starých souborů</returns>
        public static int CheckDeleteOldFiles(string directory)
        {
            Logger.Log.Debug("Hledám a mažu staré, nepotřebné soubory po updatu...");
            int deletedCount = 0;
            try
            {
                string realPath = Path.GetFullPath(directory);
                Logger.Log.DebugFormat("  realPath = {0}", realPath);
                // The pattern ends in "*" so numbered backups such as "a.dll.$delete$2" match too.
                // Subdirectories are included.
                string[] filesForDelete = Directory.GetFiles(realPath, Constants.OldFilesSeachPattern, SearchOption.AllDirectories);

                foreach (string fileForDelete in filesForDelete)
                {
                    Logger.Log.DebugFormat("  mažu souboru {0} ... ", fileForDelete);
                    try
                    {
                        File.Delete(fileForDelete);
                        deletedCount++;
                    }
                    catch (Exception ex)
                    {
                        // A file that is still locked is skipped and stays for the next run.
                        Logger.Log.Error("Chyba při odmazávání souboru!", ex);
                    }
                }
                Logger.Log.DebugFormat("Odmazávání hotovo, result = {0}", deletedCount);
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při odmazávání starých souborů...", ex);
            }
            return deletedCount;
        }
	}
}
