/*
 * Installs changed files into the destination. For each file it resolves the target path by the
 * same rules as FileAnalyzer.AnalyzeChangedFiles. If the target is missing, it creates the
 * target's folder; if the target exists, it moves it aside to a backup name and tries to delete
 * it. It then copies the source in. A backup that cannot be deleted keeps its .$delete$ name,
 * which OldFilesCleaner's search pattern matches on a later run. Progress lines go to the optional
 * delegate and to the debug log.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalleTor.Support.Actualizer.Files
{
    /// <summary>
    /// Summary description for FileCopier.
    /// </summary>
    public class FileCopier
    {
        public static void ReplaceFiles(string destinationDirectory, List<UpdateFileInfo> updateFiles, Updater.ProgressInfoDelegate progressDelegate)
        {
            string destinationPath;
            // A null or empty destination means the current working directory; a relative
            // destination is made absolute against that directory.
            if (!string.IsNullOrEmpty(destinationDirectory))
            {
                destinationPath = Path.GetFullPath(destinationDirectory);
            }
            else
            {
                destinationPath = Environment.CurrentDirectory;
            }
            foreach (var file in updateFiles)
            {
                string destFile;
                // Absolute entries ignore destinationPath. A non-empty Destination is the target
                // folder itself; an empty one targets the source file's own path. In the relative
                // case, Destination "bin", file "a.dll" and destinationPath "C:\App" give
                // "C:\App\bin\a.dll".
                if (file.IsAbsoluteDestination)
                {
                    if (!string.IsNullOrEmpty(file.Destination))
                    {
                        destFile = Path.Combine(file.Destination, file.FileInfo.Name);
                    }
                    else
                    {
                        destFile = file.FileInfo.FullName;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(file.Destination))
                    {
                        destFile = Path.Combine(Path.Combine(destinationPath, file.Destination), file.FileInfo.Name);
                    }
                    else
                    {
                        destFile = Path.Combine(destinationPath, file.FileInfo.Name);
                    }
                }
                if (progressDelegate != null)
                {
                    progressDelegate(string.Format("  - soubor {0}", destFile));
                }
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("  - soubor {0}", destFile);
                }
                if (!File.Exists(destFile))
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("    neexistuje, nemusím rušit původní verzi");
                    }
                    // Only this branch needs to create folders, because in the other branch the
                    // target file, and so its folder, already exists.
                    string destDir = Path.GetDirectoryName(destFile);
                    if (!Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }
                }
                else
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("    existuje, pokouším se smazat (přejmenuji a pak se pokusím smazat)");
                    }
                    // Renaming first frees the target name even when the delete then fails. If
                    // MoveTo itself throws, the loop stops, and files earlier in the list are
                    // already replaced.
                    string newFileName = generateBackupFileName(destFile);
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("    přejmenování na {0}", newFileName);
                    }
                    FileInfo fiTmp = new FileInfo(destFile);
                    fiTmp.MoveTo(newFileName);
                    try
                    {
                        File.Delete(newFileName);
                        if (Logger.Log.IsDebugEnabled)
                        {
                            Logger.Log.DebugFormat("    smazáno úspěšně...");
                        }
                    }
                    catch (Exception)
                    {
                        if (Logger.Log.IsDebugEnabled)
                        {
                            Logger.Log.DebugFormat("    smazání se nezdařilo, smaže další restart aplikace...");
                        }
                    }
                }
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("    kopírování souboru");
                }
                // No overwrite flag: the target name is free at this point. File.Copy keeps the
                // source's last write time, so the next AnalyzeChangedFiles run sees the same size
                // and time and skips this file.
                File.Copy(file.FullName, destFile);
            }
        }

        /// <summary>
        /// Appends .$delete$ to the full name, then tries .$delete$1, .$delete$2 and so on until no
        /// file has that name. For example, "C:\App\a.dll" with "a.dll.$delete$" already present
        /// gives "C:\App\a.dll.$delete$1".
        /// </summary>
        private static string generateBackupFileName(string fullName)
        {
            string dn = Path.GetDirectoryName(fullName);
            string fn = Path.GetFileNameWithoutExtension(fullName);
            string ext = Path.GetExtension(fullName);
            int i = 0;
            string result;
            string file = Path.Combine(dn, fn);
            string oldExt;
            do
            {
                oldExt = string.Format("{0}{1}", Constants.OldFilesExtension, ((i > 0) ? i.ToString() : ""));
                result = file + ext + oldExt;
                i++;
            } while (File.Exists(result));
            return result;
        }
    }
}
