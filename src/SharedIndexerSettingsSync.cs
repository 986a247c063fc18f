/*
 * Keeps the visible indexed folders and the IncludeWindowsLibrary scanner setting of the media
 * library in step with a shared settings store. Changes in the store arrive through DataChanged
 * and are imported. Internal folder or scanner changes are exported, except while an import runs,
 * which the two volatile flags mark. The first Sync call picks the initial direction by comparing
 * the store's DataVersion with the version last recorded in the library's Configuration table.
 * Until a folder collection reaches SyncIndexedFolders, folder syncs only record their direction
 * in initialIndexedFolderAction, which is applied once a collection arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Ellemex.Framework.MediaLibrary.FolderManagement;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmBasics;
using System.Diagnostics;
using Thread = System.Threading.Thread;

namespace Ellemex.Framework.MediaLibrary
{
    internal class SharedIndexerSettingsSync : System.IDisposable
    {
        private MediaLibrary mediaLibrary;
        private IndexedFolderCollection indexedFolders;
        /// <summary>
        /// Set during an import so that change events raised meanwhile are not exported back;
        /// volatile so readers on other threads see the latest value.
        /// </summary>
        private volatile bool updatingIndexedFoldersFromSharedSettings = false;
        private volatile bool updatingFileScannerSettingsFromSharedSettings = false;

        public SharedIndexerSettingsSync(MediaLibrary library) 
        {
            mediaLibrary = library;
            RepeatConnectChangeEvents();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void RepeatConnectChangeEvents()
        {
            bool isSuccess = false;
            Stopwatch stopWatch = Stopwatch.StartNew();
            // Retries every 100 ms. The time limit is checked only after a failure, so there is at
            // least one attempt and no new one starts after about five seconds. If every attempt
            // fails, for example while SharedIndexedFolderSettings is null, the loop ends silently
            // with whatever handlers were attached.
            while (!isSuccess) {
                try {
                    // Connect to different events and try to synchronize indexer settings.
                    ConnectChangeEvents();
                    isSuccess = true;
                }
                catch (Exception ex) {
                    MHStackTrace.Instance.Trace(ex);
                    if (stopWatch.ElapsedMilliseconds >= 5000) {
                        break;
                    }
                    // Joining the current thread with a timeout just waits 100 ms before the next
                    // attempt.
                    Thread.CurrentThread.Join(100);
                }
            }
        }

        private bool initialized = false;

        private void InitializeIfNecessary()
        {
            // Runs once, on the first Sync call. It is marked done first, so a Sync call made while
            // it runs (the scanner settings getter makes one) does nothing, and even when no shared
            // settings exist, so a later appearance of them is not handled here.
            if (!initialized) {
                initialized = true;
                if (mediaLibrary.SharedIndexedFolderSettings != null) {
                    ISharedDataStoreObject settings = mediaLibrary.SharedIndexedFolderSettings as ISharedDataStoreObject;
                    // A store still at FreshDataVersion gets the library's settings exported into
                    // it. Otherwise the store is imported only when its DataVersion differs from
                    // the recorded one, e.g. recorded 12 and store 15. A missing or unreadable
                    // record reads as -1, which counts as different.
                    if (settings.DataVersion == settings.FreshDataVersion) {
                        // SMM-7190: Initial export the settings from internal DB
                        ExportInternalSettings();
                    }
                    
                    // SMM-7201: Make sure we get the correct SVN version uf current shared data
                    // on connecting. Newer versions could have been updated by other SMM version
                    // while we had been offline.
                    else if (settings.DataVersion != GetLastSharedIndexerSettingsUpdateVersion()) {
                        // Shared settings have been changed while this application has been
                        // closed, so we have to update the medialibrary now.
                        UpdateAllFromSharedSettings();
                    }
                }
            }
        }

        enum IndexedFolderAction {
            None,
            ExportToShared,
            ImportFromShared
        }

        /// <summary>
        /// On the first call, InitializeIfNecessary runs while indexedFolders is still null, so a
        /// folder sync it starts only records its direction; the lines below then apply that
        /// direction to the new collection. initialIndexedFolderAction is never reset, so every
        /// later call with a different collection repeats the same action.
        /// </summary>
        internal void SyncIndexedFolders(IndexedFolderCollection indexedFolderCollection) 
        {
            InitializeIfNecessary();

            if (indexedFolderCollection != indexedFolders) {
                indexedFolders = indexedFolderCollection;

                if (initialIndexedFolderAction == IndexedFolderAction.ExportToShared) {
                    UpdateSharedFolderListFromInternalList();
                }
                else if (initialIndexedFolderAction == IndexedFolderAction.ImportFromShared) {
                    UpdateInternalFolderListFromSharedSettings();
                }
            }
        }

        /// <summary>
        /// Only triggers the one-time initialization; later scanner changes travel through the
        /// event handlers.
        /// </summary>
        internal void SyncFileScannerSettings()
        {
            InitializeIfNecessary();
        }

        /// <summary>
        /// Direction recorded by a folder sync that ran before any collection was known; None means
        /// no such sync happened.
        /// </summary>
        private IndexedFolderAction  initialIndexedFolderAction = IndexedFolderAction.None;

        /// <summary>
        /// Subscribes DataChanged unconditionally, and the two internal change events only when
        /// SupportedFeatures contains the matching flag. Throws when SharedIndexedFolderSettings is
        /// null or not an ISharedDataStoreObject, which RepeatConnectChangeEvents catches.
        /// </summary>
        private void ConnectChangeEvents()
        {
            // React on changes of shared data.
            (mediaLibrary.SharedIndexedFolderSettings as ISharedDataStoreObject)
                .DataChanged += SharedIndexerSettings_DataChanged;

            // React on internal changes.
            if ((mediaLibrary.SupportedFeatures & LibraryFeatures.SynchronizableFileScannerSettings) > 0) {
                mediaLibrary.FileScannerSettingsChanged += new EventHandler<EventArgs>(mediaLibrary_FileScannerSettingsChanged);
            }

            if ((mediaLibrary.SupportedFeatures & LibraryFeatures.SynchronizableFolders) > 0) {
                mediaLibrary.IndexedFoldersChanged += new EventHandler<IndexedFoldersChangedEventArgs>(IndexedFolders_IndexedFoldersChanged);
            }
        }

        private void SharedIndexerSettings_DataChanged(object sender, EventArgs eventArguments)
        {
            // SMM-7169, SMM-7201: Shared settings have been changed, so let's update internal settings.
            RetrieveSharedSettings();
            // The store is re-read here on the raising thread, while the import itself is queued
            // asynchronously through LibraryAdapter.BeginInvoke; the ml argument is unused.
            mediaLibrary.LibraryAdapter.BeginInvoke(delegate(MediaLibrary ml) { UpdateAllFromSharedSettings(); });
        }

        /// <summary>
        /// Folders are always imported; scanner settings only when the library supports
        /// synchronizing them.
        /// </summary>
        private void UpdateAllFromSharedSettings()
        {
            UpdateInternalFolderListFromSharedSettings();
            if ((mediaLibrary.SupportedFeatures & LibraryFeatures.SynchronizableFileScannerSettings) > 0){
                UpdateInternalFileScannerSettingsFromSharedSettings();
            }
        }

        private void ExportInternalSettings()
        {
            UpdateSharedFolderListFromInternalList();
            if ((mediaLibrary.SupportedFeatures & LibraryFeatures.SynchronizableFileScannerSettings) > 0) {
                UpdateSharedFileScannerSettingsFromInternalSettings();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void RetrieveSharedSettings()
        {
            // At most two attempts. A failure is traced and never rethrown, so after two failures
            // callers carry on with whatever data the store object has.
            const int maxTryCount = 2;
            int tryCount = 0;
            bool finished = false;
            
            while (!finished && tryCount < maxTryCount) {
                try {
                    (mediaLibrary.SharedIndexedFolderSettings as ISharedDataStoreObject).Retrieve();
                    finished = true;
                }
                catch (Exception exception) {
                    MHStackTrace.Instance.Trace(exception);
                    // retrieve may be failed if the shared data is locked by other Smm running on other machine
                    ++tryCount;
                }
            }
        }

        private void mediaLibrary_FileScannerSettingsChanged(object sender, EventArgs e)
        {
            // Skips the export while UpdateInternalFileScannerSettingsFromSharedSettings is
            // assigning FileScannerSettings, so an import is not written straight back to the
            // store.
            if (!updatingFileScannerSettingsFromSharedSettings){
                UpdateSharedFileScannerSettingsFromInternalSettings();
            }
        }

        private void UpdateInternalFileScannerSettingsFromSharedSettings() 
        {
            updatingFileScannerSettingsFromSharedSettings = true;
            try{
                // Only IncludeWindowsLibrary comes from the store; the three small sizes keep
                // their current values, or 0 when the library has no scanner settings yet.
                int thumbnailMaxSizeImageItem = 0;
                int thumbnailMaxSizeAudioItem = 0;
                int thumbnailMaxSizeVideoItem = 0;

                if (mediaLibrary.FileScannerSettings != null){
                    thumbnailMaxSizeImageItem = mediaLibrary.FileScannerSettings.SmallImageSize;
                    thumbnailMaxSizeAudioItem = mediaLibrary.FileScannerSettings.SmallMusicSize;
                    thumbnailMaxSizeVideoItem = mediaLibrary.FileScannerSettings.SmallVideoSize;
                }

                FileScannerSettings settings = new FileScannerSettings(thumbnailMaxSizeImageItem, thumbnailMaxSizeAudioItem, thumbnailMaxSizeVideoItem, mediaLibrary.SharedIndexedFolderSettings.IncludeWindowsLibrary);
                mediaLibrary.FileScannerSettings = settings;
                UpdateLastSharedIndexerSettingsUpdateVersion();
            } finally {
                // Reset in finally, so a failed import does not leave scanner exports suppressed
                // for good.
                updatingFileScannerSettingsFromSharedSettings = false;
            }
        }

        private void UpdateSharedFileScannerSettingsFromInternalSettings()
        {
            RetrieveSharedSettings();
            if (mediaLibrary.FileScannerSettings != null) {
                // Only IncludeWindowsLibrary is copied; when FileScannerSettings is null the store
                // is left as it is, but the version is still recorded.
                mediaLibrary.SharedIndexedFolderSettings.IncludeWindowsLibrary = mediaLibrary.FileScannerSettings.IncludeWindowsLibrary;
            }
            UpdateLastSharedIndexerSettingsUpdateVersion();
        }

        private void IndexedFolders_IndexedFoldersChanged(object sender, IndexedFoldersChangedEventArgs e)
        {
            if (!updatingIndexedFoldersFromSharedSettings) {
                UpdateSharedFolderListFromInternalList(); 
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal void UpdateInternalFolderListFromSharedSettings()
        {
            // Without a collection the import is only recorded, for SyncIndexedFolders to perform
            // later.
            if (indexedFolders == null)
            {
                initialIndexedFolderAction = IndexedFolderAction.ImportFromShared;
                return;
            }

            ISharedIndexedFolderSettings sharedIndexerSettings = mediaLibrary.SharedIndexedFolderSettings;

            try {
                updatingIndexedFoldersFromSharedSettings = true;

                // Retrieve
                RetrieveSharedSettings();

                // Sync FolderIds from SharedSettings to internal IndexedFolders.
                List<IMediaObjectId> sharedIndexerFolderIds = sharedIndexerSettings.FolderIds.Where(delegate(IMediaObjectId folderId) {
                    return folderId != null;
                }).ToList();    // Important! Entities keep alive as long as sharedIndexerFolderIds exists.

                // Remove internal folders, which are not in SharedIndexer anymore.
                foreach (IndexedFolder indexedFolder in indexedFolders.Where(x => !x.IsHidden).ToList()) {
                    if (!sharedIndexerFolderIds.Contains(indexedFolder.MediaObjectId)) {
                        indexedFolders.Remove(indexedFolder);
                    }
                }

                // Add SharedIndexer folders, which are not internally available.
                foreach (IMediaObjectId id in sharedIndexerFolderIds) {
                    // Add is called for every shared id, including ones already present; a failure
                    // is traced and the loop goes on with the next id.
                    try{
                        indexedFolders.Add(id);
                    }
                    catch (Exception ex){
                        MHStackTrace.Instance.Trace(ex);
                    }
                }

                // Important: Must be done before possibly folders are updated in Smm the first time.
                UpdateLastSharedIndexerSettingsUpdateVersion();

                // Save&Close indexer
                mediaLibrary.LibraryAdapter.Invoke(() => indexedFolders.SaveChanges(false), System.Windows.Threading.DispatcherPriority.Normal);
            } finally {
                // Cleared even on failure, so later internal folder changes are exported again.
                updatingIndexedFoldersFromSharedSettings = false;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal void UpdateSharedFolderListFromInternalList()
        {
            if (indexedFolders == null)
            {
                // Recorded for SyncIndexedFolders to perform once a collection is known.
                initialIndexedFolderAction = IndexedFolderAction.ExportToShared;
                return;
            }
            
            ISharedIndexedFolderSettings sharedIndexerSettings = mediaLibrary.SharedIndexedFolderSettings;

            // With no store there is nothing to export, and no version is recorded.
            if (sharedIndexerSettings == null) {
                return;
            }

            // Retrieve
            RetrieveSharedSettings();

            // Sync FolderIds from internal IndexedFolders to SharedSettings.
            List<MediaObjectId> removeFolderIds =
                sharedIndexerSettings.FolderIds.Cast<MediaObjectId>().ToList();    // Important! Entities keep alive as long as interiorIndexedFolderIds exists.
            List<MediaObjectId> interiorIndexedFolderIds
                = indexedFolders.Where(x => !x.IsHidden).Select(x => x.MediaObjectId).ToList();   // Important! Entities keep alive as long as sharedIndexerFolderIds exists.

            // Removes every store id that no visible internal folder has, each removal tried on
            // its own. AddFolders then receives the whole internal list, not only the new ids.
            // Example: store A, B and internal B, C removes A and passes B, C.
            foreach (var removeFolderId in removeFolderIds) {
                if (!interiorIndexedFolderIds.Contains(removeFolderId)) {
                    try{
                        sharedIndexerSettings.RemoveFolder(removeFolderId);
                    }
                    catch (Exception ex) {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
            }

            try{
                sharedIndexerSettings.AddFolders(interiorIndexedFolderIds);
            }
            catch (Exception ex) {
                MHStackTrace.Instance.Trace(ex);
            }

            UpdateLastSharedIndexerSettingsUpdateVersion();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private int GetLastSharedIndexerSettingsUpdateVersion()
        {
            // Stays -1 when the entry is missing or cannot be converted, so the caller then sees a
            // value that differs from any DataVersion other than -1.
            int updateVersion = -1;
            // The result is read after Invoke returns, so this method depends on Invoke running
            // the delegate before it returns.
            mediaLibrary.LibraryAdapter.Invoke(() =>{
                    Configuration config = Configuration.GetConfiguration(mediaLibrary.Entities, "Smm.LastUpdateFromSharedIndexerSettings.Int");
                                        
                    if (config != null) {
                        try{
                            updateVersion = config.ToInt32();
                        }
                        catch (Exception ex) {
                            MHStackTrace.Instance.Trace(ex);
                            
                            // Invalid format!
                            System.Diagnostics.Trace.TraceWarning(@"Configuration entry Smm.LastUpdateFromSharedIndexerSettings.Int in invalid format!");
                            updateVersion = -1;
                        }
                    }
                   }, System.Windows.Threading.DispatcherPriority.Normal);
            
            return updateVersion;
        }

        private void UpdateLastSharedIndexerSettingsUpdateVersion()
        {
            // Re-reads the store before taking DataVersion, so the recorded number matches the
            // store as just retrieved.
            RetrieveSharedSettings();
            var dataStoreObject = (mediaLibrary.SharedIndexedFolderSettings as ISharedDataStoreObject);
            int updateVersion = dataStoreObject.DataVersion;
            mediaLibrary.LibraryAdapter.Invoke(() =>{
                    Configuration config = Configuration.GetConfiguration(mediaLibrary.Entities, "Smm.LastUpdateFromSharedIndexerSettings.Int");
                    if (config != null) {
                        // Change the data in the existing property.
                        config.Value = updateVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        mediaLibrary.Save(true);
                    }
                    else {
                        // Create new property.
                        config = Configuration.CreateConfiguration("Smm.LastUpdateFromSharedIndexerSettings.Int", updateVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        // Creates the entry on first use; both branches save the library at once.
                        mediaLibrary.Entities.AddToConfiguration(config);
                        mediaLibrary.Save(true);
                    }
                }, System.Windows.Threading.DispatcherPriority.Normal);
            
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private bool disposed = false;

        /// <summary>
        /// Only IndexedFoldersChanged, FileScannerSettingsChanged and DataChanged are detached
        /// here. disposed is set in finally, so a second call does nothing even if the first one
        /// threw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        // Removing a newly created delegate works because delegates compare equal
                        // by target and method.
                        mediaLibrary.IndexedFoldersChanged -= new EventHandler<IndexedFoldersChangedEventArgs>(IndexedFolders_IndexedFoldersChanged);
                        mediaLibrary.FileScannerSettingsChanged -= new EventHandler<EventArgs>(mediaLibrary_FileScannerSettingsChanged);
                        // Skipped when the library has no store.
                        if (mediaLibrary.SharedIndexedFolderSettings != null)
                        {
                            (mediaLibrary.SharedIndexedFolderSettings as ISharedDataStoreObject)
                                .DataChanged -= SharedIndexerSettings_DataChanged;
                        }
                    }
                }
            }
            finally
            {
                disposed = true;
            }
        }
    }
}
