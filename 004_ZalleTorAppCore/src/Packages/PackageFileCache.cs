/*
 * Keeps local copies of package files in one directory and remembers the MD5 of each package's
 * file; each copy is named by the package's GUID in "N" format plus the extension of its original
 * file name. CheckFileForPackage compares the expected hash with the remembered one. When they
 * differ or the file is missing, it fetches the content from PackageProvider, rewrites the file
 * and records the hash of what was written. GetPackageFilePath returns the full path of a cached
 * file, hashing it from disk on a cache miss. A ReaderWriterLockSlim guards only the dictionary;
 * file reads and writes happen outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Security.Authentication;
using System.Threading;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Runtime;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Core.Packages
{
    public class PackageFileCache
    {
        /// <summary>
        /// Set on the first checkDirectory call, so the directory is created at most once per
        /// instance and is not recreated if it disappears later.
        /// </summary>
        private bool directoryChecked;

        private string directoryName;

        private PackageFileTypeEnum packageFileType;

        /// <summary>
        /// Maps a package id to the MD5 of its cached file; an empty string marks a package
        /// recorded as having no file.
        /// </summary>
        private Dictionary<Guid, string> packageMd5 = new Dictionary<Guid, string>();

        private ReaderWriterLockSlim cacheLocker = new ReaderWriterLockSlim();

        public PackageFileCache(string directoryName, PackageFileTypeEnum packageFileType)
        {
            this.directoryName = directoryName;
            this.packageFileType = packageFileType;
        }

        public string GetPackageFilePath(Guid packageId, string origFileName)
        {
            if (String.IsNullOrEmpty(origFileName))
            {
                return null;
            }

            this.checkDirectory();

            bool exists = false;
            string md5;

            this.cacheLocker.EnterReadLock();
            try
            {
                exists = this.packageMd5.TryGetValue(packageId, out md5);
            }
            finally
            {
                this.cacheLocker.ExitReadLock();
            }

            // Example: a package whose file was originally named "setup.zip" maps to the GUID's 32
            // hex digits followed by ".zip".
            string fileName = packageId.ToString("N") + Path.GetExtension(origFileName);

            // On a cache miss, the file on disk is hashed and the result cached. If hashing fails,
            // nothing is cached and the next call tries again.
            if (!exists)
            {
                exists = this.checkFileOnDisc(fileName, packageId, out md5);
            }

            // An empty cached hash, as stored for packages without a file, returns null even if a
            // file with that name exists.
            if (exists && !String.IsNullOrEmpty(md5))
            {
                string path = Path.Combine(this.directoryName, fileName);
                return Path.GetFullPath(path);
            }

            return null;
        }

        public bool CheckFileForPackage(Guid packageId, string md5, string origName)
        {
            bool success;

            try
            {
                // A missing expected hash or original name counts as success: the package is
                // recorded with an empty hash, so GetPackageFilePath returns null for it from then
                // on.
                if (String.IsNullOrEmpty(md5) || String.IsNullOrEmpty(origName))
                {
                    // balik nema nahradu, zaznamenam do seznamu vcetne vynulovanou hashe
                    this.cacheLocker.EnterWriteLock();
                    try
                    {
                        this.packageMd5[packageId] = String.Empty;
                    }
                    finally
                    {
                        this.cacheLocker.ExitWriteLock();
                    }
                    return true;
                }

                this.checkDirectory();

                string fileHash;
                this.cacheLocker.EnterReadLock();
                try
                {
                    this.packageMd5.TryGetValue(packageId, out fileHash);
                }
                finally
                {
                    this.cacheLocker.ExitReadLock();
                }

                string fileName = packageId.ToString("N") + Path.GetExtension(origName);
                string fullName = Path.Combine(this.directoryName, fileName);

                // Fetches again when no hash is cached, the cached hash differs from the expected
                // one, or the file is gone. E.g. a cached "A" with an expected "B" downloads
                // again, while matching hashes with the file present do nothing.
                if (String.IsNullOrEmpty(fileHash) || fileHash != md5 || !File.Exists(fullName))
                {
                    byte[] content = PackageProvider.GetInstance().LoadPackageFile(packageId, this.packageFileType);

                    if (File.Exists(fullName))
                    {
                        File.Delete(fullName);
                    }

                    try
                    {
                        File.WriteAllBytes(fullName, content);
                        // A check script is started directly; on Unix, Mono sets its execute bit
                        // for this attribute.
                        if (this.packageFileType == PackageFileTypeEnum.ControlScript && Environment.OSVersion.Platform == PlatformID.Unix)
                            File.SetAttributes(fullName, File.GetAttributes(fullName) | (FileAttributes)unchecked((int)0x80000000));
                    }
                    catch (Exception exc)
                    {
                        Logger.Log.Error("Chyba zápisu souboru " + fullName, exc);
                        // The write error is logged and rethrown, then caught by the handlers
                        // below, so the method still returns false.
                        throw;
                    }

                    // The hash of the bytes actually written is cached, not the expected md5. If
                    // the two differ, the next call sees a mismatch and fetches again.
                    string fileMd5 = MD5Utility.GetFileHash(new FileInfo(fullName));
                    this.cacheLocker.EnterWriteLock();
                    try
                    {
                        this.packageMd5[packageId] = fileMd5;
                    }
                    finally
                    {
                        this.cacheLocker.ExitWriteLock();
                    }

                    success = true;
                }
                else
                {
                    success = true;
                }
            }
            catch (UnknownSecurityTokenException)
            {
                // Session expiry, socket, authentication and remoting failures, and IOExceptions
                // wrapping a SocketException, are logged only at debug level as a lost connection.
                // Any other error is logged as an error. Every one of these paths returns false.
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Chyba při kontrole souborů pro balíček. Vypršela session mezi serverem a službou.");
                }

                success = false;
            }
            catch (SocketException)
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Chyba při kontrole souborů pro balíček. Došlo k výpadku spojení.");
                }

                success = false;
            }
            catch (IOException ioe)
            {
                if (ioe.InnerException is SocketException)
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.Debug("Chyba při kontrole souborů pro balíček. Došlo k výpadku spojení.");
                    }
                }
                else
                {
                    Logger.Log.Error("Chyba při kontrole souborů pro balíček!", ioe);
                }

                success = false;
            }
            catch (AuthenticationException)
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Chyba při kontrole souborů pro balíček. Došlo k výpadku spojení.");
                }

                success = false;
            }
            catch (RemotingException)
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Chyba při kontrole souborů pro balíček. Došlo k výpadku spojení.");
                }

                success = false;
            }
            catch (Exception exc)
            {
                Logger.Log.Error("Chyba při kontrole souborů pro balíček!", exc);
                success = false;
            }

            return success;
        }

        #region Private methods

        /// <summary>
        /// Returns true and caches the hash when the file named fileName can be hashed. Any
        /// exception is logged, leaves md5 null and returns false without touching the cache.
        /// </summary>
        private bool checkFileOnDisc(string fileName, Guid packageId, out string md5)
        {
            try
            {
                string fullName = Path.Combine(this.directoryName, fileName);
                FileInfo fileInfo = new FileInfo(fullName);
                md5 = MD5Utility.GetFileHash(fileInfo);
            }
            catch (Exception exc)
            {
                Logger.Log.Error("Chyba při načítání informací o souboru balíčku!", exc);
                md5 = null;
            }

            if (md5 != null)
            {
                this.cacheLocker.EnterWriteLock();
                try
                {
                    this.packageMd5[packageId] = md5;
                }
                finally
                {
                    this.cacheLocker.ExitWriteLock();
                }
                return true;
            }

            return false;
        }

        private void checkDirectory()
        {
            if (!this.directoryChecked)
            {
                this.directoryChecked = true;

                if (!Directory.Exists(this.directoryName))
                {
                    Directory.CreateDirectory(this.directoryName);
                }
            }
        }

        #endregion
    }
}
