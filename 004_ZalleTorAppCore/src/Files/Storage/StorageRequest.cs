/*
 * Holds the data needed to prepare installation or removal data: package id, source path,
 * normalized destination path, user, an update flag, and the package items split into a directory
 * list and a file list. One constructor builds it from an install structure that must carry a
 * source path; the other takes a raw item list and leaves the source path null. Both check all
 * arguments before setting any field, normalize the destination through PathUtility with the
 * runtime default storage path, and sort items through categorizeItems. After construction only
 * AlternativeDownloadPath can change.
 */
using System;
using System.Collections.Generic;

using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Files.Storage
{
  /// <summary>
  /// Datová struktura s informacemi potřebnými pro přípravu instalačních
  /// nebo smazávacích dat
  /// Datová struktura uchovávající informace ke stažení
  /// </summary>
  public class StorageRequest
  {
    private Guid packageId;
    /// <summary>
    /// Filled only by categorizeItems from a constructor; holds the DirectoryInstallItem entries in
    /// input order.
    /// </summary>
    private List<DirectoryInstallItem> installDirectories;
    private List<FileInstallItem> installFiles;
    private String sourcePath;
    private String destinationPath;
    /// <summary>
    /// Neither constructor sets this, so it starts null and IsAlternativeDownloadPath is false
    /// until a caller assigns a non-empty value.
    /// </summary>
    private String alternativeDownloadPath;
    private UserInfo user;
    private Boolean isUpdate;

    public Guid PackageId 
    { 
      get { return packageId; } 
    }

    /// <summary>
    /// Returns the stored list itself, not a copy, so changes made through this property change the
    /// request.
    /// </summary>
    public List<DirectoryInstallItem> InstallDirectories 
    { 
      get { return installDirectories; } 
    }

    public List<FileInstallItem> InstallFiles 
    { 
      get { return installFiles; } 
    }

    public String SourcePath 
    {
      get { return sourcePath; }
    }

    public String DestinationPath 
    { 
      get { return destinationPath; } 
    }

    public String AlternativeDownloadPath
    {
      get { return alternativeDownloadPath; }
      set { alternativeDownloadPath = value; }
    }

    /// <summary>
    /// Null and empty both count as absent; a whitespace-only path counts as set, since only
    /// IsNullOrEmpty is checked.
    /// </summary>
    public Boolean IsAlternativeDownloadPath
    {
      get { return !String.IsNullOrEmpty(alternativeDownloadPath); }
    }

    public UserInfo User 
    { 
      get { return user; } 
    }

    public Boolean IsUpdate 
    { 
      get { return isUpdate; } 
    }

    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="installStructure">instalační struktura skadnodu</param>
    /// <param name="destinationPath">cesta, kam se budou stahovat data</param>
    public StorageRequest(InstallStructure installStructure, String destinationPath, UserInfo user, Boolean isUpdate)
    {
      if (installStructure == null)
      {
        throw new ArgumentNullException("installStructure");
      }
      // This constructor requires a source path; the removal constructor stores null instead.
      if (!installStructure.ContainesSourcePath)
      {
        throw new ArgumentException("Instalační struktura neobsahuje cestu ke zdroji dat.", "installStructure");
      }

      if (destinationPath == null)
      {
        throw new ArgumentNullException("destinationPath", "Cílová cesta pro přípravu instalačních dat není definovaná.");
      }
      // Trim rejects whitespace-only paths, e.g. "  " becomes empty, but the untrimmed original is
      // what gets normalized and stored.
      if (destinationPath.Trim() == String.Empty)
      {
        throw new ArgumentException("Cílová cesta pro přípravu instalačních dat je prázdná.", "destinationPath");
      }

      if (user == null)
      {
        throw new ArgumentNullException("user");
      }

      this.packageId = installStructure.PackageId;
      this.sourcePath = installStructure.SourcePath;
      // FixRawPath runs first, then path variables are replaced, with the runtime default storage
      // path passed in; this reads the ServiceRuntime singleton.
      this.destinationPath = PathUtility.ReplaceAllPathVariables(PathUtility.FixRawPath(destinationPath), ServiceRuntime.Instance.DefaultStoragePath);
      // The out arguments write straight into the fields, so both lists are new non-null lists
      // after construction, even for an empty item list.
      this.categorizeItems(installStructure.Items, out this.installDirectories, out this.installFiles);
      this.user = user;
      this.isUpdate = isUpdate;
    }

    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="destinationPath">cesta k datům ke smazání</param>
    public StorageRequest(Guid packageId, List<AbstractInstallItem> items, String destinationPath, UserInfo user, Boolean isUpdate)
    {
      // Items must be non-null because categorizeItems iterates it; packageId is accepted as
      // given.
      if (items == null)
      {
        throw new ArgumentNullException("items");
      }

      if (destinationPath == null)
      {
        throw new ArgumentNullException("destinationPath", "Cesta k datům ke smazání není definovaná.");
      }
      if (destinationPath.Trim() == String.Empty)
      {
        throw new ArgumentException("Cesta k datům ke smazání je prázdná.", "destinationPath");
      }

      if (user == null)
      {
        throw new ArgumentNullException("user");
      }

      this.packageId = packageId;
      // Removal requests have no data source, so SourcePath is null for them.
      this.sourcePath = null;
      this.destinationPath = PathUtility.ReplaceAllPathVariables(PathUtility.FixRawPath(destinationPath), ServiceRuntime.Instance.DefaultStoragePath);
      this.categorizeItems(items, out this.installDirectories, out this.installFiles);
      this.user = user;
      this.isUpdate = isUpdate;
    }

    /// <summary>
    /// Vytřídí instalační položky podle jejich typu do zvláštních kolekcí
    /// </summary>
    /// <param name="items"></param>
    /// <param name="directories"></param>
    /// <param name="files"></param>
    private void categorizeItems(List<AbstractInstallItem> items, out List<DirectoryInstallItem> directories, out List<FileInstallItem> files)
    {
      // New lists are made on each call. Each item is tested as FileInstallItem first; an item of
      // neither type is dropped. Example: [file, directory, other, file] gives 2 files and 1
      // directory.
      directories = new List<DirectoryInstallItem>();
      files = new List<FileInstallItem>();

      // A null item is skipped as well, because both as casts yield null for it.
      foreach (AbstractInstallItem item in items)
      {
        FileInstallItem fileItem = item as FileInstallItem;
        if (fileItem != null)
        {
          files.Add(fileItem);
          continue;
        }
        DirectoryInstallItem directoryItem = item as DirectoryInstallItem;
        if (directoryItem != null)
        {
          directories.Add(directoryItem);
          continue;
        }
      }
    }
  }
}
