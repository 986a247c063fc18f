using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmBasics.Helper;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using MediaLibType = Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Background task that writes edited library data back into media files, cycling through the
    /// sub-steps QueryTagKeys, QueryTags and StoreTags; each ProcessChunk call runs one step and
    /// the task ends when no step is left.
    /// </summary>
    public class WriteBackMetadataTask : Task
    {
        #region data

        private static readonly IPropertyKey ratingKey = PropertyKeyFactory.Create(PredefinedPropertyKey.RATING);

        private System.Collections.Generic.List<File> allFiles;
        private int currentFileIndex;
        /// <summary>
        /// Upper bound on the key span of one combined range query, used both for file keys and for
        /// tag keys.
        /// </summary>
        private const int chunkSize = 300;

        private IEnumerator<FileKeyList> fileKeyListIt;

        private MediaLibrary mediaLibrary;

        private Action activeSubTask;

        private bool isFileChanged = false;
        private bool isEditingFile = false;

        // state related functions

        private static void SetFilesState(MediaLibrary mediaLibrary, IEnumerable<File> files)
        {
            // The flags are set and saved on the library's dispatcher; the lambda uses the
            // captured files rather than its fileList argument.
            mediaLibrary.BeginInvoke(files, (library, fileList) => 
            {
                foreach (var file in files)
                {
                    file.IsMetadataWritingBack = true;
                    file.IsFileBackedUp = false;
                }
                mediaLibrary.SaveNotReport();
            });
        }

        private static void AddFiles(SortedList<long, File> files, IEnumerable<File> fileToAdded)
        {
            foreach (var file in fileToAdded)
            {
                // Only files whose state still carries every MetadataNeedWriteBack bit are taken;
                // a file that is added and modified in the same batch is kept once, keyed by
                // PKFile, so the list comes out sorted by key.
                if ((file.State & FileStates.MetadataNeedWriteBack) == (FileStates.MetadataNeedWriteBack))
                {
                    if (!files.ContainsKey(file.PKFile))
                    {
                        files.Add(file.PKFile, file);
                    }
                }
            }
        }

        internal static void StartTask(MediaLibrary library, TaskScheduler taskScheduler, Modifications<File> modFiles)
        {
            var files = new SortedList<long, File>();

            AddFiles(files, modFiles.Added);
            AddFiles(files, modFiles.Modified);

            // No task is created when nothing needs writing back, because the constructor throws
            // on an empty file list.
            if (files.Any())
            {
                SetFilesState(library, files.Values);

                var task = new WriteBackMetadataTask(library, files.Values, false);
                taskScheduler.Add(task);
            }
        }

        public static void StartTaskImmediately(MediaLibrary library, File file)
        {
            var files = new SortedList<long, File>();

            AddFiles(files, new List<File> {file});

            if (files.Any())
            {
                // Marked at once: the steps below run now on the library's thread, so the queued
                // marking of SetFilesState would come after them and leave the flag set.
                foreach (var pending in files.Values)
                {
                    pending.IsMetadataWritingBack = true;
                    pending.IsFileBackedUp = false;
                }
                library.SaveNotReport();

                var task = new WriteBackMetadataTask(library, files.Values, true);
                // for immediate execution for editing mode, we run the sub steps here until none is
                // left (QueryTags fetches one run of tag keys per call) to shorten execution time.
                while (task.activeSubTask != null)
                {
                    task.activeSubTask();
                }
                library.SaveNotReport();
            }
        }

        // query funcs

        private static QueryAdapter2<Entities, long, long, IQueryable<File>> FilesQuery =
        new QueryAdapter2<Entities, long, long, IQueryable<File>>((Entities entities, long start, long end) =>
        from x in entities.File
        where x.PKFile >= start && x.PKFile <= end && (x.StateInternal & (int)(FileStates.MetadataNeedWriteBack) ) == (int)(FileStates.MetadataNeedWriteBack)
        select x);
        /// <summary>
        /// Width of the PKFile window scanned per CreateTask call; the window is inclusive at both
        /// ends, so a key equal to start + fileBlockSize is read again by the next window.
        /// </summary>
        private const int fileBlockSize = 1024;

        private static void CreateTask(MediaLibrary mediaLibrary, TaskScheduler taskScheduler, long start, long maxKey)
        {
            // Stops the chain of idle-time calls once the window start has passed the highest file
            // key.
            if (maxKey < start)
            {
                return;
            }

            IEnumerable<File> files =
                FilesQuery.Invoke(mediaLibrary.Entities, start, start + fileBlockSize);

            if (files.Any())
            {
                SetFilesState(mediaLibrary, files);

                var task = new WriteBackMetadataTask(mediaLibrary, files, false);
                taskScheduler.Add(task);
            }

            var newParameter = new CreateTaskParameter(start + fileBlockSize, maxKey, taskScheduler);

            // Queues the next window at ApplicationIdle priority instead of looping, so scanning a
            // large library does not block the dispatcher. For example, with maxKey 3000 the
            // windows start at 1, 1025, 2049 and 3073, and the last one returns at once.
            BeginInvoke(mediaLibrary, newParameter);
        }

        private static void BeginInvoke(MediaLibrary mediaLibrary, CreateTaskParameter parameter)
        {
            mediaLibrary.BeginInvoke(DispatcherPriority.ApplicationIdle, parameter, (library, arg1) =>
                    {
                        CreateTask(library, arg1.Scheduler, arg1.StartKey, arg1.MaxKey);
                    });
        }

        public static void StartTaskMediaLibraryLoaded(LibraryAdapter adapter)
        {
            MediaLibrary library = null;

            if (adapter != null)
            {
                // MaxKey starts at 0, below StartKey 1, so an empty library fails the check that
                // follows and no scan is queued.
                var parameter = new CreateTaskParameter(1, 0, adapter.TaskScheduler);
                // Invoked synchronously, so library and MaxKey are set before they are read below.
                adapter.Invoke(mediaLibray =>
                    {
                        library = mediaLibray;
                        if (mediaLibray.Entities.File.Any())
                        {
                            parameter.MaxKey = mediaLibray.Entities.File.Max(file => file.PKFile);
                        }
                    }, DispatcherPriority.Normal);

                if (parameter.MaxKey < parameter.StartKey)
                {
                    return;
                }

                BeginInvoke(library, parameter);
            }
        }

        private static QueryAdapter2<Entities, long, long, IQueryable<FileTag2>> FileTagsQuery =
                new QueryAdapter2<Entities, long, long, IQueryable<FileTag2>>((Entities entities, long start, long end) =>
                from x in entities.FileTag2
                where x.KeyType == (byte)FileTagType.File && x.PrimaryKey >= start && x.PrimaryKey <= end
                orderby x.PrimaryKey ascending
                select x);

        private static QueryAdapter2<Entities, long, long, IQueryable<Tag>> TagsQuery =
                new QueryAdapter2<Entities, long, long, IQueryable<Tag>>((Entities entities, long startTagId, long endTagId) =>
                from x in entities.Tag
                where x.PKTag >= startTagId && x.PKTag <= endTagId
                orderby x.PKTag ascending
                select x);

        public WriteBackMetadataTask(MediaLibrary library, IEnumerable<File> files, bool editingFile) :
            base(TaskPriority.High)
        {
            if (library == null)
            {
                throw new ArgumentNullException("library");
            }

            // At least one file is required; QueryTagKeys reads the first file of each batch
            // without a further check.
            if (files == null || !files.Any())
            {
                throw new ArgumentException("files can not be empty");
            }

            isEditingFile = editingFile;
            mediaLibrary = library;
            allFiles = new List<File>(files);

            activeSubTask = QueryTagKeys;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                if (activeSubTask != null)
                {
                    activeSubTask();
                }

                // The library is saved once, after the last step has run, rather than after every
                // file written.
                if (activeSubTask == null && isFileChanged)
                {
                    isFileChanged = false;
                    
                    // make sure we save the library if metadata has been stored in at least one file
                    // in order to save time we do will our saving in one job
                    mediaLibrary.Invoke(() =>
                        {
                            mediaLibrary.Save(true);
                        }
                        );
                }
            }
            catch (Exception e)
            {

                MHStackTrace.Instance.Trace(e);
            }

            // True while a step remains; returning false ends the task.
            return (activeSubTask != null);
        }

        /// <summary>
        /// Collects the big and the small high-quality thumbnails that exist for this modification
        /// time; a size whose stream comes back null is left out, so the result may hold one, two
        /// or no entries.
        /// </summary>
        static IEnumerable<KeyValuePair<ThumbnailSize, Stream>> GetThumbnailsFromStorage(MediaPath path,
                MediaObjectId objectId, DateTime fileModificationTime)
        {
            var thumbnails = new List<KeyValuePair<ThumbnailSize, Stream>>();

            var sizes = new List<ThumbnailSize>();

            var thumbProvider = MediaLibrary.GlobalThumbnailProvider;

            if (thumbProvider.IsThumbnailExisting(path, ThumbnailSize.ThumbnailBig, fileModificationTime))
            {
                sizes.Add(ThumbnailSize.ThumbnailBig);
            }
            if (thumbProvider.IsThumbnailExisting(path, ThumbnailSize.ThumbnailSmallButHighQuality, fileModificationTime))
            {
                sizes.Add(ThumbnailSize.ThumbnailSmallButHighQuality);
            }

            int i = 0;

            foreach (var size in sizes)
            {
                var query = new ThumbnailQuery(objectId, fileModificationTime, size, GmdsUpdate.Force,
                        ThumbnailExtraction.Extract);

                var stream = thumbProvider.GetThumbnailStream(query);

                if (stream != null)
                {
                    // we exspect that both are in storage, but they are not required
                    thumbnails.Add(new KeyValuePair<ThumbnailSize, Stream>(sizes[i], stream));
                }

                i++;
            }

            return thumbnails;
        }

        // should only be called if both big and small nail were put into the storage
        private static void UpdateThumbnails(MediaObjectId objectId, DateTime fileModificationTime,
                IEnumerable<KeyValuePair<ThumbnailSize, Stream>> thumbnails)
        {
            var provider = MediaLibrary.GlobalThumbnailProvider;

            foreach (var thumbnail in thumbnails)
            {
                provider.PutThumbnail(objectId, thumbnail.Key, fileModificationTime, thumbnail.Value);
            }
        }

        // is necessary that File.Exists does not use any LongPathName [ local to remote, write back metadata doesn't work if this happened],
        // is not authorized and fails [remote path with base64 string id, write back metadata doesn't work if this happened].
        static bool IsFileExisting(string file)
        {
            return System.IO.File.Exists(file);
        }

        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", 
            MessageId = "System.String.Concat(System.String,System.String)")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void StoreTags()
        {
            // tell MetadataProvider do an gmds destage, so that all other oplocks will be released.
            // this is neccessary because we do not know which files will by accessed later.
            MediaLibrary.GlobalMetadataProvider.ForceGmdsUpdate();

            // take the current winner, file may be changed if we insert an new file which will replace the current one,
            // but we do not handle the moved event. If this happens while we do our work, we may insert the metadata into the wrong media path [deleted file].
            // But this should happen very, very rarely.

            var tempFile = fileKeyListIt.Current.File;

            // get the file-date which is valid for the moment for the current (deleted) file
            DateTime fileModificationTime = fileKeyListIt.Current.File.FileModificationTime;
            // In editing mode the file's current write time on disk is used instead of the value
            // stored in the library.
            if (isEditingFile) { fileModificationTime = System.IO.File.GetLastWriteTimeUtc(fileKeyListIt.Current.File.Uri.LocalPath); }

            IPropertyContainer properties2Save = new PropertyContainer();
            IList<IPropertyKey> properties2Delete = new List<IPropertyKey>();

            String tags = String.Empty;
            if ((fileKeyListIt.Current.TagNames != null) && (fileKeyListIt.Current.TagNames.Any()))
            {
                tags = TagNamesConvert.Join(fileKeyListIt.Current.TagNames);
            }
            // The joined tag names are written only for music and video; other kinds get title,
            // rating and GPS only.
            if ((tempFile.MediaKind == MediaLibType.Music) || (tempFile.MediaKind == MediaLibType.Video))
            {
                properties2Save.SetString(Tag.fileTagKey, tags);
            }

            properties2Save.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.TITLE), tempFile.Title);
            properties2Save.SetDouble(ratingKey, tempFile.Rating);

            // Sets or removes the localization data from the current media file
            if ((tempFile.Longitude != null) && (tempFile.Latitude != null))
            {
                // Negative coordinates are stored as their absolute value with a W or S reference,
                // the others with E or N. For example, longitude -8.5 becomes "W" with 8.5.
                if (tempFile.Longitude < 0)
                {
                    properties2Save.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_LongitudeRef), "W");
                    properties2Save.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_Longitude), -(tempFile.Longitude.Value));
                }
                else
                {
                    properties2Save.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_LongitudeRef), "E");
                    properties2Save.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_Longitude), tempFile.Longitude.Value);
                }

                if (tempFile.Latitude < 0)
                {
                    properties2Save.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_LatitudeRef), "S");
                    properties2Save.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_Latitude), -(tempFile.Latitude.Value));
                }
                else
                {
                    properties2Save.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_LatitudeRef), "N");
                    properties2Save.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_Latitude), tempFile.Latitude.Value);
                }
            }
            else
            {
                // When either coordinate is missing, all four GPS properties are deleted instead
                // of written.
                properties2Delete.Add(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_LongitudeRef));
                properties2Delete.Add(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_Longitude));
                properties2Delete.Add(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_LatitudeRef));
                properties2Delete.Add(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_Latitude));
            }
            
            String path = DebugHelper.DebugString(tempFile.FKFolder) + tempFile.FileName;
            try
            {
                MediaObjectId objectId = null;
                // Takes the file's write time after storing, so the thumbnails are put again under
                // it when storing changed it.
                DateTime oldFileTime = fileModificationTime;
                IEnumerable<KeyValuePair<ThumbnailSize, Stream>> thumbnails = null;
                mediaLibrary.Invoke(() =>
                {
                    Uri uri = tempFile.Uri;
                    var path2 = new MediaPath(uri, false);
                    string localPath = uri.LocalPath;

                    objectId = MediaLibrary.ObjectIdPathMapper.GetObjectId(path2);

                    thumbnails = GetThumbnailsFromStorage(path2, objectId, fileModificationTime);

                    if (isEditingFile)
                    { 
                        if (thumbnails.Count() > 0)
                        {
                            Stream thumbLarge = null;
                            foreach (var tn in thumbnails)
                            {
                                if (tn.Key == ThumbnailSize.ThumbnailSmallButHighQuality)
                                {
                                    thumbLarge = tn.Value;
                                }
                            }
                            if (thumbLarge != null)
                            {
                                // copy it into an extra memeory, otherwise we will have an big memory overload
                                byte[] pic = new Byte[thumbLarge.Length];
                                // Only the high-quality small thumbnail is embedded; the stream is
                                // rewound afterwards so it can be read again.
                                thumbLarge.Read(pic, 0, ((Int32)(thumbLarge.Length)));
                                thumbLarge.Seek(0, SeekOrigin.Begin);
                                // now write the thumbnail native also ...
                                properties2Save.SetBytes(PropertyKeyFactory.Create(PredefinedPropertyKey.THUMBNAIL), pic);
                            }
                        }
                     }

                    // all changes must be written within this helper function
                    // to ensure that file.Stat() OpenFileById calls are not within callstack
                    // else we get an too long path exception, because it converts explicit the path to long path

                    long fileSize = 0;
                    // Stays -1 unless StoreMetadata returns, and only then is the change index
                    // recorded.
                    long storeResult = -1;

                    try
                    {
                        if (IsFileExisting(localPath))
                        {
                            // ignore exception while using a deleted media path
                            try
                            {
                                // Deleting the GPS keys comes before storing so the two steps do
                                // not both touch those properties.
                                if (properties2Delete != null && properties2Delete.Count > 0)
                                {
                                    // in some circumstances this may fail because of insufficient disk space
                                    // for this we will update our local change index sets because we know that the databases might be
                                    // invalid
                                    MediaLibrary.GlobalMetadataProvider.DeleteMetadataProperties(objectId, properties2Delete, fileModificationTime,
                                                GmdpStoreOptions.ForceTimestampUpdate);
                                }

                                // protect the metadata provider against deletion of inilist by the sharing service watcher
                                if (isEditingFile) { MetadataProvider.Create(uri); }

                                // in some circumstances this may fail because of insufficient disk space
                                // for this we will update our local change index sets because we know that the databases might be
                                // invalid
                                storeResult = MediaLibrary.GlobalMetadataProvider.StoreMetadata(objectId, properties2Save, fileModificationTime,
                                            GmdpStoreOptions.ForceTimestampUpdate | GmdpStoreOptions.PublishMetadataChange);
                            }
                            catch (Exception ex)
                            {
                                MHStackTrace.Instance.Trace(ex);
                            }

                            var fileInfo = new FileInfo(uri.LocalPath);
                            fileSize = fileInfo.Length;
                            oldFileTime = fileInfo.LastWriteTimeUtc;
                        }
                    }
                    catch (Exception metaEx)
                    {
                        MHStackTrace.Instance.Trace(metaEx);
                    }

                    // update local change index sets
                    if (storeResult != -1)
                    {
                        mediaLibrary.AddToGmdsChangeIndexSetsCausedByMe(new long[] { storeResult });
                        mediaLibrary.SaveChangeIndexes();
                    }

                    // The file is marked as written back even when the file did not exist or
                    // storing failed, so it will not be retried by this task.
                    fileKeyListIt.Current.File.IsMetadataNeededWriteBack = false;
                    fileKeyListIt.Current.File.IsMetadataWritingBack = false;
                    fileKeyListIt.Current.File.FileSize = fileSize;
                    isFileChanged = true;
                });

                if (!isEditingFile)
                {
                    if (oldFileTime != fileModificationTime)
                    {
                        UpdateThumbnails(objectId, oldFileTime, thumbnails);
                    }
                }
                foreach (var thumbnail in thumbnails)
                {
                    thumbnail.Value.Dispose();
                }
            }
            catch (Exception e)  // do not cancel task
            {
                MHStackTrace.Instance.Trace(e);
            }

            // Moves on to the next file of the current batch, or back to QueryTagKeys to form the
            // next batch.
            if (fileKeyListIt.MoveNext())
            {
                activeSubTask = QueryTags;
                return;
            }

            activeSubTask = QueryTagKeys;
        }

        /// <summary>
        /// Builds the next batch from allFiles: a run of consecutive PKFile values starting at
        /// currentFileIndex, then loads their FileTag2 rows with a single range query.
        /// </summary>
        private void QueryTagKeys()
        {
            List<FileKeyList> fileKeysList = new List<FileKeyList>();
            IEnumerable<FileTag2> queryFileTagsList = null;

            // get next combined query to get tag keys
            mediaLibrary.Invoke(() =>
            {
                int filesCount = allFiles.Count;
                bool hasMoreFiles = currentFileIndex < filesCount;
                int primaryStart = 0;

                // retrieve first file. It must be there!
                if (hasMoreFiles)
                {
                    var file = allFiles[currentFileIndex];
                    fileKeysList.Add(new FileKeyList(file, null));
                    primaryStart = (int)file.PKFile;
                }

                // grab as much continious files as possible by checking if the keys are continious
                int primaryEnd = primaryStart;
                while (hasMoreFiles)
                {
                    currentFileIndex++;

                    hasMoreFiles = currentFileIndex < filesCount;

                    if (hasMoreFiles)
                    {
                        var file = allFiles[currentFileIndex];
                        // ranges not fully continious
                        if ((file.PKFile - primaryEnd > 1) || (primaryEnd - primaryStart >= chunkSize))
                        {
                            queryFileTagsList = FileTagsQuery.Invoke(mediaLibrary.Entities,
                                primaryStart, primaryEnd).ToList();
                            break;
                        }

                        fileKeysList.Add(new FileKeyList(file, null));
                        primaryEnd = (int)file.PKFile;
                        continue;
                    }

                    queryFileTagsList = FileTagsQuery.Invoke(mediaLibrary.Entities,
                        primaryStart, primaryEnd).ToList();
                }
            });

            // An empty batch means every file has been processed, so the task ends.
            if (fileKeysList.Count == 0)
            {
                activeSubTask = null;
                return;
            }

            fileKeyListIt = fileKeysList.GetEnumerator();
            fileKeyListIt.MoveNext();

            // FileTag2 are ordered by primary key in the query result
            // fileKeysList are also ordered by primary key
            // we use a merge sort like algorithm in terms of file keys

            IEnumerator<FileTag2> fileTagsIt = null;
            try
            {
                if (queryFileTagsList != null)
                {
                    fileTagsIt = queryFileTagsList.GetEnumerator();
                    if (fileTagsIt.MoveNext())
                    {
                        int i = 0;
                        // Walks both sorted lists together, taking the tag key list of a file
                        // whose PKFile equals a FileTag2 primary key; files without a matching row
                        // keep null PrimaryKeys.
                        while (i < fileKeysList.Count)
                        {
                            // equal
                            if (fileTagsIt.Current.PrimaryKey == (int)fileKeysList[i].File.PKFile)
                            {
                                // tags
                                fileKeysList[i].PrimaryKeys =
                                        FileTag2.GetAllPrimaryKeyFromBinary(fileTagsIt.Current.KeyList,
                                        fileTagsIt.Current.KeyNumber);

                                i++;

                                if (fileTagsIt.MoveNext())
                                {
                                    continue;
                                }

                                break;
                            }

                            // less? move up tagIt
                            if (fileTagsIt.Current.PrimaryKey < (int)fileKeysList[i].File.PKFile)
                            {
                                if (fileTagsIt.MoveNext())
                                {
                                    continue;
                                }

                                break;
                            }

                            // less then fileTagsIt, so move up fileKeysList pointer to catch up with tagIt
                            i++;
                        }
                    }
                }
            }
            finally
            {
                if (fileTagsIt != null)
                {
                    fileTagsIt.Dispose();
                }
            }

            activeSubTask = QueryTags;
        }

        // keys may be empty, it is possible for deleted media library files but files can not be.
        // IEnumerable usage because of linq
        private void QueryTags()
        {
            // QueryTags is also called directly by StartTaskImmediately, after QueryTagKeys has
            // set the iterator.
            if (fileKeyListIt == null)
            {
                activeSubTask = null;
                return;
            }

            // we need to dfine the variable oufside, because "arguments" a copied
            var localFileKeyList = fileKeyListIt.Current;
            mediaLibrary.Invoke(() =>
            {
                // only non-connected is relevant, we do not get FsDrives which are freshly mounted because they are updated on want
                if (!localFileKeyList.File.Folder.Drive.IsConnected)
                {
                    localFileKeyList = null;
                }
            });
            if (localFileKeyList == null)
            {
                if (fileKeyListIt.MoveNext())
                {
                    activeSubTask = QueryTags;
                }
                else
                {
                    activeSubTask = QueryTagKeys;
                }
                return;
            }

            // A file without tag keys goes straight to StoreTags and is written with an empty tag
            // string.
            if (localFileKeyList.PrimaryKeys == null || localFileKeyList.PrimaryKeys.Length == 0)
            {
                activeSubTask = StoreTags;
                return;
            }

            // query tag names of tag primary keys in combined query
            var canMove = true;
            // The tag key enumerator is kept on the FileKeyList so that one run of consecutive tag
            // keys is fetched per call and the next call continues from there.
            if (localFileKeyList.tagKeysIt == null)
            {
                localFileKeyList.tagKeysIt = localFileKeyList.PrimaryKeys.GetEnumerator();
                canMove = localFileKeyList.tagKeysIt.MoveNext();
            }
            mediaLibrary.Invoke(() =>
            {
                int tagsStartKey = 0;

                // do fetch all entries with one upper query limit
                if (canMove)
                {
                    tagsStartKey = (int)localFileKeyList.tagKeysIt.Current;

                    if (localFileKeyList.TagNames == null)
                    {
                        localFileKeyList.TagNames = new List<string>();
                    }
                }

                int tagsEndKey = tagsStartKey;

                while (canMove)
                {
                    canMove = localFileKeyList.tagKeysIt.MoveNext();

                    if (canMove)
                    {
                        // As for file keys, a gap in the keys or a span of chunkSize ends the
                        // range; the key that caused the break is the current enumerator item and
                        // starts the next range on the next call.
                        if (((int)localFileKeyList.tagKeysIt.Current - tagsEndKey > 1) ||
                                (tagsEndKey - tagsStartKey >= chunkSize))
                        {
                            // execute query, no more continious tag keys
                            var tagsQuery = TagsQuery.Invoke(mediaLibrary.Entities, tagsStartKey,
                                tagsEndKey);
                            if (tagsQuery != null && tagsQuery.Any())
                            {
                                localFileKeyList.TagNames.AddRange(
                                    tagsQuery.Select(tag => tag.TagName));
                            }
                            break; // return to avoid 100 millisec stalls
                        }

                        tagsEndKey = (int)localFileKeyList.tagKeysIt.Current;
                    }
                    else
                    {
                        var tagsQuery = TagsQuery.Invoke(mediaLibrary.Entities, tagsStartKey,
                                tagsEndKey);
                        if (tagsQuery != null && tagsQuery.Any())
                        {
                            localFileKeyList.TagNames.AddRange(
                                tagsQuery.Select(tag => tag.TagName));
                        }
                    }
                }

                // done, no more continious tag keys; next is storing tags
                if (!canMove)
                {
                    activeSubTask = StoreTags;
                }
            });
        }

        #endregion
    }
}
