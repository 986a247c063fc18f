/*
 * Erases files and whole folders from the media library in scheduled chunks. For a folder, a
 * marking task first sets IsFileDeleting and IsFolderDeleting on the folder's files in batches. A
 * deleting task then repeatedly queries the marked files, removes their related entries and rows,
 * and deletes the folder row once none remain; a plain list of files goes through the same two
 * tasks without queries. FileEraser queues both tasks, returns the deleting task's id, and records
 * folder ids in a Configuration row so EraseAll can restart them; it removes an id when its task
 * completes without abort, then raises ErasingCompleted. All database work runs inside
 * LibraryAdapter.Invoke callbacks at Normal dispatcher priority.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Marks files as being deleted, alternating between loading a batch and saving the state of
    /// part of it. In folder mode each load takes the next 4096 or fewer folder files without
    /// IsFileDeleting; because marked files drop out of the query, repeated loads walk through the
    /// whole folder. With 5000 unmarked files the chunks are: load 4096, mark 2048, mark 2048, load
    /// 904, mark 904, then load nothing and stop.
    /// </summary>
    internal class ResetFileStateTask : SmmBasics.Task
    {
        private LibraryAdapter libraryAdapter;
        private Folder folder2Delete;
        /// Allows to retrieve/remove by query in one chunk:
        const int queryBlockSize = 4096;
        /// Allows to update in memory File state portions:
        const int saveBlockSize = 2048;
        /// <summary>
        /// The batch being marked: the whole given list in file mode, or the latest query result in
        /// folder mode.
        /// </summary>
        private List<File> files2Delete = new List<File>();
        /// <summary>
        /// Position in files2Delete of the next file to mark; reset to 0 whenever a new batch is
        /// loaded.
        /// </summary>
        private int startIndex;

        public ResetFileStateTask(Folder folder, LibraryAdapter adapter)
            : base(SmmBasics.TaskPriority.VeryHigh)
        {
            folder2Delete = folder;
            libraryAdapter = adapter;
        }

        public ResetFileStateTask(IEnumerable<File> files, LibraryAdapter adapter)
            : base(SmmBasics.TaskPriority.VeryHigh)
        {
            files2Delete = new List<File>(files);
            libraryAdapter = adapter;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                // The current batch is used up. In file mode the given list was the only batch, so
                // the task ends.
                if (startIndex >= files2Delete.Count)
                {
                    startIndex = 0;
                    if (folder2Delete == null)
                    {
                        return false; // EOF.
                    }
                    libraryAdapter.Invoke(mediaLibrary =>
                    {
                        var query = mediaLibrary.Entities.File
                                                .Where(file => file.FKFolder == folder2Delete.PKFolder &&
                                                        (file.StateInternal & (short)FileStates.IsFileDeleting) == 0)
                                                .Take(queryBlockSize);
                        // The check after Invoke reads the list assigned in this callback.
                        files2Delete = query.ToList();
                    },
                    DispatcherPriority.Normal);
                    if (!files2Delete.Any())
                    {
                        return false; // EOF: None.
                    }
                    // A loaded batch is marked starting with the next chunk.
                    return true;
                }
                libraryAdapter.Invoke(mediaLibrary =>
                {
                    // IsFolderDeleting is added only when a whole folder is being erased.
                    FileStates markState = FileStates.IsFileDeleting;
                    if (folder2Delete != null)
                    {
                        markState |= FileStates.IsFolderDeleting;
                    }
                    int i = startIndex;
                    // Marks at most saveBlockSize files per chunk, stops at the end of the list,
                    // and keeps the next position for the following chunk.
                    for (; i < startIndex + saveBlockSize; i++)
                    {
                        if (i == files2Delete.Count)
                        {
                            break;
                        }
                        files2Delete[i].State |= markState;
                    }
                    startIndex = i;
                    mediaLibrary.Save(true);
                },
                DispatcherPriority.Normal);
                return true;
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
                // Avoid to repeat ProcessChunk too often from caller in case of an exception:
                return false; // EOF. 
            }
        }
    }

    /// <summary>
    /// Deletes files in chunks. In folder mode each load queries 4096 or fewer files of the folder
    /// whose IsFileDeleting bit is set, so it finds only what ResetFileStateTask has marked. In
    /// file mode each load takes the next slice of the given list through files4DelIndex. Each
    /// later chunk handles 2048 or fewer loaded files: it removes their related entries through
    /// FileTag2, then their rows, and saves.
    /// </summary>
    internal class DeleteFilesTask : SmmBasics.Task
    {
        /// <summary>
        /// The batch currently being deleted, refilled whenever startIndex reaches its end.
        /// </summary>
        private List<File> files2Process = new List<File>();
        private LibraryAdapter libraryAdapter;
        /// Allows to retrieve by query in one chunk:
        private const int queryBlockSize = 4096;
        /// Allows to remove single files in memory portions:
        private const int saveBlockSize = 2048;
        private int startIndex;

        /// <summary>
        /// Each constructor sets exactly one of folder4Del and files4Del, and that choice decides
        /// the mode.
        /// </summary>
        private Folder folder4Del;
        private List<File> files4Del;
        private int files4DelIndex;
        private int taskIdentity;

        public DeleteFilesTask(LibraryAdapter adapter, Folder folder, int taskId)
            : base(SmmBasics.TaskPriority.VeryHigh)
        {
            libraryAdapter = adapter;
            taskIdentity = taskId;
            folder4Del = folder;
        }

        public DeleteFilesTask(LibraryAdapter adapter, IEnumerable<File> files, int taskId)
            : base(SmmBasics.TaskPriority.VeryHigh)
        {
            libraryAdapter = adapter;
            taskIdentity = taskId;
            files4Del = new List<File>(files);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                if (startIndex >= files2Process.Count)
                {
                    startIndex = 0;
                    libraryAdapter.Invoke(mediaLibrary =>
                    {
                        if (folder4Del != null)
                        {
                            var query = mediaLibrary.Entities.File.Where(file => (file.StateInternal & 
                                                                            (short)FileStates.IsFileDeleting) != 0 &&
                                                                        file.FKFolder == folder4Del.PKFolder).Take(queryBlockSize);
                            files2Process = query.ToList();
                        }
                        else
                        {
                            // Slices the caller's list: with 5000 files the loads take 4096, then
                            // 904, then an empty list that ends the task.
                            int count = Math.Min(files4Del.Count - files4DelIndex, queryBlockSize);
                            if (count > 0)
                            {
                                files2Process = files4Del.GetRange(files4DelIndex, count);
                                files4DelIndex += count;
                            }
                            else
                            {
                                files2Process = new List<File>();
                            }
                        }
                        // A folder-mode query that comes back empty means all files are gone, so
                        // the folder row itself is deleted here. A failure is traced and aborts the
                        // task, so the folder id stays for EraseAll to resume.
                        if (!files2Process.Any() && folder4Del != null)
                        {
                            try
                            {
                                mediaLibrary.Entities.DeleteObject(folder4Del);
                                mediaLibrary.Save(true);
                            }
                            catch (Exception exception)
                            {
                                MHStackTrace.Instance.Trace(exception);
                                Abort();
                            }
                        }
                    },
                    DispatcherPriority.Normal);
                    // An empty batch ends the task in both modes; in folder mode the folder row
                    // has already been removed by this point.
                    if (!files2Process.Any())
                    {
                        return false; // EOF: None.
                    }
                    return true;
                }
                libraryAdapter.Invoke(mediaLibrary =>
                {
                    List<File> files4Db = new List<File>();
                    int i = startIndex;
                    // Takes at most saveBlockSize files from the batch. Each file is handled
                    // inside its own try, so a file whose DeleteObject throws is traced while the
                    // loop goes on.
                    for (; i < startIndex + saveBlockSize; i++)
                    {
                        if (i == files2Process.Count)
                        {
                            break;
                        }
                        try
                        {
                            files4Db.Add(files2Process[i]);
                            /// When all Files are retrieved from a folder, then the Folder description must be removed, see following.
                            /// Otherwise in case of a canceled erasing process there is no chance to continue deleting.
                            /// NOTE: For unknown reasons the BelongToFolder state does not work in all cases.
                            /// WORKAROUND Instead of removing the BelongToFolder state of the Files we avoid deletion of the Folder.
                            if (folder4Del == null)
                            {
                                mediaLibrary.Entities.DeleteObject(files2Process[i]);
                            }
                        }
                        catch (Exception exception)
                        {
                            MHStackTrace.Instance.Trace(exception);
                        }
                    }
                    startIndex = i;
                    if (!files4Db.Any())
                    {
                        return; // Nothing more to delete.
                    }
                    // Related entries for the whole chunk are removed in one call by primary key;
                    // in folder mode this happens before the file rows themselves are deleted just
                    // below.
                    FileTag2.DeleteFileRelatedEntriesSync(mediaLibrary, files4Db.Select(f => f.PKFile).ToArray());
                    if (folder4Del != null)
                    {
                        foreach (File file in files4Db)
                        {
                            mediaLibrary.Entities.DeleteObject(file);
                        }
                    }
                    // One save commits the whole chunk.
                    mediaLibrary.Save(true);
                },
                DispatcherPriority.Normal);
                return true;
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
                // Aborted, so the folder id stays for EraseAll to resume the erase.
                Abort();
                // Avoid to repeat ProcessChunk too often from caller in case of an exception:
                return false; // EOF. 
            }
        }

        public int TaskIdentity
        {
            get
            {
                return taskIdentity;
            }
        }

        /// <summary>
        /// The folder primary key in folder mode and -1 in file mode. FileEraser removes this id
        /// from its stored list when the task completes without abort.
        /// </summary>
        internal long DeletingFolderId
        {
            get
            {
                if (folder4Del != null)
                {
                    return folder4Del.PKFolder;
                }
                return -1;
            }
        }
    }

    /// <summary>
    /// Carries the id that DeleteFiles, DeleteFolder or EraseAll returned for the deleting task
    /// that finished.
    /// </summary>
    public class ErasingCompletedEventArgs : EventArgs
    {
        public ErasingCompletedEventArgs(int taskId)
        {
            TaskId = taskId;
        }

        public int TaskId { get; set; }
    }

    public class FileEraser
    {
        /// <summary>
        /// Configuration key whose value is a comma-separated list of ids of folders whose erase
        /// has started, so EraseAll can resume them.
        /// </summary>
        private const string deletingFolderIdListTag = "MediaLibrary.DeletingFolderIdList";
        
        private LibraryAdapter libraryAdapter;

        /// <summary>
        /// Task id counter. Interlocked.Increment makes ids 1, 2, 3 and so on unique per
        /// FileEraser, even across threads, so 0 never names a task and serves as the result when
        /// nothing was started.
        /// </summary>
        private int startId;
        private readonly char[] delimiter = new char[] { ',' };

        public FileEraser(LibraryAdapter adapter)
        {
            libraryAdapter = adapter;
        }

        public event EventHandler<ErasingCompletedEventArgs> ErasingCompleted;

        /// <summary>
        /// Queues the marking task, then the deleting task, for the given files and returns the
        /// deleting task's id, or 0 for null or empty input.
        /// </summary>
        public int DeleteFiles(IEnumerable<File> files)
        {
            if (files == null || !files.Any())
            {
                return 0;
            }
            ResetFileStateTask resetTask = new ResetFileStateTask(files, libraryAdapter);
            libraryAdapter.TaskScheduler.Add(resetTask);
            return Erase(files);
        }

        /// <summary>
        /// Erase folders in two steps:
        /// 1. Resets state of all folder files. Actually needed in case multiple folders are selected. 
        /// Otherwise the user can no longer access the ungotten folders.
        /// 2. Deletes all files from database and the folder itself.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
        public int DeleteFolder(Folder folder, bool isMarkInDatabase = true)
        {
            if (folder == null)
            {
                return 0;
            }
            // The marking task is queued before Erase queues the deleting task, whose folder query
            // only sees files that carry the mark.
            ResetFileStateTask resetTask = new ResetFileStateTask(folder, libraryAdapter);
            libraryAdapter.TaskScheduler.Add(resetTask);
            return Erase(folder, isMarkInDatabase);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public IEnumerable<int> EraseAll(MediaLibrary mediaLibrary)
        {
            List<int> erasingTasks = new List<int>();
            var folderIds = GetDeletingFolderIdList(mediaLibrary);
            if (folderIds != null)
            {
                foreach (Folder folder in mediaLibrary.Entities.Folder.Where(folder => folderIds.Contains(folder.PKFolder)))
                {
                    erasingTasks.Add(DeleteFolder(folder, false));
                }
            }
            return erasingTasks;
        }

        internal int Erase(Folder folder, bool isMarkInDatabase)
        {
            // Completed is attached before the task is handed to the scheduler.
            int taskId = Interlocked.Increment(ref startId);
            DeleteFilesTask deleteTask = new DeleteFilesTask(libraryAdapter, folder, taskId);
            deleteTask.Completed += OnTaskCompelete;
            libraryAdapter.TaskScheduler.Add(deleteTask);
            // Stores the folder id in the database so that an erase which never completes can be
            // resumed by EraseAll.
            if (isMarkInDatabase)
            {
                libraryAdapter.Invoke(mediaLibrary =>
                {
                    AddDeletingFolderIdList(mediaLibrary, folder.PKFolder);
                }, DispatcherPriority.Normal);
            }
            return taskId;
        }

        internal int Erase(IEnumerable<File> files)
        {
            int taskId = Interlocked.Increment(ref startId);
            DeleteFilesTask deleteTask = new DeleteFilesTask(libraryAdapter, files, taskId);
            deleteTask.Completed += OnTaskCompelete;
            libraryAdapter.TaskScheduler.Add(deleteTask);
            return taskId;
        }

        /// <summary>
        /// An aborted task keeps its folder id in the stored list for EraseAll; any other
        /// completion removes it, and a file-mode task looks up -1. The event carries the task id
        /// so callers can match it to the value they were given.
        /// </summary>
        private void OnTaskCompelete(object sender, SmmBasics.TaskCompletedEventArgs args)
        {
            DeleteFilesTask task = args.Task as DeleteFilesTask;
            if (task != null)
            {
                if (!task.IsAborted)
                {
                    libraryAdapter.Invoke(mediaLibrary =>
                    {
                        RemoveDeletingFolderIdList(mediaLibrary, task.DeletingFolderId);
                    }, DispatcherPriority.Normal);
                }
            }
            if (ErasingCompleted != null && task != null)
            {
                task.Completed -= OnTaskCompelete;
                ErasingCompleted(this, new ErasingCompletedEventArgs(task.TaskIdentity));
            }
        }

        private List<long> GetDeletingFolderIdList(MediaLibrary mediaLibrary)
        {
            // Null when the key is missing or its value is empty, which EraseAll treats as nothing
            // to resume.
            Configuration configuration = mediaLibrary.Entities.Configuration.FirstOrDefault(config => config.Key == deletingFolderIdListTag);
            if (configuration == null || string.IsNullOrEmpty(configuration.Value))
            {
                return null;
            }
            return ConvertIdsFromText(configuration.Value);
        }

        /// <summary>
        /// Removes the first occurrence of id, and deletes the configuration row itself once the
        /// list is empty. Nothing is saved when the row or the id is absent.
        /// </summary>
        private void RemoveDeletingFolderIdList(MediaLibrary mediaLibrary, long id)
        {
            Configuration configuration = mediaLibrary.Entities.Configuration.FirstOrDefault(config => config.Key == deletingFolderIdListTag);
            if (configuration != null)
            {
                var folderIds = ConvertIdsFromText(configuration.Value);
                int ix = folderIds.IndexOf(id);
                if (ix != -1)
                {
                    folderIds.RemoveAt(ix);
                    if (folderIds.Any())
                    {
                        configuration.Value = ConvertTextFromIds(folderIds);
                    }
                    else
                    {
                        mediaLibrary.Entities.Configuration.DeleteObject(configuration);
                    }
                    mediaLibrary.Save(true);
                }
            }
        }

        /// <summary>
        /// Creates the configuration row on first use; otherwise it appends id only if absent, so
        /// "12,40" with id 7 becomes "12,40,7" and adding 40 again changes nothing. Saves only when
        /// something changed.
        /// </summary>
        private void AddDeletingFolderIdList(MediaLibrary mediaLibrary, long id)
        {
            bool changed = false;

            Configuration configuration = mediaLibrary.Entities.Configuration.FirstOrDefault(config => config.Key == deletingFolderIdListTag);
        
            if (configuration == null)
            {
                configuration = Configuration.CreateConfiguration(deletingFolderIdListTag);
                configuration.Value = ConvertTextFromIds(new long[] { id });
                mediaLibrary.Entities.Configuration.AddObject(configuration);
                changed = true;
            }
            else
            {
                var folderIds = ConvertIdsFromText(configuration.Value);
                if (!folderIds.Any(fId => fId == id))
                {
                    folderIds.Add(id);
                    configuration.Value = ConvertTextFromIds(folderIds);
                    changed = true;
                }
            }
            if (changed)
            {
                mediaLibrary.Save(true);
            }
        }

        /// <summary>
        /// Empty entries and tokens that do not parse as long are dropped, so "5,,x,9" yields 5 and
        /// 9.
        /// </summary>
        private List<long> ConvertIdsFromText(string idTextList)
        {
            if (string.IsNullOrEmpty(idTextList))
            {
                return new List<long>();
            }
            string[] items = idTextList.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            List<long> ids = new List<long>(items.Count());
            foreach (string item in items)
            {
                long id;
                if (long.TryParse(item, out id))
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>
        /// The reverse of ConvertIdsFromText: joins the ids with commas and adds no trailing
        /// delimiter.
        /// </summary>
        private string ConvertTextFromIds(IEnumerable<long> ids)
        {
            return string.Join(new string(delimiter), ids);
        }
    }
}
