/*
 * Checks that erasing files, folders and drives removes their rows and the entries that depend on
 * them from the library database. Open builds a library from new files and tags the first one "t".
 * Erase runs an erase request on the library's thread and blocks until every task id it returned
 * has raised ErasingCompleted. Rows reads sorted keys back through the same thread. Each test
 * closes its adapter in a finally block, so a failed assertion still releases the library.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Threading;
    using Ellemex.Framework.SmmContracts;
    using Xunit;

    public class EraseTests
    {
        /// <summary>
        /// Feature set that every library in these tests opens with: file scanning plus drive and
        /// folder management.
        /// </summary>
        const LibraryFeatures Features = LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement;

        /// <summary>Imports the named files of a new folder, the first one tagged "t".</summary>
        static TestAdapter Open(out long[] keys, params string[] names)
        {
            // The imported files live in one new folder, and the library is stored in a second,
            // separate new folder.
            var folder = TestHost.NewFolder();
            var items = names.Select(n => new TestMediaItem(TestHost.NewFile(folder, n))).ToArray();
            var adapter = new TestAdapter(TestHost.NewFolder(), Features);
            // Keys come back in the order AddFiles returned the files, so keys[0] is the key of
            // the file tagged "t".
            keys = adapter.Invoke(library =>
            {
                var files = library.AddFiles(items).ToList();
                Tag.UpdateOneFileTag(library, files[0], new[] { "t" }, TagTypeValue.UserTag, StartWriteBack.No);
                return files.Select(f => f.PKFile).ToArray();
            });
            return adapter;
        }

        /// <summary>Runs start on the library's thread and waits for ErasingCompleted of each task id it returns.</summary>
        static List<int> Erase(TestAdapter adapter, Func<MediaLibrary, IEnumerable<int>> start)
        {
            // Collects every completed task id and also serves as the lock shared by the handler
            // and the waiting thread.
            var done = new List<int>();
            var all = new ManualResetEvent(false);
            // Stays null until start has returned, so a completion raised earlier is only recorded
            // and not yet checked.
            List<int> ids = null;
            EventHandler<ErasingCompletedEventArgs> handler = (s, e) =>
            {
                lock (done)
                {
                    done.Add(e.TaskId);
                    // The handler may fire while start is still running on the library's thread,
                    // before ids is set, hence the null check.
                    if (ids != null && ids.All(done.Contains)) all.Set();
                }
            };
            // Subscribing before start runs means no completion is lost, even when an erasure ends
            // at once.
            adapter.ErasingCompleted += handler;
            var started = adapter.Invoke(library => start(library).ToList());
            // Rechecking under the lock covers completions that arrived before ids was set. For
            // example, if task 5 ends before Invoke returns, the handler adds 5 but sees ids null;
            // here ids becomes [5], All is true and the event is set. An empty id list also sets
            // it at once.
            lock (done)
            {
                ids = started;
                if (ids.All(done.Contains)) all.Set();
            }
            // Waits at most 20 seconds, so a lost completion fails the test instead of hanging it.
            Assert.True(all.WaitOne(20000));
            // Unsubscribing keeps a later Erase on the same adapter from reaching this handler and
            // its finished wait handle.
            adapter.ErasingCompleted -= handler;
            return ids;
        }

        /// <summary>
        /// Runs the query on the library's thread and sorts the keys ascending, so assertions can
        /// compare against ascending arrays whatever order the store returns.
        /// </summary>
        static long[] Rows(TestAdapter adapter, Func<Entities, IEnumerable<long>> query)
        {
            return adapter.Invoke(library => query(library.Entities).OrderBy(k => k).ToArray());
        }

        [Fact]
        public void DeleteFilesRemovesTheFilesWithTheirTagAndAlbumEntriesAndReportsThem()
        {
            long[] keys;
            var adapter = Open(out keys, "a.jpg", "b.jpg", "c.jpg");
            var deleted = new List<long>();
            // FilesChanged may be raised on another thread, so the list is locked both here and
            // when it is read.
            adapter.FilesChanged += (s, e) => { lock (deleted) deleted.AddRange(e.Deleted.Select(f => f.PKFile)); };
            try
            {
                var first = keys[0];
                var last = keys[2];
                // Before erasure only the first file has a File-kind entry, and exactly one
                // Tag-kind entry exists.
                Assert.Equal(new[] { first }, Rows(adapter, e => e.FileTag2.Where(t => t.KeyType == (byte)FileTagType.File).Select(t => t.PrimaryKey)));
                Assert.Single(Rows(adapter, e => e.FileTag2.Where(t => t.KeyType == (byte)FileTagType.Tag).Select(t => t.PrimaryKey)));
                TestHost.Run(adapter, library =>
                {
                    // The album list holds all three files and is saved, so its rows exist before
                    // the erasure starts.
                    Playlist.CreateNewPlaylist(library.Entities, "Trip", PlaylistType.AlbumList, AlbumSortingMode.Manually).AddFiles(keys);
                    library.Save();
                });
                // Only the first and last files are erased, so keys[1] survives. The call queues
                // one task and returns its id, which must be positive.
                var ids = Erase(adapter, library => new[] { library.FileEraser.DeleteFiles(library.Entities.File.Where(f => f.PKFile == first || f.PKFile == last).ToList()) });
                Assert.True(ids[0] > 0);
                Assert.Equal(new[] { keys[1] }, Rows(adapter, e => e.File.Select(f => f.PKFile)));
                // The files' entries go, and the entry of "t" with them as it lists no file any more;
                // the album's tag keeps the file that is left.
                Assert.Equal(new[] { keys[1] }, Rows(adapter, e => e.FileTag2.Where(t => t.KeyType == (byte)FileTagType.File).Select(t => t.PrimaryKey)));
                // The remaining Tag-kind entries must be exactly the key of the "Trip" tag.
                Assert.Equal(Rows(adapter, e => e.Tag.Where(t => t.TagName == "Trip").Select(t => t.PKTag)), Rows(adapter, e => e.FileTag2.Where(t => t.KeyType == (byte)FileTagType.Tag).Select(t => t.PrimaryKey)));
                // Across all events, each erased key is reported exactly once and no other key is
                // reported.
                lock (deleted) Assert.Equal(new[] { first, last }, deleted.OrderBy(k => k));
                // The album keeps only the file that is left, and a new file takes no erased key.
                Assert.Equal(new[] { keys[1] }, Rows(adapter, e => e.PlaylistFile.Select(f => f.FKFile)));
                // The new file's key must exceed last, the largest key erased.
                var added = adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(TestHost.NewFile(TestHost.NewFolder(), "d.jpg")) }).Single().PKFile);
                Assert.True(added > last);
                // Nothing to erase queues nothing.
                Assert.Equal(0, adapter.Invoke(library => (int?)library.FileEraser.DeleteFiles(new File[0])));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void DeleteFolderRemovesItsFilesAndRowAndClearsThePendingList()
        {
            long[] keys;
            var adapter = Open(out keys, "a.jpg", "b.jpg");
            try
            {
                // Both files share one folder, so deleting the first file's folder erases both of
                // them.
                Erase(adapter, library => new[] { Folder.DeleteFolder(library, library.Entities.File.First().Folder) });
                // A null folder queues nothing and gives 0.
                Assert.Equal(0, adapter.Invoke(library => (int?)library.FileEraser.DeleteFolder(null)));
                Assert.Empty(Rows(adapter, e => e.File.Select(f => f.PKFile)));
                Assert.Empty(Rows(adapter, e => e.Folder.Select(f => f.PKFolder)));
                Assert.Empty(Rows(adapter, e => e.FileTag2.Select(t => t.PrimaryKey)));
                // No configuration row with this key remains afterwards, so the pending list is
                // removed, not just left empty.
                Assert.Empty(Rows(adapter, e => e.Configuration.Where(c => c.Key == "MediaLibrary.DeletingFolderIdList").Select(c => c.PKConfiguration)));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void EraseAllResumesTheFoldersRecordedAsBeingErased()
        {
            long[] keys;
            var adapter = Open(out keys, "a.jpg");
            try
            {
                // An interrupted erasure: the folder is recorded among an unknown id and junk.
                adapter.Invoke(library =>
                {
                    var file = library.Entities.File.First();
                    // The stored value holds an unparsable entry, the real folder key, and a key
                    // that matches no folder row.
                    library.Entities.AddToConfiguration(Configuration.CreateConfiguration("MediaLibrary.DeletingFolderIdList", "x," + file.FKFolder + ",99999"));
                    library.Save();
                });
                var ids = Erase(adapter, library => library.FileEraser.EraseAll(library));
                // Only the one existing folder starts a task.
                Assert.Single(ids);
                Assert.Empty(Rows(adapter, e => e.File.Select(f => f.PKFile)));
                // Judging by the final value, the unparsable "x" is dropped along with the erased
                // folder, and only 99999 stays.
                Assert.Empty(Rows(adapter, e => e.Folder.Select(f => f.PKFolder)));
                // Only the erased folder leaves the list.
                Assert.Equal("99999", adapter.Invoke(library => library.Entities.Configuration.Single(c => c.Key == "MediaLibrary.DeletingFolderIdList").Value));
            }
            finally
            {
                adapter.Close();
            }
        }
    
        [Fact]
        public void DeletingADriveRemovesItsFoldersFilesAndFolderConfigurations()
        {
            long[] keys;
            var adapter = Open(out keys, "a.jpg");
            try
            {
                var counts = adapter.Invoke(library =>
                {
                    // Counts context entries in the Unchanged or Modified state that are a Folder,
                    // or whose runtime type name is FolderConfiguration.
                    Func<int> tracked = () => library.Entities.ObjectStateManager.GetObjectStateEntries(EntityState.Unchanged | EntityState.Modified)
                        .Count(e => e.Entity is Folder || (e.Entity != null && e.Entity.GetType().Name == "FolderConfiguration"));
                    var folder = library.Entities.File.First().Folder;
                    // Indexing the first file's directory and saving gives a FolderConfiguration
                    // that is tracked beside its Folder, so before is 2.
                    library.IndexedFolders.Add(System.IO.Path.GetDirectoryName(library.Entities.File.First().Uri.LocalPath));
                    library.IndexedFolders.SaveChanges();
                    var before = tracked();
                    // Single throws unless exactly one drive row exists; that drive is deleted
                    // through the context.
                    library.Entities.DeleteObject(library.Entities.Drive.Single());
                    library.Save();
                    // In order: tracked entries before, 0 if the folder is detached or 1 if not,
                    // tracked entries after, then the drive and folder counts. The last two counts
                    // are read straight from the store with SQL, bypassing the context.
                    return new[] { before, folder.EntityState == EntityState.Detached ? 0 : 1, tracked(), library.Entities.Drive.Count(), library.Entities.Folder.Count(),
                        (int)library.Entities.ExecuteStoreQuery<long>("SELECT COUNT(*) FROM FolderConfiguration").Single(),
                        (int)library.Entities.ExecuteStoreQuery<long>("SELECT COUNT(*) FROM File").Single() };
                });
                // Folder and FolderConfiguration were tracked; afterwards neither they nor the rows,
                // nor the rows of the folder's files, are left.
                Assert.Equal(new[] { 2, 0, 0, 0, 0, 0, 0 }, counts);
            }
            finally
            {
                adapter.Close();
            }
        }
    }
}
