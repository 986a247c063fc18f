/*
 * Exercises the collection of indexed folders: adding, absorbing subfolders, hiding, removing,
 * clearing, defaults, statistics and renames. Most tests run their steps inside a single
 * TestHost.Run call. Several then close the adapter and open a second one on the same library
 * folder, which sees only what SaveChanges stored. Sub creates a directory and returns its full
 * path without a trailing separator. Tests append Sep wherever the collection reports FolderPath
 * with one.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Ellemex.Framework.MediaLibrary.FolderManagement;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Xunit;

    public class FolderManagementTests
    {
        /// <summary>
        /// Same feature set as the erase tests: scanning plus drive and folder management.
        /// </summary>
        internal const LibraryFeatures Features = LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement;
        /// <summary>
        /// The platform's directory separator as a string; FolderPath values end with it.
        /// </summary>
        private static readonly string Sep = Path.DirectorySeparatorChar.ToString();

        /// <summary>
        /// CreateDirectory also succeeds when the directory already exists, so calling Sub twice
        /// with the same name returns the same path.
        /// </summary>
        private static string Sub(string folder, string name)
        {
            return Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        }

        [Fact]
        public void SaveChangesStoresTheFoldersAndANewCollectionReadsThemBack()
        {
            var root = TestHost.NewFolder();
            var sub = Sub(root, "sub");
            var libraryFolder = TestHost.NewFolder();
            var adapter = new TestAdapter(libraryFolder, Features);
            var reported = new List<SupersedeDetectionResult>();
            // Counts the results the adapter reports, to compare with the library's own event
            // count later.
            adapter.IndexedFoldersChanged += (s, e) => reported.Add(e.Result);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var libraryEvents = 0;
                    library.IndexedFoldersChanged += (s, e) => libraryEvents++;
                    var folders = library.IndexedFolders;
                    // Adding the subfolder alone yields exactly one new folder.
                    Assert.Single(folders.Add(sub).NewFolders);
                    folders.SaveChanges();

                    // The parent absorbs the saved subfolder, whose row goes on the next save.
                    var absorbing = folders.Add(root);
                    // Adding root reports the already saved subfolder as removed, with its path
                    // ending in the separator.
                    Assert.Equal(sub + Sep, absorbing.RemovedFolders.Single().FolderPath);
                    // After the absorption the collection holds root only.
                    var folder = folders.Single();
                    folder.IsHidden = true;
                    // Turning off music leaves pictures and movies, as the stored kind string
                    // checked below shows.
                    folder.SetMediaKindScanned(MediaKind.Music, false);
                    var saved = folders.SaveChanges();
                    // The save reports the same instance as its one new folder, and the absorbed
                    // subfolder as its single superseded folder.
                    Assert.Same(folder, saved.NewFolders.Single());
                    Assert.Single(saved.SupersededFolders);
                    // Two saves raised two library events, matching the two results the adapter
                    // reported.
                    Assert.Equal(2, libraryEvents);
                    // The stored kinds are a comma-separated string in the order pictures, movies.
                    Assert.Equal("pictures,movies", Drive.GetFolderMediaKinds(library.Entities, folder.Drive, folder.FolderName));
                });
                Assert.Equal(2, reported.Count);
            }
            finally
            {
                adapter.Close();
            }

            // A second adapter on the same library folder can only see what the first one saved.
            adapter = new TestAdapter(libraryFolder, Features);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var folder = library.IndexedFolders.Single();
                    // The path, the hidden flag and the scanned kinds all survive the reopen.
                    Assert.Equal(root + Sep, folder.FolderPath);
                    Assert.True(folder.IsHidden);
                    Assert.Equal(new[] { MediaKind.Pictures, MediaKind.Movies }, folder.ScannedMediaKinds.ToArray());
                });
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void HidingAFolderAloneIsSavedAndReported()
        {
            var root = TestHost.NewFolder();
            var libraryFolder = TestHost.NewFolder();
            var adapter = new TestAdapter(libraryFolder, Features);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var folders = library.IndexedFolders;
                    folders.Add(Sub(root, "alpha"));
                    folders.Add(Sub(root, "beta"));
                    folders.SaveChanges();
                    // Matching on "alpha" plus Sep picks the alpha folder and not a name that
                    // merely ends in "alpha".
                    var alpha = folders.Single(f => f.FolderPath.EndsWith("alpha" + Sep));
                    alpha.IsHidden = true;
                    // Only the hidden flag changed, so the save reports this one instance as
                    // changed.
                    Assert.Same(alpha, folders.SaveChanges().ChangedFolders.Single());
                });
            }
            finally
            {
                adapter.Close();
            }

            adapter = new TestAdapter(libraryFolder, Features);
            try
            {
                // Ordered by path, alpha comes before beta, so only the first folder is hidden.
                TestHost.Run(adapter, library => Assert.Equal(new[] { true, false }, library.IndexedFolders.OrderBy(f => f.FolderPath).Select(f => f.IsHidden)));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void ClearRemovesSavedAndUnsavedFoldersAndTellsListenersAndTheSharedSettings()
        {
            var root = TestHost.NewFolder();
            // SynchronizableFolders is added so that saved folders also appear in adapter.Shared.
            var adapter = new TestAdapter(TestHost.NewFolder(), Features | LibraryFeatures.SynchronizableFolders);
            var reported = new List<string>();
            adapter.IndexedFoldersChanged += (s, e) => reported.AddRange(e.Result.RemovedFolders.Select(f => f.FolderPath));
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var folders = library.IndexedFolders;
                    // Paths end with Sep so they compare equal to the reported FolderPath values.
                    var saved = new[] { "a", "b", "c" }.Select(name => Sub(root, name) + Sep).ToList();
                    saved.ForEach(path => folders.Add(path));
                    folders.SaveChanges();
                    // Three saved folders give three shared ids.
                    Assert.Equal(3, adapter.Shared.FolderIds.Count());
                    // This folder is added after the save, so Clear must also remove a folder that
                    // was never stored.
                    folders.Add(Sub(root, "unsaved"));
                    var removed = 0;
                    folders.CollectionChanged += (s, e) => removed++;
                    // Emptied here so that only removals caused by Clear are compared.
                    reported.Clear();

                    folders.Clear();
                    // CollectionChanged fires once per folder: the three saved ones plus the
                    // unsaved one.
                    Assert.Equal(4, removed);
                    // Only the three saved folders are reported, sorted by path into the same a,
                    // b, c order.
                    Assert.Equal(saved, reported.OrderBy(p => p));
                    // Clear deletes the FolderConfiguration rows right away, without a SaveChanges
                    // call.
                    Assert.Equal(0, library.Entities.ExecuteStoreQuery<long>("SELECT COUNT(*) FROM FolderConfiguration").Single());
                    // The collection stays usable.
                    folders.Add(saved[0]);
                    folders.SaveChanges();
                    folders.Clear();
                    Assert.Equal(0, folders.Count);
                });
                // Retrieve reloads the shared settings from storage; the cleared folders have left
                // them.
                adapter.Shared.Retrieve();
                Assert.Empty(adapter.Shared.FolderIds);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void AddRefusesFoldersInsideWatchedOnesAndRemovalsWaitForSaveChanges()
        {
            var root = TestHost.NewFolder();
            var a = Sub(root, "a");
            var b = Sub(root, "b");
            var c = Sub(root, "c");
            var adapter = new TestAdapter(TestHost.NewFolder(), Features);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var folders = library.IndexedFolders;
                    folders.Add(a);
                    folders.Add(b);
                    folders.SaveChanges();

                    var inside = Path.Combine(a, "x");
                    // Adding an IndexedFolder inside a watched folder throws.
                    Assert.Throws<FolderAlreadyWatchedException>(() => folders.Add(new IndexedFolder(inside)));
                    // The path overload of Add returns null for the same path, TryAdd returns
                    // false, and re-adding a watched path also gives null.
                    Assert.Null(folders.Add(inside));
                    Assert.False(folders.TryAdd(inside));
                    Assert.Null(folders.Add(a));

                    var drive = folders.First().Drive;
                    // Removing a folder that was never added returns false.
                    Assert.False(folders.Remove(drive, c));
                    // A removal changes the count at once but is not stored, so RevertChanges
                    // brings the folder back.
                    Assert.True(folders.Remove(drive, a));
                    Assert.Equal(1, folders.Count);
                    folders.RevertChanges();
                    Assert.Equal(2, folders.Count);

                    // Removing by drive alone removes every folder on that drive.
                    folders.Remove(drive);
                    Assert.Equal(0, folders.Count);
                    // A folder removed in this session comes back as itself, not as a new one.
                    Assert.Empty(folders.Add(a).NewFolders);
                    // Adding c by its MediaObjectId counts as a new folder.
                    Assert.Single(folders.Add(new IndexedFolder(c).MediaObjectId).NewFolders);
                    // The save stores b as removed and c as new; a is neither, since it came back
                    // as itself.
                    var saved = folders.SaveChanges();
                    Assert.Equal(b + Sep, saved.RemovedFolders.Single().FolderPath);
                    Assert.Equal(c + Sep, saved.NewFolders.Single().FolderPath);
                    // After the save there is nothing to revert, so the collection keeps a and c.
                    folders.RevertChanges();
                    Assert.Equal(new[] { a + Sep, c + Sep }, folders.Select(f => f.FolderPath).OrderBy(p => p));
                });
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void DefaultsAreTheSpecialFoldersAndAClearedCollectionStaysEmpty()
        {
            var libraryFolder = TestHost.NewFolder();
            var adapter = new TestAdapter(libraryFolder, Features);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var folders = library.IndexedFolders;
                    // Off Windows there are no Windows Libraries to take the defaults' place.
                    folders.InitializeDefaultFolders();
                    // The expected defaults are the pictures and music folder paths with Sep
                    // appended; any path the platform returns empty is skipped.
                    var special = new[] { Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic }
                        .Select(Environment.GetFolderPath).Where(p => p.Length > 0).Select(p => p + Sep);
                    Assert.NotEmpty(special);
                    // Defaults are compared in order: pictures first, then music.
                    Assert.Equal(special, folders.DefaultFolderLocations);

                    // Once a cleared collection is saved, InitializeDefaultFolders no longer fills
                    // it.
                    folders.Clear();
                    folders.SaveChanges();
                    folders.InitializeDefaultFolders();
                    Assert.Equal(0, folders.Count);
                });
            }
            finally
            {
                adapter.Close();
            }

            adapter = new TestAdapter(libraryFolder, Features);
            try
            {
                // The empty state also holds for a newly opened adapter.
                TestHost.Run(adapter, library => Assert.Equal(0, library.IndexedFolders.Count));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void AWatchedFolderFollowsItsStoredRowAndContainsItsFiles()
        {
            var root = TestHost.NewFolder();
            var libraryFolder = TestHost.NewFolder();
            var paths = new MediaPathFactory();
            var adapter = new TestAdapter(libraryFolder, Features);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var folders = library.IndexedFolders;
                    // A path that does not exist is reported as not connected.
                    Assert.False(new IndexedFolder(Path.Combine(root, "missing")).IsConnected);
                    folders.Add(root);
                    folders.SaveChanges();
                    var folder = folders.Single();
                    Assert.True(folder.IsConnected);
                    // A file path inside root resolves to the same watched folder instance.
                    Assert.Same(folder, library.TryGetWatchedFolder(paths.CreateFromFullPath(Path.Combine(root, "x.jpg"), false), folder.Drive));
                    // A folder that lies outside every watched folder resolves to null.
                    Assert.Null(library.TryGetWatchedFolder(paths.CreateFromFullPath(TestHost.NewFolder(), true), folder.Drive));

                    // The stored kinds are rewritten directly in SQL; RefreshIndexFolders then
                    // reloads them into the existing instance.
                    library.Entities.ExecuteStoreCommand("UPDATE FolderConfiguration SET MediaKindString = 'music'");
                    folders.RefreshIndexFolders();
                    Assert.Equal(new[] { MediaKind.Music }, folder.ScannedMediaKinds.ToArray());
                });
            }
            finally
            {
                adapter.Close();
            }

            // Without folder management a drive stands for its folders.
            adapter = new TestAdapter(libraryFolder, LibraryFeatures.FileScanner);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    // Without folder management there is no indexed-folder collection at all.
                    Assert.Null(library.IndexedFolders);
                    var drive = library.Entities.Drive.Single();
                    // A lookup still returns an object whose Drive is the row that was passed in,
                    // scanning all three kinds.
                    var device = library.TryGetWatchedFolder(paths.CreateFromFullPath(root, true), drive);
                    Assert.Same(drive, device.Drive);
                    Assert.Equal(new[] { MediaKind.Music, MediaKind.Pictures, MediaKind.Movies }, device.ScannedMediaKinds);
                });
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void StatisticsCountTheFilesOfAFolderAndItsSubfoldersPerMediaKind()
        {
            var root = TestHost.NewFolder();
            var a = Sub(root, "a");
            var b = Sub(root, "b");
            // Files: a picture in a, a picture in a's subfolder, a music file in a, and a picture
            // in a2, a sibling whose name starts with "a".
            var items = new[]
            {
                new TestMediaItem(TestHost.NewFile(a, "1.jpg")),
                new TestMediaItem(TestHost.NewFile(Sub(a, "inner"), "2.jpg")),
                new TestMediaItem(TestHost.NewFile(a, "3.mp3"), MediaKind.Music),
                new TestMediaItem(TestHost.NewFile(Sub(root, "a2"), "4.jpg")),
            };
            var adapter = new TestAdapter(TestHost.NewFolder(), Features);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var folders = library.IndexedFolders;
                    folders.Add(a);
                    folders.Add(b);
                    folders.SaveChanges();
                    library.AddFiles(items);

                    var statistics = folders.First().GetFolderStatistics(library);
                    // For a, the counts are 2 pictures (one of them in the subfolder), 1 music
                    // file, no video and 3 in total; the file in a2 is not counted despite the
                    // shared name prefix.
                    Assert.Equal(new[] { 2, 1, 0, 3 }, new[] { statistics.PictureCount, statistics.MusicCount, statistics.VideoCount, statistics.TotalCount });
                    // The drive-wide list has three entries, with totals 3, 0 and 1.
                    Assert.Equal(new[] { 3, 0, 1 }, folders.GetStatistics(library, folders.First().Drive).Select(s => s.TotalCount));
                });
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void RenamingAFolderOrDriveInTheLibraryMovesTheWatchedFolder()
        {
            var root = TestHost.NewFolder();
            var a = Sub(root, "a");
            var renamed = Path.Combine(root, "c");
            var newDrive = Path.Combine(root, "mnt");
            var libraryFolder = TestHost.NewFolder();
            var adapter = new TestAdapter(libraryFolder, Features);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var folders = library.IndexedFolders;
                    folders.Add(a);
                    folders.SaveChanges();
                    var watched = folders.Single();
                    // ToList loads the rows before matching, so the match on FolderName runs in
                    // memory.
                    var folder = library.Entities.Folder.ToList().Single(f => f.FolderName == watched.FolderName);
                    // Renaming the row and saving moves the watched folder's path to the renamed
                    // location plus Sep.
                    folder.FolderName = LibraryPathHelper.GetLocalFolderNamePart(renamed);
                    library.Save();
                    Assert.Equal(renamed + Sep, watched.FolderPath);

                    // Changing the drive name and saving also updates the watched path.
                    watched.Drive.DriveName = newDrive;
                    library.Save();
                    // The expected path is the new drive name joined directly to the folder's name
                    // part.
                    Assert.Equal(newDrive + LibraryPathHelper.GetLocalFolderNamePart(renamed), watched.FolderPath);
                });
            }
            finally
            {
                adapter.Close();
            }

            // Reopened without drive management, the stored folder still carries the moved path.
            adapter = new TestAdapter(libraryFolder, LibraryFeatures.FileScanner | LibraryFeatures.FolderManagement);
            try
            {
                TestHost.Run(adapter, library => Assert.Equal(newDrive + LibraryPathHelper.GetLocalFolderNamePart(renamed), library.IndexedFolders.Single().FolderPath));
            }
            finally
            {
                adapter.Close();
            }
        }
    }
}
