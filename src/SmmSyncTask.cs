#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.Linq;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Framework.Toolkit;
using Ellemex.Framework.MediaLibrary.Helper;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Linq.Expressions;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Syncs path and metadata changes from the shared service into the local library in chunks;
    /// state is kept between chunks, so one instance runs its phases in order: path changes, then
    /// metadata changes, then finished.
    /// </summary>
    internal class SmmSyncTask : MutexTask
    {
        private LibraryAdapter libraryAdapter;
        private IGlobalMetadataProvider gmdProvider;
        private IObjectIdPathMapper pathMapper;
        private IEnumerable<IMediaObjectIdChange> pathChanges;
        private IEnumerator<IMediaObjectIdChange> pathChangesIter;
        private IEnumerable<IMediaObjectId> mdChanges;
        private IEnumerator<IMediaObjectId> mdChangesIter;
        private IEnumerable<IPropertyKey> mdProviderRequiredKeys;
        private int chunkSize;
        /// <summary>
        /// long.MinValue means no pre-upgrade index was given, and the live metadata index of the
        /// service is used instead.
        /// </summary>
        private long changedIndexBeforeUpgrade = long.MinValue;


        internal SmmSyncTask(LibraryAdapter adapter, IGlobalMetadataProvider provider, IObjectIdPathMapper mapper, int sizePerChunk = 100, long changedIndexBeforeUpgrade = long.MinValue) :
            base(TaskPriority.SyncMediaLibrary, adapter.SimpleIpc, SimpleIpcMessage.MetadataUpdated, SimpleIpcMessage.SyncTaskFinished, "SmmSync", (int)Timeout.TotalMilliseconds)
        {
            this.libraryAdapter = adapter;
            this.gmdProvider = provider;
            this.pathMapper = mapper;
            this.chunkSize = sizePerChunk;

            // this provider requires some metadata keys
            var list = new List<IPropertyKey>();
            // Fetched once per task, so every metadata request in this run asks for the same key
            // set.
            list.AddRange(this.gmdProvider.GetRequiredMetadata(typeof(MetadataProvider)));
            this.mdProviderRequiredKeys = list;
            this.changedIndexBeforeUpgrade = changedIndexBeforeUpgrade;
        }

        internal static TimeSpan Timeout = new TimeSpan(0, 10, 0);

        /// <summary>
        /// Folds rename chains into one change per object, e.g. A=&gt;B, B=&gt;C becomes A=&gt;C,
        /// so the library is never moved to an intermediate path. Order matters: only later entries
        /// whose OldValue matches are folded in.
        /// </summary>
        private static IEnumerable<IMediaObjectIdChange> CompactChangeList(IEnumerable<IMediaObjectIdChange> fullChanges)
        {
            //From the criginally full change list , remove all the items that were changed later, to remove the intermediate 
            //rename state from the changes.
            //example: oldvalue: path-A => path-B ; oldvalue: path-B => path-C  will be replaced by  oldvalue: path-A => path-C

            List<IMediaObjectIdChange> compactChanges = new List<IMediaObjectIdChange>(fullChanges);


            for (var i = 0; i < compactChanges.Count(); ++i)
            {
                int j = i;
                List<int> tobeRemovedChangIndex = new List<int>();
                IMediaObjectId curValue = compactChanges[j].NewValue;
                while (true)
                {
                    ++j;
                    if (j >= compactChanges.Count())
                    {
                        break;
                    }
                    // Each matched step moves curValue on, so a chain A=>B, B=>C, C=>D is followed
                    // to the end within one scan.
                    if (curValue.Equals(compactChanges[j].OldValue))
                    {
                        curValue = compactChanges[j].NewValue;
                        tobeRemovedChangIndex.Add(j);
                    }
                }

                if (tobeRemovedChangIndex.Any())
                {
                    // The entry at i takes the final target; this changes the change object
                    // itself, which is shared with the input sequence.
                    compactChanges[i].NewValue = compactChanges[tobeRemovedChangIndex.Last()].NewValue;
                    // Removal runs from the highest index down so that earlier indexes stay valid
                    // while removing.
                    tobeRemovedChangIndex.OrderByDescending(item => item).ToList().ForEach
                       (iTarget => compactChanges.RemoveAt(iTarget));
                }
            }

            return compactChanges;
        }

        /// <summary>
        /// Obtain the new changes between the last store pathmapper value and the current pathmapper<br/>
        /// If any filesystem change information is found, populate new rows in member variable pathChanges<br/>
        /// If the change information is none-empty, an enumerator(pathChangesIter) on the pathChanges is initialized
        /// </summary>
        /// <param name="mediaLibrary"></param>
        private void GetMediaPathChanges(MediaLibrary mediaLibrary)
        {
            // The change list is built once per round; RefreshMediaPathChanges clears it to start
            // a new round.
            if (pathChanges == null)
            {
                // -1 is the stored index when nothing was stored yet, so the whole history up to
                // the current index is requested.
                long lastUpdate = mediaLibrary.ReadConfigurationValue("Gmds.PathMapperLastUpdate.Index", -1L);
                this.myCurrentPathMapperUpdateIndex = this.gmdProvider.LastChangePathMapperIndex;
                // A stored index ahead of the service cannot be brought forward; nothing is
                // loaded, so pathChanges stays null and the phase ends.
                if (lastUpdate > this.myCurrentPathMapperUpdateIndex)
                {
                    var formatted = String.Format(CultureInfo.InvariantCulture, "Update mediapaths - wrong index interval: " + "now={0}, lastUpdate={1}", myCurrentPathMapperUpdateIndex, lastUpdate);
                    Logger.Error(formatted);
                    return;
                }
                else if (lastUpdate == myCurrentPathMapperUpdateIndex)
                {
                    // Equal indexes mean no new changes; pathChanges stays null.
                    return;
                }

                pathChanges = CompactChangeList(pathMapper.GetChangesBetweenIndexes(lastUpdate, myCurrentPathMapperUpdateIndex));
                pathChangesIter = pathChanges.GetEnumerator();
            }
        }

        /// <summary>
        /// Should the changes between pathmapper value stored in database and current pathmapper becomes empty<br/>
        /// Or there are some changes that have not been processed yet in current round
        /// GetMediaPathChanges(..) is called
        /// </summary>
        /// <param name="mediaLibrary"></param>
        /// <returns>true if pathChanges are none-empty</returns>
        private bool RefreshMediaPathChanges(MediaLibrary mediaLibrary)
        {
            // Dropping the list forces GetMediaPathChanges to read the index just stored and to
            // ask only for changes made since then.
            this.pathChanges = null;
            if (this.pathChangesIter != null)
            {
                this.pathChangesIter.Dispose();
                this.pathChangesIter = null;
            }
            this.GetMediaPathChanges(mediaLibrary);
            return (this.pathChanges != null) && this.pathChanges.Any();
        }

        /// <summary>
        /// Returns the last segment of a folder path, after trailing separators are dropped, e.g.
        /// "C:\Photos\Trip\" gives "Trip". A name with no separator gives an empty string, not the
        /// name itself.
        /// </summary>
        internal static String GetEventName(String folderName)
        {
            if (string.IsNullOrEmpty(folderName))
            {
                return String.Empty;
            }

            char[] seps = new char[] { '\\', '/' };
            String name = folderName.TrimEnd(seps);
            // Backslash is searched first; slash is only used when the path holds no backslash at
            // all.
            int last = name.LastIndexOf(seps[0]);
            if (last == -1)
            {
                last = name.LastIndexOf(seps[1]);
            }

            if (last == -1)
            {
                name = String.Empty;
            }
            else
            {
                name = name.Substring(last + 1);
            }
            return name;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool ProcessChunkMediaPathChanges(MediaLibrary mediaLibrary)
        {
            bool processChunk = false;

            this.GetMediaPathChanges(mediaLibrary);
            if ((this.pathChanges == null) || (this.pathChangesIter == null))
            {
                return processChunk;
            }

            // Handles at most chunkSize changes per call, so each ProcessChunk stays short and can
            // report progress.
            for (int i = 0; i < this.chunkSize; i++)
            {
                processChunk = this.pathChangesIter.MoveNext();
                if (!processChunk)
                {
                    break;
                }

                IMediaObjectIdChange objectChange = this.pathChangesIter.Current;
                // The database holds escaped names unless the adapter reports plain names, so
                // lookups have to use the same form.
                bool isPlainName = LibraryAdapter.IsNamePlainInDatabase(this.libraryAdapter.SupportedFeatures);

                long oldFolderId = objectChange.OldValue.FolderId;
                // Base names from the service are URI-escaped; they are decoded first and then
                // escaped again if the database needs it.
                string oldBaseNameWithoutExtension = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(objectChange.OldValue.BaseName));
                string oldExtension = Uri.UnescapeDataString(Path.GetExtension(objectChange.OldValue.BaseName));
                if (!isPlainName)
                {
                    oldBaseNameWithoutExtension = MediaPath.EscapePath(oldBaseNameWithoutExtension);
                    oldExtension = MediaPath.EscapePath(oldExtension);
                }
                var file = FileQuery.Invoke(mediaLibrary.Entities, oldFolderId, oldBaseNameWithoutExtension, oldExtension).FirstOrDefault();
                if (file != null)
                {
                    var newMediaPath = this.pathMapper.GetPathToObject(objectChange.NewValue);

                    var newFolderId = objectChange.NewValue.FolderId;
                    var newFolder = mediaLibrary.Entities.Folder.FirstOrDefault(item => item.MediaObjectFolderId == newFolderId);
                    if (newFolder != null)
                    {
                        var newFolderName = newFolder.FolderName;
                        var aliaslocation = newMediaPath.FindUriRealFileName();
                        if (aliaslocation != null)
                        {
                            var newBaseNameWithoutExtension = LibraryPathHelper.GetFileNamePart(aliaslocation);
                            var newExtension = LibraryPathHelper.GetExtensionPart(aliaslocation);
                            if (!isPlainName)
                            {
                                newBaseNameWithoutExtension = MediaPath.EscapePath(newBaseNameWithoutExtension);
                                newExtension = MediaPath.EscapePath(newExtension);
                            }
                            var sameFile = FileQuery.Invoke(mediaLibrary.Entities, newFolderId, newBaseNameWithoutExtension, newExtension).FirstOrDefault();
                            // A move is skipped when a file of the same name already exists in the
                            // target folder, so no duplicate row is made.
                            if (sameFile == null)
                            {
                                file.FKFolder = newFolder.PKFolder;
                                file.Folder = newFolder;
                                file.FileName = newBaseNameWithoutExtension;
                                file.Extension = newExtension;
                                file.EventName = GetEventName(newFolderName);
                            }
                        }
                    }
                }
            }

            // Iterator used up: save, store the index that was reached, then look for changes made
            // meanwhile. Storing happens after Save, so a crash, or a Save that throws (it ends the
            // phase), leaves the old index and the changes are replayed.
            if (!processChunk)
            {
                try
                {
                    mediaLibrary.Save(true);
                }
                catch (Exception exc)
                {
                    MHStackTrace.Instance.Trace(exc);
                    return false;
                }
                mediaLibrary.StoreLastPathmapperUpdateIndex(this.myCurrentPathMapperUpdateIndex);
                // True when new changes came in during this round, which keeps the task in this
                // phase.
                processChunk = this.RefreshMediaPathChanges(mediaLibrary);
            }
            else
            {
                try
                {
                    mediaLibrary.Save(true);
                }
                catch (Exception exc)
                {
                    MHStackTrace.Instance.Trace(exc);
                }
            }

            return processChunk;
        }

        /// <summary>
        /// it's for the first call.It assumes the mediaobject-changes without additions or deletions in last runtime
        /// otherwise the item-counts would not match any more after re-import
        /// </summary>
        private void GetMediaObjectChanges(MediaLibrary mediaLibrary)
        {
            if (mdChanges == null)
            {
                long lastUpdate = mediaLibrary.ReadConfigurationValue("Gmds.MetadataLastUpdate.Index", 0L);
                // With a pre-upgrade index, sync runs only up to that index. When the library
                // already holds it, the live service index is stored instead.
                if (changedIndexBeforeUpgrade != long.MinValue)
                {
                    myCurrentMetadataUpdateIndex = changedIndexBeforeUpgrade;
                    if (lastUpdate == myCurrentMetadataUpdateIndex) //avoid to update the metatdata-index-value locally in database repeatedly
                    {
                        mediaLibrary.StoreLastMetadataUpdateIndex(this.gmdProvider.LastChangeMetadataIndex);
                    }
                }
                else
                {
                    myCurrentMetadataUpdateIndex = this.gmdProvider.LastChangeMetadataIndex;
                }

                // A stored index ahead of the service gives no valid interval; the phase ends and
                // nothing is done.
                if (lastUpdate > myCurrentMetadataUpdateIndex)
                {
                    //if current time is not correct, until current time is correct, all following logic is wrong.
                    var formatted = String.Format(CultureInfo.InvariantCulture, "Update metadata - wrong index interval: " + "now={0}, lastUpdate={1}", myCurrentMetadataUpdateIndex, lastUpdate);
                    Logger.Error(formatted);
                    return;
                }
                else if (lastUpdate == myCurrentMetadataUpdateIndex)
                {
                    return;
                }

                this.mdChanges = this.GetChangedObjectIdsBetween(this.libraryAdapter, lastUpdate, myCurrentMetadataUpdateIndex);
                this.mdChangesIter = mdChanges.GetEnumerator();
            }
        }

        /// <summary>
        /// Process the changed metadata in an optimzed way, by reducing the number of requests to the gmds. The gmds takes these
        /// requests as IPC, and it's sensitive to the number of IPCs, BE CAREFUL - don't request the gmds for every
        /// nonexistent index.
        /// </summary>
        /// <param name="library">the library-adapter to use</param>
        /// <param name="start">exclusive</param>
        /// <param name="end">inclusive</param>
        /// <returns>the IMediaObjectIds that are changed in the given interval</returns>
        private IEnumerable<IMediaObjectId> GetChangedObjectIdsBetween(LibraryAdapter library, long start, long end)
        {
            // Indexes the library already holds are skipped so that the service is asked only for
            // gaps, one request per continuous range, not one per index.
            ChangeIndexSet remaining = new ChangeIndexSet();

            library.Invoke(
                ml =>
                    {
                        var existing = ml.GetChangeIndexes();
                        for (long index = start + 1; index <= end; ++index)
                        {
                            // we only want those changed indexes
                            // that are not part of the library
                            if (!existing.Contains(index))
                            {
                                remaining.Add(index);
                            }
                        }
                    });

            var result = new List<IMediaObjectId>();
            // for each range of changes that exist only in the gmds..
            foreach (var pair in remaining.GetAsPairs())
            {
                // get the details from the gmds
                var changedIds = this.gmdProvider.GetChangedObjectIds(pair.Item1 - 1, pair.Item2 - 1);
                result.AddRange(changedIds);
            }
            return result;
        }

        /// <summary>
        /// Should the changes between metadata update index stored in database and current index of gmds become empty<br/>
        /// Or there are some changes that have not been processed yet in current round
        /// GetMediaObjectChanges(..) is called
        /// </summary>
        /// <param name="mediaLibrary"></param>
        /// <returns>true if mdChangesIter is none-empty</returns>
        private bool RefreshMediaObjectChanges(MediaLibrary mediaLibrary)
        {
            this.mdChanges = null;
            if (this.mdChangesIter != null)
            {
                this.mdChangesIter.Dispose();
                this.mdChangesIter = null;
            }
            this.GetMediaObjectChanges(mediaLibrary);
            return (this.mdChanges != null) && (this.mdChanges.Any());
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool ProcessChunkMediaObjectChanges(MediaLibrary mediaLibrary)
        {
            bool processChunk = false;

            this.GetMediaObjectChanges(mediaLibrary);
            if ((this.mdChanges == null) || (this.mdChangesIter == null))
            {
                return processChunk;
            }

            for (int i = 0; i < this.chunkSize; i++)
            {
                processChunk = this.mdChangesIter.MoveNext();
                if (!processChunk)
                {
                    break;
                }

                IMediaObjectId changedId = this.mdChangesIter.Current;
                bool isPlainName = LibraryAdapter.IsNamePlainInDatabase(this.libraryAdapter.SupportedFeatures);
                long folderId = changedId.FolderId;
                String unescapedFileName = null;
                String unescapedExtension = null;
                unescapedFileName = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(changedId.BaseName));
                unescapedExtension = Uri.UnescapeDataString(Path.GetExtension(changedId.BaseName));
                if (!isPlainName)
                {
                     unescapedFileName = MediaPath.EscapePath(unescapedFileName);
                     unescapedExtension = MediaPath.EscapePath(unescapedExtension);
                }
                var item = FileQuery.Invoke(mediaLibrary.Entities, folderId, unescapedFileName, unescapedExtension).FirstOrDefault();
                if (item != null)
                {
                    IMediaPath absoluteName = null;
                    try
                    {
                        absoluteName = this.pathMapper.GetPathToObject((MediaObjectId)changedId);
                    }
                    catch (Exception exc)
                    {
                        MHStackTrace.Instance.Trace(exc);
                    }

                    if (absoluteName != null)
                    {
                        DateTime dtLastWriteUTC = absoluteName.TryGetLastWriteTimeUtc();
                        var metaData = this.gmdProvider.GetMetadata(absoluteName, mdProviderRequiredKeys, dtLastWriteUTC, GmdsUpdate.Allow);
                        if (!metaData.DatabaseInfo.IsDeleted)
                        {
                            //we should also update the tag.(Restriction: we should only encapsulate tag-data that is essential)
                            if (item.MediaKind == MediaKind.Video || item.MediaKind == MediaKind.Audio)
                            {
                                if (Tag.HandleOneMetadataChange(mediaLibrary, item, metaData, StartWriteBack.No))
                                {
                                    // A tag change causes file I/O, so the chunk ends after this
                                    // item to limit writes per chunk.
                                    i = this.chunkSize - 1; //avoid frequent IO-operations: change the title/album/artist and xps/etc.
                                }
                            }

                            // it was a change, so update or add it
                            var gmdProps = MetadataProvider.Create(dtLastWriteUTC, item.FileSize, metaData);
                            item.UpdateMetadataFrom(gmdProps);
                        }
                        else
                        {
                            // Deletions and additions from the service are only logged; the
                            // library's set of files is never changed here.
                            Logger.Warn("The metadata object is deleted by other process, but the file in media library will not be deleted");
                        }
                    }
                }
                else
                {
                    Logger.Warn("The metadata object is added by other process, but it will not be added into media library");
                }
            }

            if (!processChunk)
            {
                try
                {
                    mediaLibrary.Save(true);
                }
                catch (Exception exc)
                {
                    MHStackTrace.Instance.Trace(exc);
                    return false;
                }
                // The index is stored only when the round is done and saved, so a stop within a
                // round, or a Save that throws (it ends the phase), repeats the whole round next time.
                mediaLibrary.StoreLastMetadataUpdateIndex(this.myCurrentMetadataUpdateIndex);
                processChunk = RefreshMediaObjectChanges(mediaLibrary);
            }
            else
            {
                try
                {
                    mediaLibrary.Save(true);
                }
                catch (Exception exc)
                {
                    MHStackTrace.Instance.Trace(exc);
                }
            }

            return processChunk;
        }

        enum ChunkState
        {
            MediaPathChanges,
            MetadataChanges,
            Finished
        }

        static char[] seps = new char[] { '\\', '/' };
        static QueryAdapter3<Entities, long, string, string, IQueryable<File>> FileQuery =
                new QueryAdapter3<Entities, long, string, string, IQueryable<File>>(
                  (e, folderId, fileName, fileExtension) => from f in e.File
                                                            from fo in e.Folder
                                                            where f.FKFolder == fo.PKFolder &&
                                                                  fo.MediaObjectFolderId==folderId &&
                                                                  f.FileName == fileName &&
                                                                  f.Extension == fileExtension
                                                            select f
                 );


        private long myCurrentMetadataUpdateIndex;
        private long myCurrentPathMapperUpdateIndex;
        /// <summary>
        /// The enum order sets the phase order; ProcessChunk moves to the next value, so new states
        /// have to be added before Finished.
        /// </summary>
        private ChunkState chunkState = ChunkState.MediaPathChanges;


        protected override bool ProcessChunk()
        {
            // Returns true while the current phase still has work.
            bool needRetry = this.libraryAdapter.Invoke(mediaLibrary =>
                {
                    switch (this.chunkState)
                    {
                        case ChunkState.MediaPathChanges:
                            return this.ProcessChunkMediaPathChanges(mediaLibrary);

                        case ChunkState.MetadataChanges:
                            return this.ProcessChunkMediaObjectChanges(mediaLibrary);

                        default:
                            throw new InvalidOperationException("undexpected ChunkState");
                    }
                });
            // Broadcast after every chunk, so listeners get one progress step per chunk, also for
            // the last one.
            Ipc.Broadcast(SimpleIpcMessage.SyncTaskIncrementProgress);
            if (needRetry == false)
            {
                ++this.chunkState;
                // When a phase ends, the next phase runs on the next call; only Finished ends the
                // task.
                needRetry = this.chunkState != ChunkState.Finished;
            }
            return needRetry;
        }

        protected override void OnTaskCompleted()
        {
            base.OnTaskCompleted();
            Ipc.Broadcast(SimpleIpcMessage.MetadataUpdated);
        }

        /// <summary>
        /// Runs the metadata phase to the end in one go, without chunk progress or IPC broadcasts.
        /// </summary>
        internal void ProcessAllMediaObjectChanges(MediaLibrary library)
        {
            while (ProcessChunkMediaObjectChanges(library))
            {
            }
        }

        internal void ProcessAllMediaPathChanges(MediaLibrary library)
        {
            while (ProcessChunkMediaPathChanges(library))
            {
            }
        }
    }
}
