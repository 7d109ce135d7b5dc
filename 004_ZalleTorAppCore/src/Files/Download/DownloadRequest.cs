/*
 * Carries one download job as read-only values: the package identifier, the files to fetch, the
 * source and destination paths, the acting user and an update flag. Storagekeeper builds it from a
 * storage request, passing only the files that failed verification. DiskSpaceUtility sums
 * InstallFiles against the DestinationPath drive. The constructor rejects bad input up front, so
 * consumers need no null checks on the files, paths or user.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Management;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Files.Download
{
    public class DownloadRequest
    {
        /// <summary>
        /// Identifikator balíčku
        /// </summary>
        private Guid packageId;

        /// <summary>
        /// Soubory ke stažení
        /// </summary>
        private List<FileInstallItem> installFiles;

        /// <summary>
        /// Zdrojová cesta
        /// </summary>
        private string sourcePath;

        /// <summary>
        /// Cílová cesta
        /// </summary>
        private string destinationPath;

        /// <summary>
        /// Informace o uživateli, pod jehož účtem se má akce provádět
        /// </summary>
        private UserInfo user;

        /// <summary>
        /// Passed through from the storage request's update flag; nothing in this class depends on
        /// it.
        /// </summary>
        private bool isUpdate;

        public Guid PackageId
        {
            get { return this.packageId; }
        }

        /// <summary>
        /// Returns the caller's list itself, not a copy, so changes made through either reference
        /// are seen by both.
        /// </summary>
        public List<FileInstallItem> InstallFiles
        {
            get { return this.installFiles; }
        }

        public string SourcePath
        {
            get { return this.sourcePath; }
        }

        public string DestinationPath
        {
            get { return this.destinationPath; }
        }

        public UserInfo User
        {
            get { return this.user; }
        }

        public bool IsUpdate
        {
            get { return isUpdate; }
        }

        /// <summary>
        /// packageId is not checked, so Guid.Empty is accepted. Null paths throw
        /// ArgumentNullException, while paths made only of whitespace fail the Trim test with
        /// ArgumentException; e.g. "  " as sourcePath raises ArgumentException naming sourcePath.
        /// </summary>
        public DownloadRequest(Guid packageId, List<FileInstallItem> files, string sourcePath, string destinationPath, UserInfo user, bool isUpdate)
        {
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }
            if (sourcePath == null)
            {
                throw new ArgumentNullException("sourcePath", "Zdrojová cesta pro stažení instalačních dat není definovaná.");
            }
            if (sourcePath.Trim() == string.Empty)
            {
                throw new ArgumentException("Zdrojová cesta pro stažení instalačních dat je prázdná.", "sourcePath");
            }
            if (destinationPath == null)
            {
                throw new ArgumentNullException("destinationPath", "Cílová cesta pro stažení instalačních dat není definovaná.");
            }
            if (destinationPath.Trim() == string.Empty)
            {
                throw new ArgumentException("Cílová cesta pro stažení instalačních dat je prázdná.", "destinationPath");
            }
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            this.packageId = packageId;
            this.installFiles = files;
            this.sourcePath = sourcePath;
            this.destinationPath = destinationPath;
            this.user = user;
            this.isUpdate = isUpdate;
        }
    }
}
