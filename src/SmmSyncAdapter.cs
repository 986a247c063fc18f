/*
 * Starts sync tasks and reacts to messages other processes send through SimpleIpc. A sync task
 * starts only when none is running, PreventSmmSynchronize is false and no process is recorded as
 * currently saving the media library. Starting one broadcasts SMM_SYNC_TASK_STARTED; an adapter
 * receiving that from another sender queues a BlockingTask. Saving announcements are kept per
 * sender with a timestamp and dropped on the matching finish message or once older than
 * MedialibSavingTimeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Task = Ellemex.Framework.SmmBasics.Task;
using TaskPriority = Ellemex.Framework.SmmBasics.TaskPriority;

namespace Ellemex.Framework.MediaLibrary
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification = "The TaskScheduler disposes the Tasks.")]

    internal class SmmSyncAdapter : IDisposable
    {
        private LibraryAdapter libraryAdapter;
        private BlockingTask currentBlockingTask;
        private SmmSyncTask currentSyncTask;
        /// <summary>
        /// Sender id mapped to the time its last MEDIALIB_IS_SAVING arrived; both writer and reader
        /// lock the dictionary itself.
        /// </summary>
        private Dictionary<int, DateTime> MedialibSavingProcesses = new Dictionary<int, DateTime>();
        private object currentBlockingTaskLock = new object();
        private object currentSyncTaskLock = new object();

        internal SmmSyncAdapter(LibraryAdapter libraryAdapter)
        {
            this.libraryAdapter = libraryAdapter;
            libraryAdapter.SimpleIpc.MessageReceived += IpcMessageReceived;
        }

        static SmmSyncAdapter()
        {
            // Default of five seconds; the setter changes it for every instance.
            SmmSyncAdapter.MedialibSavingTimeout = new TimeSpan(0, 0, 5);
        }

        public void Dispose()
        {
            lock (currentBlockingTaskLock) {
                if (currentBlockingTask != null) {
                    currentBlockingTask.Dispose();
                    currentBlockingTask = null;
                }
            }
            lock (currentSyncTaskLock) {
                if (currentSyncTask != null) {
                    currentSyncTask.Dispose();
                    currentSyncTask = null;
                }
            }
            // Detached so no further message reaches this disposed adapter.
            libraryAdapter.SimpleIpc.MessageReceived -= IpcMessageReceived;
            libraryAdapter = null;
        }

        /// <summary>
        /// Returns the started task, or null when syncing is not allowed or another call stored a
        /// running task first. The completed handler is attached before the task is scheduled, so
        /// it is in place before the scheduler can run the task.
        /// </summary>
        public Task SmmSynchronize(EventHandler<TaskCompletedEventArgs> completedHandler = null, long changedIndexBeforeUpgrade = long.MinValue)
        {
            SmmSyncTask newSyncTask = null;
            if (IsSmmSynchronizeAllowed()) {
                newSyncTask = new SmmSyncTask(libraryAdapter, libraryAdapter.GlobalMetadataProvider,
                    libraryAdapter.ObjectIdPathMapper, 100, changedIndexBeforeUpgrade);
                if (completedHandler != null) {
                    newSyncTask.Completed += completedHandler;
                }
                lock (currentSyncTaskLock) {
                    // Another call may have stored its task since the check above.
                    if (currentSyncTask != null && !currentSyncTask.IsCompleted) {
                        // The task built above is then discarded without being scheduled or
                        // broadcast.
                        return null;
                    }
                    currentSyncTask = newSyncTask;
                }
                // Broadcast before scheduling, so other instances of this adapter queue a
                // BlockingTask while this sync runs.
                libraryAdapter.SimpleIpc.Broadcast(SimpleIpcMessage.SMM_SYNC_TASK_STARTED);
                libraryAdapter.TaskScheduler.Add(newSyncTask);
            }
            return newSyncTask;
        }

        private void UpdateMedialibSavingProcesses(ISimpleIpcEventArgs e)
        {
            lock (MedialibSavingProcesses) {
                switch (e.Message) {
                    case SimpleIpcMessage.MEDIALIB_IS_SAVING:
                        // Remove then Add refreshes the timestamp of a sender already recorded;
                        // Add alone would throw on the duplicate key.
                        MedialibSavingProcesses.Remove(e.SenderId);
                        MedialibSavingProcesses.Add(e.SenderId, DateTime.Now);
                        break;
                    case SimpleIpcMessage.MEDIALIB_IS_FINISHED_SAVING:
                        MedialibSavingProcesses.Remove(e.SenderId);
                        break;
                }
            }
        }

        internal bool PreventSmmSynchronize { get; set; }
        internal bool PreventTrySave { get; set; }

        internal bool IsSmmSynchronizeAllowed()
        {
            bool result;

            lock (currentSyncTaskLock) {
                // First the sync-task state is checked under its own lock; the saving-process
                // check below runs only if this passes.
                result = (PreventSmmSynchronize == false) &&
                         (currentSyncTask == null || currentSyncTask.IsCompleted);
            }

            if (result) {
                lock (MedialibSavingProcesses) {
                    result = MedialibSavingProcesses.Any() == false;
                    if (result == false) {
                        List<int> removalList = new List<int>();
                        foreach (int senderId in MedialibSavingProcesses.Keys) {
                            // Stale entries are pruned. With the 5 s default, a sender that
                            // announced saving 6 s ago without finishing is dropped, while one
                            // from 2 s ago still blocks syncing. Ids are collected first because a
                            // Dictionary must not be changed while its keys are being enumerated.
                            if ((DateTime.Now - MedialibSavingProcesses[senderId]) > MedialibSavingTimeout) {
                                removalList.Add(senderId);
                            }
                        }
                        foreach (int senderId in removalList) {
                            MedialibSavingProcesses.Remove(senderId);
                        }
                        result = MedialibSavingProcesses.Any() == false;
                    }
                }
            }
            return result;
        }

        internal void BlockScanningTasks()
        {
            lock (currentBlockingTaskLock) {
                // At most one BlockingTask is pending at a time; a new one is queued only when
                // none exists or the previous one has completed.
                if (currentBlockingTask == null || currentBlockingTask.IsCompleted) {
                    currentBlockingTask = new BlockingTask(TaskPriority.SmmBlockScan, libraryAdapter.SimpleIpc,
                        SimpleIpcMessage.SCAN_THREADS_BLOCKED, SimpleIpcMessage.SCAN_THREADS_UNBLOCKED, "BlockingTask", 20000, false);
                    libraryAdapter.TaskScheduler.Add(currentBlockingTask);
                }
            }
        }

        private void IpcMessageReceived(object sender, ISimpleIpcEventArgs e)
        {
            switch (e.Message) {
                case SimpleIpcMessage.MEDIALIB_IS_SAVING:
                case SimpleIpcMessage.MEDIALIB_IS_FINISHED_SAVING:
                    UpdateMedialibSavingProcesses(e);
                    break;
                case SimpleIpcMessage.RESTART_SYNC_SERVICE:
                case SimpleIpcMessage.CHANGE_VECTOR_UPDATED:
                    // Smm has requested the restart of the sync service (e.g. after a Smm version upgrade)
                    // In this case SyncServiceStart() skips the preparation of the sync, but directly starts it.
                    SmmSynchronize(null, long.MinValue);
                    break;
                case SimpleIpcMessage.SMM_SYNC_TASK_STARTED:
                    // Ignores the broadcast this adapter's own SmmSynchronize sent, if it is
                    // delivered back to it.
                    if (e.SenderId != libraryAdapter.SimpleIpc.SenderId) {
                        // Smm has started an external synchronization outside the Sync Service. To
                        // prevent the file scanners from being active during that process, we create
                        // an artificial Task in the TaskScheduler.
                        BlockScanningTasks();
                    }
                    break;
            }
        }

        internal static TimeSpan MedialibSavingTimeout { get; set; }
    }
}
