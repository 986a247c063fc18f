/*
 * Tests the SMM synchronization between a library and the metadata service behind the adapter.
 * Moves and metadata changes recorded through adapter.Paths and adapter.Metadata are applied to
 * the library's database. The last-seen change indexes in the configuration advance only when the
 * sync's save succeeds. A SimpleIpc on the same folder stands for another instance: it watches
 * broadcast messages and sends the saving, change-vector and sync-started messages that hold back
 * or block this one. The last test runs TimeSourceUpdateTask through the adapter's scheduler and
 * checks the time source each file ends with.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Ellemex.Stubs.Services;
    using Xunit;

    public class SyncTests
    {
        const LibraryFeatures Features = LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement;

        /// <summary>
        /// Starts a sync and blocks until its completion callback runs, for at most 30 seconds; a
        /// null return, as seen while another instance is saving, fails the assertion.
        /// </summary>
        static void Synchronize(TestAdapter adapter)
        {
            var done = new ManualResetEvent(false);
            Assert.NotNull(adapter.SmmSynchronize((s, e) => done.Set()));
            Assert.True(done.WaitOne(30000));
        }

        /// <summary>
        /// Runs once with the plain feature set and once with NameNotPlainInDatabaseSmmSync added,
        /// expecting the same results both times.
        /// </summary>
        [Theory]
        [InlineData(Features)]
        [InlineData(Features | LibraryFeatures.NameNotPlainInDatabaseSmmSync)]
        public void SmmSynchronizeAppliesMovesAndForeignMetadataButLeavesOutOwnChanges(LibraryFeatures features)
        {
            var media = TestHost.NewFolder();
            var a = TestHost.NewFile(media, "a.jpg");
            var c = TestHost.NewFile(media, "c.jpg");
            var song = TestHost.NewFile(media, "song.mp3");
            var folder = TestHost.NewFolder();
            var adapter = new TestAdapter(folder, features);
            // A second IPC endpoint on the library folder receives the adapter's broadcasts; they
            // arrive on another thread, hence the lock around the list.
            var other = new SimpleIpc(folder);
            var messages = new List<SimpleIpcMessage>();
            other.MessageReceived += (s, e) => { lock (messages) messages.Add(e.Message); };
            try
            {
                // c and the song are imported first; keys[1] is the song's key, used to read its
                // tags below.
                var keys = adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(c), new TestMediaItem(song, MediaKind.Music) }).Select(f => f.PKFile).ToList());
                var sub = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(media, "sub")).FullName;
                var d = TestHost.NewFile(sub, "d.jpg");
                adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(a), new TestMediaItem(d) }));
                // The import's reads by the service, and this change, are foreign to the library.
                MetadataTests.Store(adapter, c, new Props { { PredefinedPropertyKey.GeneralTitle, "Old" } });
                // The first sync takes in the title "Old" for c along with the import's reads.
                Synchronize(adapter);

                var b = System.IO.Path.Combine(sub, "b.jpg");
                // The file is moved on disk and the move is recorded in the path mapper, so the
                // sync can follow a into sub as b.
                System.IO.File.Move(a, b);
                adapter.Paths.Move(a, b);
                MetadataTests.Store(adapter, song, new Props { { PredefinedPropertyKey.GeneralTitle, "New" }, { PredefinedPropertyKey.Keywords, "x; y" } });
                // The library's own write-back of "Mine" for c; as the library's own change it is
                // not applied back, so c keeps "Old".
                adapter.WriteBackMetadata(adapter.Paths.GetObjectId(new MediaPath(new Uri(c))), new Uri(c), new Props { { PredefinedPropertyKey.GeneralTitle, "Mine" } },
                    System.IO.File.GetLastWriteTimeUtc(c), GmdpStoreOptions.All);

                Synchronize(adapter);

                // Everything checked is read in one Invoke on the library thread.
                var result = adapter.Invoke(library => new
                {
                    Names = library.Entities.File.OrderBy(f => f.FileName).Select(f => f.FileName + f.Extension).ToList(),
                    Moved = (from f in library.Entities.File from fo in library.Entities.Folder where f.FileName == "b" && f.FKFolder == fo.PKFolder select fo.FolderName + "|" + f.EventName).FirstOrDefault(),
                    Titles = library.Entities.File.OrderBy(f => f.FileName).Select(f => f.Title).ToList(),
                    Tags = Tag.GetTagsOfFile(library, keys[1]).Select(t => t.TagName).OrderBy(n => n).ToList(),
                    MetadataIndex = library.ReadConfigurationValue("Gmds.MetadataLastUpdate.Index", -2L),
                    PathIndex = library.ReadConfigurationValue("Gmds.PathMapperLastUpdate.Index", -2L),
                });
                // The move renames the existing record to b.jpg instead of adding one, so four
                // files remain.
                Assert.Equal(new[] { "b.jpg", "c.jpg", "d.jpg", "song.mp3" }, result.Names);
                // The moved file now points to the folder record for sub, and its event name
                // becomes that folder's name.
                Assert.Equal(LibraryPathHelper.GetLocalFolderNamePart(sub) + "|sub", result.Moved);
                // b.jpg and d.jpg have no title in the service: they keep the file names they were imported with.
                Assert.Equal(new[] { "a", "Old", "d", "New" }, result.Titles);
                Assert.Equal(new[] { "x", "y" }, result.Tags);
                // The metadata index is stored as the service's last change index, and the path
                // index reads 1 with one move recorded.
                Assert.Equal(adapter.Metadata.LastChangeMetadataIndex, result.MetadataIndex);
                Assert.Equal(1L, result.PathIndex);
                // The last message goes out after the task reported its completion.
                SpinWait.SpinUntil(() => { lock (messages) return messages.Last() == SimpleIpcMessage.MetadataUpdated; }, 10000);
                lock (messages)
                {
                    // The first three distinct messages are start, metadata update and progress;
                    // the last two are the finish and then a final metadata update.
                    Assert.Equal(new[] { SimpleIpcMessage.SMM_SYNC_TASK_STARTED, SimpleIpcMessage.MetadataUpdated, SimpleIpcMessage.SyncTaskIncrementProgress },
                        messages.Distinct().Take(3).ToArray());
                    Assert.Equal(new[] { SimpleIpcMessage.SyncTaskFinished, SimpleIpcMessage.MetadataUpdated }, messages.Skip(messages.Count - 2).ToArray());
                }
            }
            finally
            {
                other.Dispose();
                adapter.Close();
            }
        }

        [Fact]
        public void ASaveThatThrowsKeepsTheIndexesSoTheNextSyncReplaysTheChanges()
        {
            var media = TestHost.NewFolder();
            var a = TestHost.NewFile(media, "a.jpg");
            var c = TestHost.NewFile(media, "c.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), Features);
            // A host's handler that fails makes the library's Save throw.
            EventHandler<MediaLibraryFilesChangedEventArgs> failing = (s, e) => { throw new InvalidOperationException("host"); };
            // Reads the path index and then the metadata index, with -2 passed as the fallback
            // when no entry exists.
            Func<long[]> indexes = () => adapter.Invoke(library => new[] { library.ReadConfigurationValue("Gmds.PathMapperLastUpdate.Index", -2L), library.ReadConfigurationValue("Gmds.MetadataLastUpdate.Index", -2L) });
            try
            {
                adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(a), new TestMediaItem(c) }).ToList());
                Synchronize(adapter);
                // Baseline indexes after the first successful sync.
                var before = indexes();
                var b = System.IO.Path.Combine(media, "b.jpg");
                System.IO.File.Move(a, b);
                adapter.Paths.Move(a, b);
                MetadataTests.Store(adapter, c, new Props { { PredefinedPropertyKey.GeneralTitle, "New" } });

                adapter.FilesChanged += failing;
                // The failing FilesChanged handler makes the sync's save throw, so neither index
                // moves and the move and the title stay pending.
                Synchronize(adapter);
                Assert.Equal(before, indexes());
                adapter.FilesChanged -= failing;
                Synchronize(adapter);
                // The replay succeeds: the path index advances by one for the one move, and the
                // metadata index catches up with the service.
                Assert.Equal(new[] { before[0] + 1, adapter.Metadata.LastChangeMetadataIndex }, indexes());
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void OtherInstancesStartHoldBackAndBlockThroughIpc()
        {
            var folder = TestHost.NewFolder();
            var adapter = new TestAdapter(folder, Features);
            var other = new SimpleIpc(folder);
            var finished = new AutoResetEvent(false);
            var blocked = new ManualResetEvent(false);
            other.MessageReceived += (s, e) =>
            {
                if (e.Message == SimpleIpcMessage.SyncTaskFinished) finished.Set();
                if (e.Message == SimpleIpcMessage.SCAN_THREADS_BLOCKED) blocked.Set();
            };
            try
            {
                // An empty Invoke waits until the library thread is running before messages are
                // sent to it.
                adapter.Invoke(library => 0);
                other.Broadcast(SimpleIpcMessage.MEDIALIB_IS_SAVING);
                // While another instance reports that it is saving, SmmSynchronize starts nothing
                // and returns null.
                Assert.Null(adapter.SmmSynchronize());
                other.Broadcast(SimpleIpcMessage.MEDIALIB_IS_FINISHED_SAVING);
                // After the finished-saving and change-vector messages, a sync runs to its end and
                // broadcasts SyncTaskFinished.
                other.Broadcast(SimpleIpcMessage.CHANGE_VECTOR_UPDATED);
                Assert.True(finished.WaitOne(30000));

                // Another instance's sync blocks this one's scanning.
                other.Broadcast(SimpleIpcMessage.SMM_SYNC_TASK_STARTED);
                Assert.True(blocked.WaitOne(10000));
            }
            finally
            {
                other.Dispose();
                adapter.Close();
            }
        }
        [Fact]
        public void TimeSourceUpdateTaskSetsTheSourceFromTheTakenTimeKeys()
        {
            var media = TestHost.NewFolder();
            // Three images and one video, created in name order so the keys read back below line
            // up with a to d.
            var paths = new[] { "a.jpg", "b.jpg", "c.mp4", "d.jpg" }.Select(n => TestHost.NewFile(media, n)).ToList();
            var adapter = new TestAdapter(TestHost.NewFolder(), Features);
            try
            {
                var keys = adapter.Invoke(library =>
                {
                    var files = library.AddFiles(paths.Select(p => new TestMediaItem(p))).OrderBy(f => f.FileName).ToList();
                    foreach (var file in files)
                    {
                        // As in a library made before the source was kept.
                        file.ItemCreationTimeSource = (byte)ItemCreateTimeSource.None;
                        // A creation time one day before the modification time; d.jpg has no time
                        // keys and ends with CreationTime as its source.
                        file.FileCreationTime = file.FileModificationTime.AddDays(-1);
                    }
                    library.Save();
                    return files.Select(f => f.PKFile).ToList();
                });
                // a.jpg gets OriginalDateTime and b.jpg DateTimeOriginal; the task maps these to
                // ExifDateTimeOriginal and ExifDateTime respectively.
                MetadataTests.Store(adapter, paths[0], new Props { { PredefinedPropertyKey.OriginalDateTime, new DateTime(2020, 1, 1) } });
                MetadataTests.Store(adapter, paths[1], new Props { { PredefinedPropertyKey.DateTimeOriginal, new DateTime(2020, 1, 1) } });
                // c.mp4's MediaObjectTakenTime holds a string instead of a date, and its source
                // stays None.
                MetadataTests.Store(adapter, paths[2], new Props { { PredefinedPropertyKey.MediaObjectTakenTime, "video/mp4" } });

                var done = new ManualResetEvent(false);
                var task = new TimeSourceUpdateTask(adapter);
                task.Completed += (s, e) => done.Set();
                // The task runs on the adapter's scheduler; its Completed event releases the wait.
                adapter.TaskScheduler.Add(task);
                Assert.True(done.WaitOne(30000));

                // Sources are read back by key in file-name order, a to d, and compared against
                // the expected sources.
                var sources = adapter.Invoke(library => keys.Select(k => (ItemCreateTimeSource)File.GetFile(library.Entities, k).ItemCreationTimeSource).ToArray());
                Assert.Equal(new[] { ItemCreateTimeSource.ExifDateTimeOriginal, ItemCreateTimeSource.ExifDateTime, ItemCreateTimeSource.None, ItemCreateTimeSource.CreationTime }, sources);
            }
            finally
            {
                adapter.Close();
            }
        }
    }
}
