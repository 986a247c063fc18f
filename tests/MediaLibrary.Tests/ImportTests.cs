/*
 * Drives a library through a TestAdapter to check importing and change reporting. Invoke hands
 * each lambda the library and returns the lambda's result, and every adapter is closed in a
 * finally block. The first test covers missing files, titles, folders, indexed folders, re-showing
 * hidden files and duplicate paths. The second records the adapter's file and folder events and a
 * weak event sink across a chain of saves, including a delayed report. The third checks the rules
 * for storage keys, storage paths, guids and import hash values.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmContracts;
    using Xunit;

    public class ImportTests
    {
        /// <summary>
        /// Feature set shared with the other test classes; the second half of the first test leaves
        /// out FolderManagement.
        /// </summary>
        internal const LibraryFeatures Features = LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement;

        [Fact]
        public void AddFilesImportsExistingFilesFolderByFolderAndShowsHiddenOnesAgain()
        {
            var one = TestHost.NewFolder();
            var two = TestHost.NewFolder();
            var a = TestHost.NewFile(one, "a.jpg");
            var b = TestHost.NewFile(two, "b.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), Features);
            try
            {
                // The metadata service's title wins over the file name.
                var properties = new PropertyContainer();
                properties.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.GeneralTitle), "Bee");
                // Metadata is stored under b's object id with the file's current write time before
                // the import reads it.
                adapter.Metadata.StoreMetadata(adapter.Paths.GetObjectId(new MediaPath(new Uri(b))), properties, System.IO.File.GetLastWriteTimeUtc(b), GmdpStoreOptions.All);

                // gone.jpg is never created, and the result holds only two entries, so a missing
                // file is left out instead of failing the call.
                var items = new[] { new TestMediaItem(a), new TestMediaItem(System.IO.Path.Combine(one, "gone.jpg")), new TestMediaItem(b) };
                // The projection is taken inside Invoke while the library is open, and sorting by
                // title puts a at index 0 and b at index 1.
                var result = adapter.Invoke(library => library.AddFiles(items).Select(f => new { f.PKFile, f.Title, f.ThumbnailState, f.Folder.FolderName, f.Folder.MediaObjectFolderId, f.Folder.Drive.DriveName, f.Folder.Drive.IsConnected }).OrderBy(f => f.Title).ToList());
                // a has no stored title, so it falls back to its file name without the extension.
                Assert.Equal(new[] { "a", "Bee" }, result.Select(f => f.Title));
                Assert.All(result, f => Assert.Equal(ThumbnailState.ExtractAsynchronously, f.ThumbnailState));
                Assert.All(result, f => Assert.True(f.IsConnected));
                Assert.Equal(LibraryPathHelper.GetLocalFolderNamePart(one), result[0].FolderName);
                // The folder id is the one the path mapper gives for the folder path marked as a
                // folder by the second MediaPath argument.
                Assert.Equal(adapter.Paths.GetObjectId(new MediaPath(new Uri(one), true)).FolderId, result[0].MediaObjectFolderId);
                Assert.Equal(LibraryPathHelper.GetLocalDriveNamePart(one), result[0].DriveName);

                var indexed = adapter.Invoke(library => library.IndexedFolders.Select(f => f.FolderPath).ToList());
                // Indexed folder paths may end with a slash, so it is trimmed before comparing
                // them with the created folders.
                Assert.Contains(indexed, p => p.TrimEnd('/') == one);
                Assert.Contains(indexed, p => p.TrimEnd('/') == two);

                // A hidden file is shown again, not added a second time.
                var again = adapter.Invoke(library =>
                {
                    // The hidden flag is saved before the import, so AddFiles sees the stored
                    // value.
                    var file = File.GetFile(library.Entities, result[0].PKFile);
                    file.IsHidden = true;
                    library.Save();
                    var files = library.AddFiles(new[] { new TestMediaItem(a) }).ToList();
                    return new { files[0].PKFile, Hidden = files[0].IsHidden, Count = library.Entities.File.Count() };
                });
                // The same key and an unchanged count of 2 show that the existing row was reused
                // and its IsHidden cleared.
                Assert.Equal(result[0].PKFile, again.PKFile);
                Assert.False(again.Hidden.Value);
                Assert.Equal(2, again.Count);

                // A new path twice in one call gives one file, and the folder takes later imports.
                var g = new TestMediaItem(TestHost.NewFile(one, "g.jpg"));
                var h = new TestMediaItem(TestHost.NewFile(one, "h.jpg"));
                var counts = adapter.Invoke(library =>
                {
                    // Distinct counts the returned File objects, so the two entries for g collapse
                    // to one.
                    var twice = library.AddFiles(new[] { g, g }).Distinct().Count();
                    library.Save();
                    var later = library.AddFiles(new[] { h }).Count();
                    library.Save();
                    return new[] { twice, later, library.Entities.File.Count() };
                });
                // a and b from the first import plus g and h make the total of 4.
                Assert.Equal(new[] { 1, 1, 4 }, counts);
            }
            finally
            {
                adapter.Close();
            }

            // A library without folder management imports without watching the folder.
            adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement);
            try
            {
                Assert.Equal(new[] { "a" }, adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(a) }).Select(f => f.Title).ToList()));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void SavesReportFileAndFolderChangesToTheAdapterAndTheSinks()
        {
            var folder = TestHost.NewFolder();
            var a = TestHost.NewFile(folder, "a.jpg");
            var b = TestHost.NewFile(folder, "b.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), Features);
            // Each adapter event appends one line: "files +added ~modified -deleted" with names
            // joined by commas, "folder <type>", "renamed <new folder name>" or "file old>new".
            var log = new List<string>();
            adapter.FilesChanged += (s, e) => log.Add("files +" + Names(e.Added) + " ~" + Names(e.Modified) + " -" + Names(e.Deleted));
            adapter.FolderChanged += (s, e) => log.Add("folder " + e.ChangedType);
            adapter.FolderRenamed += (s, e) => log.Add("renamed " + e.NewName);
            adapter.FileRenamed += (s, e) => log.Add("file " + e.OldName + ">" + e.NewName);
            var sink = new Sink();
            try
            {
                // The first import into a new folder reports the folder first.
                adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(a) }).Count());
                Assert.Equal("folder Added", log[0]);
                // A second file in the now-known folder reports only a file addition.
                var key = adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(b) }).Single().PKFile);
                Assert.Equal("files +b ~ -", log.Last());

                log.Clear();
                adapter.Invoke(library =>
                {
                    // The sink is registered for b's key before any change, so it hears each of
                    // the five saves below.
                    adapter.AddFileChangedEventSink(key, sink);
                    var file = File.GetFile(library.Entities, key);
                    // Each save below changes one thing: title, file name, folder name, drive
                    // name, then deletion.
                    file.Title = "new";
                    library.Save();
                    file.FileName = "c";
                    library.Save();
                    file.Folder.FolderName = file.Folder.FolderName + "moved/";
                    library.Save();
                    file.Folder.Drive.DriveName = "Q:";
                    library.Save();
                    library.Entities.DeleteObject(file);
                    library.Save();
                    return true;
                });
                // The title save reports b as modified, and the file-name save reports both a
                // rename and a modification under the new name. The folder save reports only the
                // folder rename, the drive save adds no line, and the deletion reports c as
                // deleted.
                Assert.Equal(new[] { "files + ~b -", "file b>c", "files + ~c -", "renamed " + LibraryPathHelper.GetLocalFolderNamePart(folder) + "moved/", "files + ~ -c" }, log);
                // The sink records the name at each save, so it sees b once and c afterwards,
                // including the drive change that the log does not show.
                Assert.Equal(new[] { "b", "c", "c", "c", "c" }, sink.Received);

                // Without ReportImmediately, file changes wait for the compressor's timer.
                log.Clear();
                var waited = adapter.Invoke(library =>
                {
                    library.ReportImmediately = false;
                    // Only a remains after c was deleted, so the delayed report names a.
                    library.Entities.File.Single().Title = "later";
                    library.Save(false);
                    return log.Count;
                });
                // Nothing was reported by the time the lambda returned.
                Assert.Equal(0, waited);
                // Waits up to ten seconds for the timer to deliver the held-back report.
                Assert.True(SpinWait.SpinUntil(() => log.Count > 0, 10000));
                Assert.Equal("files + ~a -", log.Single());
            }
            finally
            {
                adapter.Close();
            }
        }

        /// <summary>
        /// Joins file names with commas; an empty list gives an empty string, as in "files + ~b -".
        /// </summary>
        private static string Names(IEnumerable<File> files)
        {
            return string.Join(",", files.Select(f => f.FileName));
        }

        /// <summary>
        /// Records the FileName of each sending File; returning true tells the weak event manager
        /// that the event was handled.
        /// </summary>
        private sealed class Sink : IWeakEventListener
        {
            public readonly List<string> Received = new List<string>();

            public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
            {
                Received.Add(((File)sender).FileName);
                return true;
            }
        }

        [Fact]
        public void StoragePathsFollowTheKeyRulesAndGiveBackTheGuid()
        {
            var folder = TestHost.NewFolder();
            // "lib" is the library name that prefixes every storage root folder.
            var adapter = new TestAdapter(folder, Features, "lib");
            try
            {
                // A root folder is the library name, a dot and the key, placed in the library's
                // folder.
                Assert.Equal(System.IO.Path.Combine(folder, "lib.thumbs"), adapter.GetFileStorageRootFolder("thumbs"));
                // Keys containing a dot or a path separator are rejected with ArgumentException.
                Assert.Throws<ArgumentException>(() => adapter.GetFileStorageRootFolder("a.b"));
                Assert.Throws<ArgumentException>(() => adapter.GetFileStorageRootFolder("a/b"));
                Assert.Throws<ArgumentNullException>(() => adapter.GetFileStorageItemPath("thumbs", null, "jpg"));

                // Guids are 32 lowercase hex digits without dashes.
                var guid = MediaLibrary.GenerateGuid();
                Assert.Matches("^[0-9a-f]{32}$", guid);
                var path = adapter.GetFileStorageItemPath("thumbs", guid, "jpg");
                // Items fan out by the first two guid characters: a guid starting "3fa" gives
                // lib.thumbs/3/f/a… .jpg, with the remaining 30 characters as the name.
                Assert.Equal(System.IO.Path.Combine(folder, "lib.thumbs", guid.Substring(0, 1), guid.Substring(1, 1), guid.Substring(2) + ".jpg"), path);
                // The guid is read back from such a path, and a name not in that layout gives
                // null.
                Assert.Equal(guid, MediaLibrary.GetGuidFromPath(path));
                Assert.Null(MediaLibrary.GetGuidFromPath("x.jpg"));

                var time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                // The hash value joins with slashes the UTC ticks in uppercase hex, the size in
                // hex (255 gives FF) and the unescaped name.
                Assert.Equal(time.Ticks.ToString("X") + "/FF/a b.jpg", MediaLibrary.GenerateFileHashValueForImport("a%20b.jpg", 255, time));
            }
            finally
            {
                adapter.Close();
            }
        }
    }
}
