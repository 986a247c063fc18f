/*
 * Copies thumbnails from an old provider to a new stream-based one, walking library files in
 * batches of 200 in primary-key order. Each ProcessChunk call runs the sub-step in activeSubTask
 * and reports whether another is pending. QueryFiles loads the next batch after startPkFile into
 * chunkIt and hands over to UpgrageFile. UpgrageFile moves one file per call and, when the batch
 * runs out, marks moved files as HasThumbnailInSmm, saves, and hands back to QueryFiles.
 * OnTaskCompleted records the store version only after a run with no failed file and no abort.
 */
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.MediaLibrary.Helper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
//lint -e155 -e158

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Task that transfers the thumbnails of the library files from the old thumbnail store to the new one.
    /// </summary>
    internal class ThumbnailUpgradeTask : MutexTask
    {
        private IGlobalStreamThumbnailProvider newThumbnailProvider;
        private IGlobalThumbnailProvider oldThumbnailProvider;
        private LibraryAdapter libraryAdapter;
        /// <summary>
        /// Key after which the next query starts. It begins at 0 and is set to each file's key as
        /// that file is handled, so the next batch resumes after the last file touched.
        /// </summary>
        private long startPkFile;
        private const int step = 200;
        /// <summary>
        /// Passed to the base task in milliseconds, so 5 minutes becomes 300000.
        /// </summary>
        private static TimeSpan Timeout = TimeSpan.FromMinutes(5);

        #region delegate
        /// <summary>
        /// Holds the current sub-step of the task, and null ends it.
        /// </summary>
        private Action activeSubTask;
        private IEnumerator<FileEntity> chunkIt;
        /// <summary>
        /// Once set, QueryFiles stops checking whether the thumbnail store is already current.
        /// </summary>
        private bool hasThumbnailExtracted;
        /// <summary>
        /// Starts true and is cleared by any per-file failure, which blocks the version save.
        /// </summary>
        private bool isTaskFinished = true;
        #endregion

        #region static query
        /// <summary>
        /// Joins each file to its folder and drive and keeps keys above the given one in ascending
        /// order. With key 0 and Take(200), this yields the 200 lowest-keyed files.
        /// </summary>
        private static QueryAdapter1<Entities, long, IQueryable<FileEntity>> FileByPrimaryKeys =
            new QueryAdapter1<Entities, long, IQueryable<FileEntity>>((c, key) =>
                       from f in c.File
                       from fd in c.Folder
                       from d in c.Drive
                       where (f.FKFolder == fd.PKFolder) && (fd.FKDrive == d.PKDrive) && (f.PKFile > key)
                       orderby f.PKFile
                       select new FileEntity { File = f, FolderId = fd.MediaObjectFolderId, VolumeId = d.VolumeId, folderName = fd.FolderName});
        #endregion

        internal ThumbnailUpgradeTask(IGlobalStreamThumbnailProvider newProvider, IGlobalThumbnailProvider oldProvider, LibraryAdapter adapter)
            : base(TaskPriority.Low, adapter.SimpleIpc, SimpleIpcMessage.DashtImportRunningStart, SimpleIpcMessage.DashtImportRunningStart, "ThumbnailUpgrade", (int)Timeout.TotalMilliseconds, false) {
            newThumbnailProvider = newProvider;
            oldThumbnailProvider = oldProvider;
            libraryAdapter = adapter;
            activeSubTask = QueryFiles;
        }

        /// <summary>
        /// Method that gets called when the task is about to finish or got aborted.
        /// </summary>
        protected override void OnTaskCompleted()
        {
            base.OnTaskCompleted();
            // The version is saved only if no file failed and the task was not aborted.
            if (isTaskFinished && !IsAborted)
            {
                ThumbnailUpgrade.SaveVersion(libraryAdapter);
            }
        }

        protected override bool ProcessChunk()
        {
            if (activeSubTask != null)
            {
                activeSubTask();
            }
            // True while a further sub-step is pending, false once the chain has ended.
            return activeSubTask != null;
        }

        private void QueryFiles()
        {
            bool isContinue = true;
            libraryAdapter.Invoke(mediaLibrary => {
                if (!hasThumbnailExtracted && ThumbnailUpgrade.IsThumbnailStoreLatest(libraryAdapter))
                {
                    isContinue = false;
                    return;
                }
                var entities = FileByPrimaryKeys.Invoke(mediaLibrary.Entities, startPkFile).Take(step).ToList();
                // An empty batch ends the task, because the code after Invoke sets activeSubTask
                // to null.
                if (entities == null || !entities.Any())
                {
                    isContinue = false;
                }
                chunkIt = entities.GetEnumerator();
            }, System.Windows.Threading.DispatcherPriority.Normal);
            if (!isContinue)
            {
                activeSubTask = null;
                return;
            }
            activeSubTask = UpgrageFile;
        }


        /// <summary>
        /// One query row. UpgrageFile fills IsThumbnailMoved per file, and the end-of-batch pass
        /// reads it.
        /// </summary>
        internal class FileEntity
        {
            public File File { get; set; }
            public long FolderId { get; set; }
            public string VolumeId { get; set; }
            public string folderName { get; set; }

            public bool IsThumbnailMoved { get; set; }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpgrageFile()
        {
            if (chunkIt == null)
            {
                activeSubTask = null;
                return;
            }
            if (chunkIt.MoveNext())
            {
                var currentFileEntity = chunkIt.Current;
                var currentFile = chunkIt.Current.File;
                // The key advances before the try, so a file that throws is not fetched again by
                // the next query.
                startPkFile = currentFile.PKFile;
                try
                {
                    string filename = currentFileEntity.folderName + currentFile.FileName + currentFile.Extension;
                    var volumeDesc = VolumeDescriptor.Deserialize(chunkIt.Current.VolumeId);
                    // When names are not stored plain, the joined folder, name and extension are
                    // unescaped before the path is built.
                    if (!LibraryAdapter.IsNamePlainInDatabase(libraryAdapter.SupportedFeatures))
                    {
                        filename = Uri.UnescapeDataString(filename);
                    }
                    var mediaPath = MediaPath.CreateFromWindowsPath(volumeDesc, filename, false);
                    // The existence checks use mediaPath, while reading from the old store and
                    // writing to the new one use this id.
                    var mid = File.GetMediaObjectId(currentFile, chunkIt.Current.FolderId, LibraryAdapter.IsNamePlainInDatabase(libraryAdapter.SupportedFeatures));
                    
                    // large thumbnail
                    if (TransferThumbnail(mediaPath, mid, ThumbnailSize.LargeDefault, currentFile.FileModificationTime)) {
                        hasThumbnailExtracted = true;
                    }

                    // medium thumbnail
                    if (TransferThumbnail(mediaPath, mid, ThumbnailSize.Medium, currentFile.FileModificationTime)) {
                        hasThumbnailExtracted = true;
                    }

                    // Marked only when the new store now holds the large thumbnail, so a file
                    // without a thumbnail in either store keeps its state and is extracted.
                    currentFileEntity.IsThumbnailMoved = newThumbnailProvider.IsThumbnailExisting(mediaPath, ThumbnailSize.LargeDefault, currentFile.FileModificationTime);
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                    // One failure is enough to keep OnTaskCompleted from saving the version.
                    if (isTaskFinished)
                    {
                        isTaskFinished = false;
                    }
                    currentFileEntity.IsThumbnailMoved = false;
                }
            }
            else
            {
                // The batch is exhausted: the list is walked again from the start to flag every
                // moved file, and the changes are saved together.
                libraryAdapter.Invoke(mediaLibrary => {
                    chunkIt.Reset();
                    while (chunkIt.MoveNext())
                    {
                        if (chunkIt.Current.IsThumbnailMoved)
                        {
                            chunkIt.Current.File.ThumbnailState = ThumbnailState.HasThumbnailInSmm;
                        }
                    }
                    mediaLibrary.Save(true);
                }, System.Windows.Threading.DispatcherPriority.Normal);
                chunkIt.Dispose();
                chunkIt = null;
                // QueryFiles resumes after startPkFile, which now holds the last key of this
                // batch.
                activeSubTask = QueryFiles;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool TransferThumbnail(IMediaPath filePath, MediaObjectId mid, ThumbnailSize tnSize, DateTime lastModificationTime) {
            // Returns true only when a thumbnail was read from the old store and handed to the new
            // one; a put that throws is traced and thrown on, so the file counts as failed.
            if (newThumbnailProvider.IsThumbnailExisting(filePath, tnSize, lastModificationTime))
            {
                // The new store already has this size, so nothing is copied and the call returns
                // false.
                return false;
            }

            // get thumbnail from old provider
            if (!oldThumbnailProvider.IsThumbnailExisting(filePath, tnSize, lastModificationTime))
            {
                return false;
            }
            Stream stream = null;
            var thumbnail = oldThumbnailProvider.GetThumbnail(mid, tnSize, lastModificationTime);
            if (thumbnail != null) {
                // The old thumbnail is read from the local path of its Uri, and the stream is
                // disposed in finally whether or not the put succeeds.
                stream = new FileStream(thumbnail.FindUri().LocalPath, FileMode.Open);
                // send to new provider
                try {
                    newThumbnailProvider.PutThumbnail(mid, tnSize, lastModificationTime, stream);
                }
                catch (Exception e) {
                    MHStackTrace.Instance.Trace(e);
                    throw;
                }
                finally {
                    stream.Dispose();
                }
                return true;
            }
            // The old store reported a thumbnail but returned none, so nothing was transferred.
            return false;
        }
    }
}
