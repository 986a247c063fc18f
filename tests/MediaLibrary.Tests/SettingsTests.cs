/*
 * Tests how a library's file scanner settings and indexed folders are kept and shared. Each test
 * builds a TestAdapter over a new or reused folder and drives the library through the adapter's
 * properties or TestHost.Run. It then closes the adapter and sometimes reopens the same folder to
 * check what was loaded from the configuration. The sharing tests pair the adapter with a
 * SharedIndexedFolderSettings over adapter.Shared, standing for another installation. They check
 * that changes flow both ways, and that opening either takes the store's newer state or writes the
 * library's own state into it.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Stubs.Services;
    using Xunit;

    public class SettingsTests
    {
        /// <summary>
        /// Extends FolderManagementTests.Features with both synchronizable flags, which turn on
        /// mirroring of folders and of scanner settings to the shared store.
        /// </summary>
        private const LibraryFeatures Synced = FolderManagementTests.Features | LibraryFeatures.SynchronizableFolders | LibraryFeatures.SynchronizableFileScannerSettings;

        /// <summary>
        /// Maps a folder path to the object id the adapter's path mapper assigns it; the shared
        /// store holds folders by these ids, so comparisons with FolderIds go through this helper.
        /// </summary>
        private static MediaObjectId Id(TestAdapter adapter, string folder)
        {
            return adapter.Paths.GetObjectId(new MediaPathFactory().CreateFromFullPath(folder, true));
        }

        [Fact]
        public void ScannerSettingsAreSavedToConfigurationAndLoadedAtOpen()
        {
            var libraryFolder = TestHost.NewFolder();
            // Only the file scanner feature is on here, so nothing is mirrored to a shared store.
            var adapter = new TestAdapter(libraryFolder, LibraryFeatures.FileScanner);
            var changed = 0;
            // Counts change notifications so the test can check that one assignment raises exactly
            // one event.
            adapter.FileScannerSettingsChanged += (s, e) => changed++;
            try
            {
                var initial = adapter.FileScannerSettings;
                // A new library starts with all three small-file size thresholds at zero and
                // Windows libraries left out.
                Assert.Equal(new[] { 0, 0, 0 }, new[] { initial.SmallImageSize, initial.SmallMusicSize, initial.SmallVideoSize });
                Assert.False(initial.IncludeWindowsLibrary);
                adapter.FileScannerSettings = new FileScannerSettings(100, 0, 300, true);
                Assert.Equal(1, changed);
            }
            finally
            {
                adapter.Close();
            }

            // Reopening the same folder must load the values written above from the library's
            // configuration instead of starting from defaults.
            adapter = new TestAdapter(libraryFolder, LibraryFeatures.FileScanner);
            try
            {
                var loaded = adapter.FileScannerSettings;
                Assert.Equal(new[] { 100, 0, 300 }, new[] { loaded.SmallImageSize, loaded.SmallMusicSize, loaded.SmallVideoSize });
                Assert.True(loaded.IncludeWindowsLibrary);
                // The small-file exclusion entries are stored as text: three entries which,
                // ordered by key, read true, false, true.
                Assert.Equal(new[] { "true", "false", "true" }, Configuration.GetEntriesForSmallFileExclusion(adapter).OrderBy(c => c.Key).Select(c => c.Value));
                TestHost.Run(adapter, library =>
                {
                    // The video threshold is kept as its number in text form, "300", not as a
                    // flag.
                    Assert.Equal("300", Configuration.GetEntryForSmallFileExclusion(library.Entities, Configuration.SmallVideoSizeKey).Value);
                    Assert.True(Configuration.GetEntryForIncludeWindowsLibraries(library).ToBoolean());
                });
            }
            finally
            {
                adapter.Close();
            }

            // A library without the FileScanner feature rejects any scanner settings, even
            // all-zero ones, with InvalidOperationException.
            adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.DriveManagement);
            try
            {
                TestHost.Run(adapter, library => Assert.Throws<InvalidOperationException>(() => library.FileScannerSettings = new FileScannerSettings(0, 0, 0, false)));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void WatchedFoldersAndIncludeWindowsLibraryAreSharedBothWays()
        {
            var root = TestHost.NewFolder();
            // Two real subfolders, so the library can index them and their ids can be derived.
            var a = Directory.CreateDirectory(Path.Combine(root, "a")).FullName;
            var b = Directory.CreateDirectory(Path.Combine(root, "b")).FullName;
            var adapter = new TestAdapter(TestHost.NewFolder(), Synced);
            // Another installation's view of the same shared store.
            var other = new SharedIndexedFolderSettings(adapter.Shared);
            // Counts DataChanged on the other view; it must reach 2 after the library saves a
            // folder and changes the Windows-library flag, and stay there later.
            var otherChanged = 0;
            other.DataChanged += (s, e) => otherChanged++;
            try
            {
                TestHost.Run(adapter, library =>
                {
                    library.IndexedFolders.Add(a);
                    library.IndexedFolders.SaveChanges();
                    library.FileScannerSettings = new FileScannerSettings(0, 0, 0, true);
                });
                // Retrieve pulls the store's current state into the other view before its
                // properties are read.
                other.Retrieve();
                Assert.Equal(new[] { Id(adapter, a) }, other.FolderIds);
                Assert.True(other.IncludeWindowsLibrary);
                Assert.Equal(2, otherChanged);

                // The other installation swaps folder a for b; on its next run the library must
                // index only b and keep the flag.
                other.RemoveFolder(Id(adapter, a));
                other.AddFolders(new[] { Id(adapter, b) });
                TestHost.Run(adapter, library =>
                {
                    // Indexed folder paths end with a directory separator, so the expected value
                    // appends one.
                    Assert.Equal(b + Path.DirectorySeparatorChar, library.IndexedFolders.Single().FolderPath);
                    Assert.True(library.FileScannerSettings.IncludeWindowsLibrary);
                    // Four updates reached the store in this test, two from the library and two
                    // from the other view, and the library records "4" as the last shared version
                    // it applied.
                    Assert.Equal("4", Configuration.GetConfiguration(library.Entities, Configuration.LastSharedIndexerSettingsUpdateKey).Value);
                });
                // What was taken from the store is not written back to it.
                Assert.Equal(2, otherChanged);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void AtOpenANewerSharedVersionIsTakenAndAFreshStoreIsSeeded()
        {
            var root = TestHost.NewFolder();
            var libraryFolder = TestHost.NewFolder();
            var adapter = new TestAdapter(libraryFolder, Synced);
            try
            {
                // Another installation wrote the store; this installation's view reads it (as at
                // the host's start) before the library opens.
                var other = new SharedIndexedFolderSettings(adapter.Shared);
                // The other view writes one folder and the Windows-library flag before the library
                // has opened.
                other.AddFolders(new[] { Id(adapter, root) });
                other.IncludeWindowsLibrary = true;
                adapter.Shared.Retrieve();
                TestHost.Run(adapter, library =>
                {
                    // The library opens with exactly the folder the store holds and takes the flag
                    // from it too.
                    Assert.Equal(root + Path.DirectorySeparatorChar, library.IndexedFolders.Single().FolderPath);
                    Assert.True(library.FileScannerSettings.IncludeWindowsLibrary);
                });
            }
            finally
            {
                adapter.Close();
            }

            // A new adapter over the same library folder; once the library has opened, the
            // adapter's shared view holds the library's folder and flag, so opening wrote the
            // library's state into the store.
            adapter = new TestAdapter(libraryFolder, Synced);
            try
            {
                TestHost.Run(adapter, library => Assert.Equal(1, library.IndexedFolders.Count));
                Assert.Equal(new[] { Id(adapter, root) }, adapter.Shared.FolderIds);
                Assert.True(adapter.Shared.IncludeWindowsLibrary);
            }
            finally
            {
                adapter.Close();
            }

            // A library without a file scanner has no scanner settings: it seeds only its folders.
            adapter = new TestAdapter(libraryFolder, LibraryFeatures.FolderManagement | LibraryFeatures.SynchronizableFolders | LibraryFeatures.SynchronizableFileScannerSettings);
            try
            {
                TestHost.Run(adapter, library => Assert.Equal(1, library.IndexedFolders.Count));
                Assert.Equal(new[] { Id(adapter, root) }, adapter.Shared.FolderIds);
                // The flag stays false in the store even though this library folder's
                // configuration was saved with it set to true above.
                Assert.False(adapter.Shared.IncludeWindowsLibrary);
            }
            finally
            {
                adapter.Close();
            }
        }
    }
}
