/*
 * Collects file additions, modifications and deletions from many calls and passes them on in
 * batches. Callers merge change sets through ReportChanges, and a timer dispatches a flush through
 * the library adapter about once every five seconds; a caller can also flush at once. Each flush
 * moves the pending sets into fresh sets, clears the shared ones and hands the batch, with the
 * latest report action and update time, to Modifications.
 */
namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;

    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class FileChangeCompressor
    {
        private static FileChangeCompressor instance;

        /// <summary>
        /// These are the pending sets; a file reported more than once before a flush appears only
        /// once.
        /// </summary>
        private HashSet<File> Added = new HashSet<File>();

        private HashSet<File> Modified = new HashSet<File>();

        private HashSet<File> Deleted = new HashSet<File>();

        private HashSet<EntityWithModifications<File>> ModifiedWModifications = new HashSet<EntityWithModifications<File>>();

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private Timer timer;

        private LibraryAdapter libraryAdapter;

        private DateTime timeStamp;

        private Action<Modifications<File>, DateTime> reportActionWithTime;

        private DateTime lastUpdateOfMediaLibrary;

        public FileChangeCompressor(LibraryAdapter libraryAdapter)
        {
            this.libraryAdapter = libraryAdapter;
            // The first tick comes after 5000 ms, then one every 1000 ms; ReportIfNeeded throttles
            // these ticks into flushes.
            this.timer = new Timer(this.ReportIfNeeded, null, 5000, 1000);
        }

        public static FileChangeCompressor Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Instance stays null until this is called; a later call replaces it with a new compressor
        /// and a new timer.
        /// </summary>
        public static void CreateInstance(LibraryAdapter libraryAdapter)
        {
            instance = new FileChangeCompressor(libraryAdapter);
        }

        public void ReportChanges(HashSet<File> added, HashSet<File> modified, HashSet<File> deleted, HashSet<EntityWithModifications<File>> modifiedWModifications, bool reportImmediately, Action<Modifications<File>, DateTime> reportAction, DateTime lastUpdate)
        {
            this.Added.UnionWith(added);
            this.Modified.UnionWith(modified);
            this.Deleted.UnionWith(deleted);
            this.ModifiedWModifications.UnionWith(modifiedWModifications);

            // Only the last caller's action and time are kept, and they are used for the whole
            // merged batch.
            this.reportActionWithTime = reportAction;
            this.lastUpdateOfMediaLibrary = lastUpdate;

            if (reportImmediately)
            {
                this.ReportChanges();
            }
        }

        private void ReportChanges()
        {
            if (this.Added.Any() || this.Modified.Any() || this.Deleted.Any() || this.ModifiedWModifications.Any())
            {
                // Copies are taken before clearing, so later merges do not change the batch being
                // handed on.
                HashSet<File> addedFiles = new HashSet<File>();
                addedFiles.UnionWith(this.Added);
                this.Added.Clear();

                HashSet<File> modifiedFiles = new HashSet<File>();
                modifiedFiles.UnionWith(this.Modified);
                this.Modified.Clear();

                HashSet<File> deletedFiles = new HashSet<File>();
                deletedFiles.UnionWith(this.Deleted);
                this.Deleted.Clear();

                HashSet<EntityWithModifications<File>> modifiedFilesWithModifications = new HashSet<EntityWithModifications<File>>();
                modifiedFilesWithModifications.UnionWith(this.ModifiedWModifications);
                this.ModifiedWModifications.Clear();

                new Modifications<File>(new HashSet<File>(addedFiles), modifiedFiles, deletedFiles, modifiedFilesWithModifications, this.reportActionWithTime).ReportChanges(this.lastUpdateOfMediaLibrary);
            }
        }

        private void ReportIfNeeded(object state)
        {
            DateTime now = DateTime.Now;

            if (this.libraryAdapter != null)
            {
                // For example, a flush at 5 s sets the stamp; the ticks from 6 s to 10 s skip
                // because 5 s is not more than 5000 ms, and the tick at 11 s flushes again.
                if (this.timeStamp == DateTime.MinValue || now - this.timeStamp > TimeSpan.FromMilliseconds(5000))
                {
                    this.timeStamp = now;

                    // The flush runs through the adapter at Normal dispatcher priority, not on the
                    // timer's thread-pool thread.
                    this.libraryAdapter.Invoke(
                        ml => this.ReportChanges(),
                        DispatcherPriority.Normal);
                }
            }
        }
    }
}
