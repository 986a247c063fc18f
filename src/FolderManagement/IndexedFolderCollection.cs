namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Data.Entity.Core.Objects;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Text;
    using Helper;
    using Ellemex.Framework.MediaLibrary.Extensions;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;

    /// <summary>
    /// Collection of indexed folders.
    /// </summary>
    public sealed class IndexedFolderCollection : IEnumerable<IndexedFolder>, INotifyCollectionChanged
    {
        /// <summary>
        /// The media library that owns this collection; every database read and save goes through
        /// it, and the constructor runs its access check first.
        /// </summary>
        private MediaLibrary mediaLibrary;
        private List<IndexedFolder> watchedFolders;
        private Collection<IndexedFolder> removedFolders;
        private Collection<IndexedFolder> supersededFolders;
        private bool excludeSpecialFolders;

        /// <summary>
        /// Folders whose database rows are dropped on the next save: both explicitly removed
        /// folders and folders absorbed by a newly added parent.
        /// </summary>
        private IEnumerable<IndexedFolder> FoldersToRemove
        {
            get
            {
                return this.removedFolders.Union(this.supersededFolders);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IndexedFolderCollection"/> class.
        /// </summary>
        /// <param name="mediaLibrary">The media library.</param>
        internal IndexedFolderCollection(MediaLibrary mediaLibrary)
        {
            // Construction must happen on the media library's owning thread, because the database
            // context is read here.
            mediaLibrary.VerifyAccess();

            this.mediaLibrary = mediaLibrary;
            this.mediaLibrary.FileScannerSettingsChanged += this.mediaLibrary_FileScannerSettingsChanged;

            WindowsLibrariesWatcher.WindowsLibraryChanged += this.WindowsLibrariesWatcher_WindowsLibraryChanged;

            // Loading runs after the settings and library-change handlers are attached but before
            // the rename handlers, so no rename can reach an unloaded list.
            this.Initialize();
            this.mediaLibrary.FolderRenamed += this.mediaLibrary_FolderRenamed;
            this.mediaLibrary.DriveRenamed += this.mediaLibrary_DriveRenamed;
        }

        /// <summary>
        /// A drive rename changes the paths of every folder on that drive, so each one rebuilds its
        /// path from its stored configuration.
        /// </summary>
        private void mediaLibrary_DriveRenamed(object sender, DriveRenameEventArgs e)
        {
            var drive = e.Entity;
            foreach (var folder in this.Where(f => f.EqualsDrive(drive)))
            {
                folder.UpdateFolderPathFromConfiguration();
            }
        }

        /// <summary>
        /// Only the configured folder whose stored name matches the old name, ignoring case, on the
        /// same drive is renamed; at most the first match is taken.
        /// </summary>
        private void mediaLibrary_FolderRenamed(object sender, FolderRenameEventArgs e)
        {
            var drive = e.Entity.Drive;
            var oldFolderPath = e.OldName;
            var indexFolder =
                this.Where(folder => folder.FolderConfiguration != null)
                .Where(folder => folder.FolderConfiguration.Drive == drive)
                .Where(folder => folder.FolderConfiguration.FolderName.Equals(oldFolderPath, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            if (indexFolder != null)
            {
                // The rename is saved at once, then a full library save is queued on the library
                // adapter so it runs there rather than inside this handler.
                indexFolder.Rename(this, e.NewName);
                this.SaveChanges();
                this.mediaLibrary.LibraryAdapter.BeginInvoke((Action<MediaLibrary>)(ml =>
                    {
                        ml.Save(true);
                    }));
            }
        }

        /// <summary>
        /// Adds the default special folders when Windows libraries are not supported and saves the changes.
        /// </summary>
        public void InitializeDefaultFolders()
        {
            // Where the operating system's libraries are supported, those libraries take the place
            // of the default special folders, and SaveChanges merges them in when the setting
            // allows.
            if (!WindowsLibraryHelper.AreLibrariesSupported)
            {
                GetDefaultSpecialFolders();
            }

            SaveChanges();
        }

        private void mediaLibrary_FileScannerSettingsChanged(object sender, EventArgs e)
        {
            OnSettingsChanged();
        }

        private void WindowsLibrariesWatcher_WindowsLibraryChanged(object sender, EventArgs e)
        {
            this.OnSettingsChanged();
        }

        /// <summary>
        /// Gets total number of watched indexed folders.
        /// </summary>
        public int Count
        {
            get { return this.watchedFolders.Count; }
        }

        /// <summary>
        /// True only when the platform supports libraries and the scanner settings ask for them to
        /// be included.
        /// </summary>
        private bool IsWindowsLibraryIntegrationEnabled
        {
            get
            {
                return WindowsLibraryHelper.AreLibrariesSupported && this.mediaLibrary.FileScannerSettings.IncludeWindowsLibrary;
            }
        }

        /// <summary>
        /// Settings and library changes can arrive from other threads, so the save is queued on the
        /// library adapter instead of being run directly.
        /// </summary>
        private void OnSettingsChanged()
        {
            this.mediaLibrary.LibraryAdapter.BeginInvoke((Action<MediaLibrary>)(ml =>
            {
                this.SaveChanges();
            }));
        }

        /// <summary>
        /// Initializes the folder collection, by loading existing folders from media library database.
        /// </summary>
        private void Initialize()
        {
            this.removedFolders = new Collection<IndexedFolder>();
            this.supersededFolders = new Collection<IndexedFolder>();

           ObjectSet<FolderConfiguration> folderConfigs = this.mediaLibrary.Entities.FolderConfiguration;
            foreach (var item in folderConfigs)
            {
                item.Initialize();
            }

            // Configurations that do not produce a valid folder are left out, so Count can be
            // lower than the number of rows in the database.
            this.watchedFolders = folderConfigs.ToList().Select(item => new IndexedFolder(this.mediaLibrary, item)).Where(item => item.IsValid).ToList();
        }

        /// <summary>
        /// Sends collection changed notification. Should be used when the collection was recreated but instance stays the same.
        /// </summary>
        public void ReportCollectionReset()
        {
            this.ReportNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Resets all changes not yet saved.
        /// </summary>
        public void RevertChanges()
        {
            this.Initialize();
            this.ReportNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Saves all unsaved changes.
        /// </summary>
        public SupersedeDetectionResult SaveChanges(bool isForceIncludeWindowsLibrary = false)
        {
            if (this.IsWindowsLibraryIntegrationEnabled)
            {
                this.GetDefaultWindowsLibraryFolders(isForceIncludeWindowsLibrary);
            }

            // This snapshot must be taken before the loop below clears IsFromShardIndexedFolders,
            // or folders added by id would not count as new.
            var newIndexedFolders = this.watchedFolders
                                 .Where(item => item != null && (item.IsNew || item.IsFromShardIndexedFolders))
                                 .ToList();
           
            List<IndexedFolder> newFolders = new List<IndexedFolder>();
            foreach (var folder in this.watchedFolders)
            {
                folder.IsFromShardIndexedFolders = false;
                // Folders that wrote something but were not new are reported separately as updated
                // folders.
                if (folder.SaveChanges(this.mediaLibrary))
                {
                    if (!newIndexedFolders.Contains(folder))
                    {
                        newFolders.Add(folder);
                    }
                }
            }

            // The result is built before the pending lists are replaced, so it keeps the removed
            // and superseded folders of this save.
            var result = new SupersedeDetectionResult(this.removedFolders, newIndexedFolders, this.supersededFolders, newFolders);
            foreach (var folder in this.FoldersToRemove)
            {
                folder.SaveChanges(this.mediaLibrary);
            }

            // Files under a superseded folder lose their backed-up flag. The match is a
            // case-insensitive prefix on the same drive, so C:\Photos also matches C:\Photos2 and
            // every subfolder.
            if (this.supersededFolders != null && this.supersededFolders.Count > 0)
            {
                List<long> removedFolderKeys = new List<long>();
                List<Folder> Folders = this.mediaLibrary.Entities.Folder.ToList();
                foreach (var folder in this.supersededFolders)
                {
                    foreach (var dbFolder in Folders)
                    {
                        if (dbFolder.FKDrive == folder.FKDrive)
                        { 
                            if (dbFolder.FolderName.StartsWith(folder.FolderName, StringComparison.OrdinalIgnoreCase))
                            {
                                removedFolderKeys.Add(dbFolder.PKFolder);
                            }
                        }
                    }
                }

                foreach (var file in this.mediaLibrary.Entities.File.Where(file => removedFolderKeys.Contains(file.FKFolder)).ToList())
                {
                    file.IsFileBackedUp = false;
                }
            }

            // Pending lists are replaced, not cleared, because the result object keeps the old
            // collections.
            this.removedFolders = new Collection<IndexedFolder>();
            this.supersededFolders = new Collection<IndexedFolder>();

            if (result.HasChanges)
            {
                // The database is written before listeners are told, so a handler reading the
                // database sees the new rows.
                this.mediaLibrary.SaveNotReport();
                UpdateFolderConfiguration(newIndexedFolders);
                var handler = this.IndexedFoldersChanged;
                if (handler != null)
                {
                    handler(this, new IndexedFoldersChangedEventArgs(result, this.mediaLibrary));
                }
            }

            return result;
        }

        /// <summary>
        /// Folders added in this save still hold configurations whose key is 0. They are pointed at
        /// the stored row with the same drive and name so later lookups use the saved key.
        /// </summary>
        private void UpdateFolderConfiguration(IEnumerable<IndexedFolder> newFolders)
        {
            if (!newFolders.Any())
            {
                return;
            }

            var directChanges = newFolders.Where(folder => folder.FolderConfiguration != null && folder.FolderConfiguration.PKFolderConfiguration == 0);
            if (directChanges.Any())
            {
                var configurations = this.mediaLibrary.Entities.FolderConfiguration.ToList();
                foreach (var folder in directChanges)
                {
                    var config = configurations.FirstOrDefault(fc => fc.FKDrive == folder.FolderConfiguration.FKDrive && fc.FolderName == folder.FolderConfiguration.FolderName);
                    if (config != null)
                    {
                        folder.FolderConfiguration = config;
                    }
                }
            }

        }

        /// <summary>
        /// Adds Windows Library indexed folders (does not affect DB - user needs to call SaveChanges explicitly).
        /// </summary>
        public void AddWindowsLibraries()
        {
            foreach (var windowsLibraryPath in WindowsLibraryHelper.WindowsLibraryFolders)
            {
                // Library folders are marked hidden so they can later be told apart from folders
                // the user added.
                var wlFolder = new IndexedFolder(windowsLibraryPath) { IsHidden = true };

                if (!wlFolder.IsValid)
                {
                    Trace.TraceWarning("new IndexedFolder is invalid");
                    continue;
                }

                var library = this.watchedFolders.IndexOf(wlFolder);
                if (library >= 0)
                {
                    // An already watched folder is only marked hidden instead of being added a
                    // second time.
                    this.watchedFolders[library].IsHidden = true;
                }
                else
                {
                    this.TryAdd(wlFolder);
                }
            }
        }

        /// <summary>
        /// Adds new indexed folder. 
        /// If the added folder is parent to some of already watched folders, all of these watched folders will be removed and added folder will cover them.
        /// If the added folder is child to some of already watched folder, operation will fail (user should remove the parent folder before adding this folder).
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="newFolderPath">New indexed folder path.</param>
        /// <returns><c>false</c> if the folder is invalid or could not be added.</returns>
        public bool TryAdd(string newFolderPath)
        {
            var newFolder = new IndexedFolder(newFolderPath);
            if (!newFolder.IsValid)
            {
                Trace.TraceWarning("new IndexedFolder is invalid");
                return false;
            }


            SupersedeDetectionResult result;
            return this.TryAdd(newFolder, out result);
        }

        /// <summary>
        /// Adds new indexed folder. 
        /// If the added folder is parent to some of already watched folders, all of these watched folders will be removed and added folder will cover them.
        /// If the added folder is child to some of already watched folder, operation will fail (user should remove the parent folder before adding this folder).
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="newFolder">New indexed folder.</param>
        /// <returns><c>false</c> if the folder could not be added.</returns>
        public bool TryAdd(IndexedFolder newFolder)
        {
            SupersedeDetectionResult result;
            return this.TryAdd(newFolder, out result);
        }

        /// <summary>
        /// Adds new indexed folder. 
        /// If the added folder is parent to some of already watched folders, all of these watched folders will be removed and added folder will cover them.
        /// If the added folder is child to some of already watched folder, operation will fail (user should remove the parent folder before adding this folder).
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="newFolderPath">New indexed folder path.</param>
        /// <param name="result">Reference to description of folders that are already covered by given folder (if any).</param>
        /// <returns><c>false</c> if the folder is invalid or could not be added.</returns>
        public bool TryAdd(string newFolderPath, out SupersedeDetectionResult result)
        {
            var newFolder = new IndexedFolder(newFolderPath);
            if (!newFolder.IsValid)
            {
                Trace.TraceWarning("new IndexedFolder is invalid");
                result = null;
                return false;
            }

            return this.TryAdd(newFolder, out result);
        }

        /// <summary>
        /// Adds new indexed folder. 
        /// If the added folder is parent to some of already watched folders, all of these watched folders will be removed and added folder will cover them.
        /// If the added folder is child to some of already watched folder, operation will fail (user should remove the parent folder before adding this folder).
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="newFolder">New indexed folder.</param>
        /// <param name="result">Reference to description of folders that are already covered by given folder (if any).</param>
        /// <returns><c>false</c> if the folder could not be added.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool TryAdd(IndexedFolder newFolder, out SupersedeDetectionResult result)
        {
            // An exception from Add, including an attempt to add a folder inside an already
            // watched one, is traced and turned into false.
            result = null;
            try
            {
                result = this.Add(newFolder);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds new indexed folder. 
        /// If the added folder is parent to some of already watched folders, all of these watched folders will be removed and added folder will cover them.
        /// If the added folder is child to some of already watched folder, operation will fail (user should remove the parent folder before adding this folder).
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="newFolderPath">New indexed folder path.</param>
        /// <returns>Description of folders that are already covered by given folder (or null if the folder was not added).</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SupersedeDetectionResult Add(string newFolderPath)
        {
            var newFolder = new IndexedFolder(newFolderPath);
            if (!newFolder.IsValid)
            {
                Trace.TraceWarning("new IndexedFolder is invalid");
                return null;
            }

            try
            {
                return this.Add(newFolder);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return null;
        }

        /// <summary>
        /// Adds new indexed folder. 
        /// If the added folder is parent to some of already watched folders, all of these watched folders will be removed and added folder will cover them.
        /// If the added folder is child to some of already watched folder, operation will fail (user should remove the parent folder before adding this folder).
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="folderId">Id of the new indexed folder.</param>
        /// <returns>Description of folders that are already covered by given folder (if any).</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SupersedeDetectionResult Add(IMediaObjectId folderId)
        {
            // Any failure here, including a path that cannot be resolved, still returns an empty
            // result instead of null.
            IMediaPath path = MediaLibrary.ObjectIdPathMapper.GetPathToObject(folderId as MediaObjectId);
            try
            {
            if (path != null)
            {
                Drive drive = Drive.BestMatch(this.mediaLibrary.Entities.Drive.ToList(), path.Volume);
                IndexedFolder indexedFolder = new IndexedFolder(path, drive);
                SupersedeDetectionResult folder = this.Add(indexedFolder);
                if (folder != null)
                {
                    // The flag is set only when Add returns a result, so a duplicate folder, for
                    // which Add returns null, is not marked.
                    indexedFolder.IsFromShardIndexedFolders = true;
                }

                    return folder;
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return new SupersedeDetectionResult();
        }

        /// <summary>
        /// Returns the first watched folder that contains the given path, or null when none does.
        /// </summary>
        public IndexedFolder TryGetWatchedFolder(IMediaPath mediaPath, Drive drive)
        {
            var newFolder = new IndexedFolder(mediaPath, drive);
            IndexedFolder parentFolder = null;
            foreach (var item in this.watchedFolders)
            {
                if (newFolder.IsSubfolderOf(item))
                {
                    parentFolder = item;
                    break;
                }
            }

            return parentFolder;
        }

        /// <summary>
        /// Adds new indexed folder. 
        /// If the added folder is parent to some of already watched folders, all of these watched folders will be removed and added folder will cover them.
        /// If the added folder is child to some of already watched folder, operation will fail (user should remove the parent folder before adding this folder).
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="newFolder">New indexed folder.</param>
        /// <returns>Description of folders that are already covered by given folder (if any).</returns>
        public SupersedeDetectionResult Add(IndexedFolder newFolder)
        {
            if (newFolder == null)
            {
                throw new ArgumentNullException("newFolder");
            }

            // A duplicate is not an error: null tells the caller nothing changed.
            if (this.watchedFolders.Contains(newFolder))
            {
                return null;
            }

            var result = new SupersedeDetectionResult();
            var foldersRemoved = false;
            // The loop runs from the end because matching entries are removed from the list while
            // it is being walked.
            for (var i = this.watchedFolders.Count - 1; i >= 0; i--)
            {
                var existentFolder = this.watchedFolders[i];

                if (newFolder.IsSubfolderOf(existentFolder))
                {
                    throw new FolderAlreadyWatchedException("Folder already watched by other indexed folder.");
                }

                if (existentFolder.IsSubfolderOf(newFolder))
                {
                    foldersRemoved = true;
                    // Supersede returns false for a folder that was never saved; such a folder is
                    // simply dropped and needs no database cleanup.
                    if (newFolder.Supersede(existentFolder))
                    {
                        this.supersededFolders.Add(existentFolder);
                    }

                    this.watchedFolders.Remove(existentFolder);
                    result.RemovedFolders.Add(existentFolder);
                }
            }

            // Adding back a folder removed earlier in the same unsaved session reuses that
            // instance and resets its state, so it is neither deleted nor inserted again. It is
            // also not reported as new.
            var index = this.removedFolders.IndexOf(newFolder);
            if (index >= 0)
            {
                // The visibility of the folder being added is kept on the reused instance.
                var isHidden = newFolder.IsHidden;
                newFolder = this.removedFolders[index];
                this.removedFolders.RemoveAt(index);
                newFolder.Reset();
                newFolder.IsHidden = isHidden;
            }
            else
            {
                result.NewFolders.Add(newFolder);
            }

            this.watchedFolders.Add(newFolder);

            // Removing several items at once cannot be described as one Add event, so a Reset is
            // raised instead.
            if (foldersRemoved)
            {
                this.ReportNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            else
            {
                this.ReportNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newFolder));
            }

            return result;
        }

        /// <summary>
        /// Marks specified indexed folder as not watched.
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="folder">Folder to remove.</param>
        public void Remove(IndexedFolder folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }

            var item = this.watchedFolders.IndexOf(folder);
            if (item < 0)
            {
                return;
            }

            this.watchedFolders.RemoveAt(item);
            // Remove returns false for a folder that was never saved, so there is nothing to
            // delete from the database.
            if (folder.Remove())
            {
                this.removedFolders.Add(folder);
            }

            this.ReportNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, folder, item));
        }

        /// <summary>
        /// Marks specified indexed folders as not watched.
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="drive">All folders from this drive will be removed.</param>
        public void Remove(Drive drive)
        {
            // ToList copies the matches first, because Remove changes the list being filtered.
            this.watchedFolders.Where(f => f.EqualsDrive(drive)).ToList().ForEach(this.Remove);
        }

        /// <summary>
        /// Marks specified indexed folder as not watched.
        /// This function does not affect database - user needs to call SaveChanges explicitly.
        /// </summary>
        /// <param name="drive">The drive that contains folder for remove.</param>
        /// <param name="folderPath">The folder to remove.</param>
        /// <returns><c>true</c> if folder found in collection.</returns>
        public bool Remove(Drive drive, string folderPath)
        {
            // Stored folder paths end with a separator, so the argument is given one before
            // comparing; "C:\Music" becomes "C:\Music\".
            folderPath = folderPath.AddTrailingDirectorySeparator();

            foreach (var indexedFolder in this.Where(indexedFolder => indexedFolder.EqualsDrive(drive)).Where(indexedFolder => indexedFolder.FolderPath.Equals(folderPath, StringComparison.OrdinalIgnoreCase)))
            {
                // Returning inside the loop stops the enumeration before the removal could upset
                // it, and it handles only the first match.
                this.Remove(indexedFolder);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears the collection.
        /// </summary>
        public void Clear()
        {
            // Each folder is removed as Remove does, and the removal is saved at once through
            // SaveChanges, so listeners and the shared settings are told; a folder that was never
            // saved is simply dropped.
            foreach (var item in this.watchedFolders.ToList())
            {
                this.Remove(item);
            }

            this.SaveChanges();
            // This stops the default special folders from being added back after the user has
            // cleared everything.
            this.excludeSpecialFolders = true;
        }

        /// <summary>
        /// Get folders statistics for given drive.
        /// </summary>
        /// <param name="library">The media library.</param>
        /// <param name="drive">Filter by drive.</param>
        /// <returns>List of all folders.</returns>
        public IEnumerable<IReadOnlyFolderStatistics> GetStatistics(MediaLibrary library, Drive drive)
        {
            return this.watchedFolders.Where(f => f.EqualsDrive(drive)).Select(f => f.GetFolderStatistics(library)).ToList();
        }

        /// <summary>
        /// Occurs when indexed folders collection has changed.
        /// </summary>
        public event EventHandler<IndexedFoldersChangedEventArgs> IndexedFoldersChanged;

        /// <summary>
        /// Refreshes the entities that are in the ObjectContext for a given set and that are managed
        /// by the ObjectStateManager. Entities for this index are already changed in database by some one.
        /// </summary>
        public void RefreshIndexFolders()
        {
            mediaLibrary.VerifyAccess();
            // Only folders whose configurations are already stored, with a key above 0, are
            // refreshed; unsaved configurations have no row to reload from.
            var folderConfigs = this.watchedFolders.Where(indexFolder => indexFolder != null && indexFolder.FolderConfiguration != null && indexFolder.FolderConfiguration.PKFolderConfiguration > 0)
                                               .Select(indexFolder => indexFolder.FolderConfiguration);
            // StoreWins overwrites the values held in memory with the database values.
            this.mediaLibrary.Entities.Refresh(RefreshMode.StoreWins, folderConfigs);
        }

        IEnumerator<IndexedFolder> IEnumerable<IndexedFolder>.GetEnumerator()
        {
            return this.watchedFolders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<IndexedFolder>)this).GetEnumerator();
        }

        #region INotifyCollectionChanged Members

        /// <summary>
        /// Occurs when the collection content is changed - folder added or removed.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        private void ReportNotifyCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            var handler = this.CollectionChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }
        #endregion

        public IEnumerable<string> DefaultFolderLocations
        {
            get
            {
                return this.Select(folder => folder.FolderPath).ToList();
            }
        }

        /// <summary>
        /// Defaults are added only on a first run: nothing watched, not cleared by the user, and no
        /// stored configurations.
        /// </summary>
        private void GetDefaultSpecialFolders()
        {
            if (this.watchedFolders.Any())
            {
                return;
            }

            if (this.excludeSpecialFolders)
            {
                return;
            }

            if (this.mediaLibrary.Entities.FolderConfiguration.Any())
            {
                return;
            }

            var indexedFolders = GetSpecialFolders().Select(folder => new IndexedFolder(folder) { IsHidden = false });
            this.UpdateFolders(indexedFolders);
        }

        public void GetDefaultWindowsLibraryFolders(bool isForce)
        {
            if (!isForce)
            {
                // Unless forced, libraries are merged only into an empty setup.
                if (this.watchedFolders.Any() || this.mediaLibrary.Entities.FolderConfiguration.Any())
                {
                    return;
                }
            }

            var windowsLibraries = WindowsLibraryHelper.WindowsLibraryFolders.Select(folder => new IndexedFolder(folder) { IsHidden = true });
            var addedFolders = windowsLibraries.Where(folder => folder.IsValid).ToArray();
            // Invalid library folders are kept so that watched folders with the same path are not
            // removed below as if they had left the library.
            var ignoredFolders = windowsLibraries.Where(folder => !folder.IsValid).ToList();
            this.UpdateFolders(addedFolders);
            // Hidden folders that are no longer among the libraries are removed. ToArray copies
            // the list first because Remove changes it during the loop.
            foreach (var removedFolder in this.Where(item => item.IsHidden).Except(addedFolders).ToArray())
            {
                var path = removedFolder.FolderPath;
                if (ignoredFolders.Any(folder => folder.FolderPath.Equals(path)))
                {
                    continue;
                }

                this.Remove(removedFolder);                 
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateFolders(IEnumerable<IndexedFolder> indexedFolders)
        {
            // An existing match only takes the new visibility. A failed add, such as a path inside
            // an already watched folder, is traced and skipped.
            foreach (var newFolder in indexedFolders)
            {
                var index = this.watchedFolders.IndexOf(newFolder);
                if (index >= 0)
                {
                    this.watchedFolders[index].IsHidden = newFolder.IsHidden;
                }
                else
                {
                    try
                    {
                        this.Add(newFolder);
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static IEnumerable<string> GetSpecialFolders()
        {
            var folders = new Collection<string>();

            var pictureFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (!string.IsNullOrEmpty(pictureFolder))
            {
                folders.Add(pictureFolder);
            }

            var musicFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            if (!string.IsNullOrEmpty(musicFolder))
            {
                folders.Add(musicFolder);
            }

            // The native lookups are attempted as a group, so one failure skips the ones still to
            // come.
            try
            {
                AddSpecialFolderPath(folders, NativeMethods.SpecialFolder.CSIDL_MYVIDEO);
                AddSpecialFolderPath(folders, NativeMethods.SpecialFolder.CSIDL_COMMON_PICTURES);
                AddSpecialFolderPath(folders, NativeMethods.SpecialFolder.CSIDL_COMMON_MUSIC);
                AddSpecialFolderPath(folders, NativeMethods.SpecialFolder.CSIDL_COMMON_VIDEO);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);

                // If for some reason not supported (or will not execute for any reason) we will ignore errors.
            }

            return folders;
        }

        private static void AddSpecialFolderPath(Collection<string> folders, NativeMethods.SpecialFolder specialFolderId)
        {
            // The buffer holds MAX_PATH characters, the size the shell call expects. An empty
            // result is treated as an unset folder.
            var folderPath = new StringBuilder(NativeMethods.MAX_PATH);
            if (NativeMethods.SHGetFolderPath(IntPtr.Zero, specialFolderId, IntPtr.Zero, 0, folderPath) == NativeMethods.S_OK)
            {
                if (folderPath.Length > 0)
                {
                    folders.Add(folderPath.ToString());
                }
            }
        }

    }
}
