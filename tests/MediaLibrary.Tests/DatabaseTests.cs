/*
 * Tests how a library database is created, served on its own thread, upgraded, refused and reset.
 * Each test works through a TestAdapter on a fresh folder, closes the adapter in a finally block,
 * and then reads the file test.1.db directly with SQLite. Open builds that raw connection, and
 * NewerVersionFolder seeds a file that claims version 2.1. Sample supplies one fixed value per
 * column type for the round-trip test, and UpgradingAdapter keeps the upgrade event it is given.
 * The upgrade test sets the non-public static HighestVersion by reflection, which is process-wide
 * state, and sets it back to null in its finally block.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Stubs.Services;
    using Xunit;

    public class DatabaseTests
    {
        /// <summary>
        /// Checks three things on first access: the file is created, calls run on the adapter's
        /// thread, and the loaded event is raised. It then reopens the same file with no global
        /// metadata service.
        /// </summary>
        [Fact]
        public void FirstAccessCreatesTheDatabaseAtVersion2OnTheAdapterThread()
        {
            var folder = TestHost.NewFolder();
            var adapter = new TestAdapter(folder, LibraryFeatures.FileScanner);
            var loaded = new ManualResetEvent(false);
            adapter.MediaLibraryLoaded += (s, e) => loaded.Set();
            try
            {
                Assert.True(adapter.IsLibraryAvailable);
                // Inside Invoke, the current thread must be the adapter's own. The active context
                // must be this library's entities, and FromThread must map the thread back to this
                // same adapter.
                var onThread = adapter.Invoke(library => MediaLibrary.ActiveContext == library.Entities && LibraryAdapter.FromThread(Thread.CurrentThread) == adapter);
                Assert.True(onThread);
                // The handler was attached before first access, and WaitOne gives the loaded event
                // up to 10000 ms to be raised.
                Assert.True(loaded.WaitOne(10000));
            }
            finally
            {
                adapter.Close();
            }

            // Read through a separate SQLite connection, only after Close.
            using (var connection = Open(folder))
            {
                Assert.Equal(2L, new SQLiteCommand("PRAGMA user_version", connection).ExecuteScalar());
                Assert.Equal("2.0", new SQLiteCommand("SELECT Value FROM Configuration WHERE Key='Database.Version.Version'", connection).ExecuteScalar());
            }

            // The global metadata provider is optional: a library loads without one.
            var paths = new ObjectIdPathMapper();
            // Same folder, so this opens the version 2 file created above. The null in fifth place
            // is the global metadata provider, and paths is shared by this adapter and its
            // thumbnail store.
            adapter = new TestAdapter(folder, LibraryFeatures.FileScanner, "test", paths, null, new SharedIndexedFolderSettings(), new ThumbnailStore(paths));
            try
            {
                Assert.True(adapter.Invoke(library => library.Entities.Configuration.Any()));
            }
            finally
            {
                adapter.Close();
            }
        }

        /// <summary>
        /// Three adapters each get a thread. Then 22 calls through every Invoke and BeginInvoke
        /// overload of adapter 0 and its library must run on that thread with that library. Finally
        /// Close, Shutdown and CloseAll must each unload once and end all three threads.
        /// </summary>
        [Fact]
        public void EveryInvokeRunsOnTheLibraryThreadAndCloseCloseAllShutdownEndIt()
        {
            var adapters = Enumerable.Range(0, 3).Select(i => new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner)).ToArray();
            var unloading = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // Copied per iteration so each handler counts into its own slot. Capturing i would
                // make every handler use its final value, 3, which is out of range.
                var index = i;
                adapters[i].MediaLibraryUnloading += (s, e) => unloading[index]++;
            }
            // Each adapter reports its own library thread from inside Invoke.
            var threads = adapters.Select(a => a.Invoke(l => Thread.CurrentThread)).ToArray();
            var adapter = adapters[0];
            var library = adapter.GetMediaLibrary();
            var ran = new List<bool>();
            // Ten BeginInvoke calls follow, each signalling once, so Wait succeeds only after all
            // of them have run.
            var done = new CountdownEvent(10);
            // ran is appended from the library thread under a lock. An entry is true only if the
            // call ran on adapter 0's thread and received adapter 0's library.
            Action<MediaLibrary> note = l => { lock (ran) ran.Add(Thread.CurrentThread == threads[0] && l == library); };
            Action<MediaLibrary> noteDone = l => { note(l); done.Signal(); };

            adapter.Invoke(() => note(library));
            adapter.Invoke(note);
            adapter.Invoke(1, (l, a) => note(l));
            Assert.Equal(1, adapter.Invoke(l => { note(l); return 1; }));
            // The results check that the arguments reach the delegate: 1 + 1 = 2 and 1 + 2 = 3.
            Assert.Equal(2, adapter.Invoke(1, (l, a) => { note(l); return a + 1; }));
            Assert.Equal(3, adapter.Invoke(1, 2, (l, a, b) => { note(l); return a + b; }));
            library.Invoke(() => note(library));
            library.Invoke(note);
            library.Invoke(1, (l, a) => note(l));
            Assert.Equal(4, library.Invoke(() => { note(library); return 4; }));
            Assert.Equal(5, library.Invoke(l => { note(l); return 5; }));
            // 3 * 2 = 6 shows the argument reached the library overload too.
            Assert.Equal(6, library.Invoke(3, (l, a) => { note(l); return a * 2; }));
            adapter.BeginInvoke(noteDone);
            adapter.BeginInvoke(1, (l, a) => noteDone(l));
            adapter.BeginInvoke(DispatcherPriority.Background, noteDone);
            adapter.BeginInvoke(DispatcherPriority.Background, 1, (l, a) => noteDone(l));
            library.BeginInvoke(() => noteDone(library));
            library.BeginInvoke(noteDone);
            library.BeginInvoke(1, (l, a) => noteDone(l));
            library.BeginInvoke(DispatcherPriority.Background, () => noteDone(library));
            library.BeginInvoke(DispatcherPriority.Background, noteDone);
            library.BeginInvoke(DispatcherPriority.Background, 1, (l, a) => noteDone(l));
            Assert.True(done.Wait(10000));
            // Twelve synchronous and ten asynchronous calls give 22 entries, and every one must be
            // true.
            Assert.Equal(Enumerable.Repeat(true, 22), ran);
            // FromThread maps any adapter's thread, not only the first one's.
            Assert.Same(adapters[1], LibraryAdapter.FromThread(threads[1]));

            adapters[0].Close();
            adapters[1].Shutdown();
            // CloseAll reaches the third adapter, which neither Close nor Shutdown touched. The
            // expected counts of 1, 1, 1 mean adapters 0 and 1 are not unloaded a second time.
            LibraryAdapter.CloseAll();
            Assert.Equal(new[] { 1, 1, 1 }, unloading);
            Assert.All(threads, t => Assert.False(t.IsAlive));
            // Once its adapter has ended, a thread maps to no adapter, and FromThread throws
            // SmmException.
            Assert.Throws<SmmException>(() => LibraryAdapter.FromThread(threads[2]));
        }

        [Fact]
        public void An1_13FileIsUpgradedTo2_0WithItsTagsFoldersAndFaces()
        {
            var folder = TestHost.NewFolder();
            // Setting this non-public static to 1.13 makes the next adapter, opened with features
            // 0, create a version 1.13 file.
            var highestVersion = typeof(MediaLibrary).GetProperty("HighestVersion", BindingFlags.NonPublic | BindingFlags.Static);
            highestVersion.SetValue(null, new Version(1, 13));
            var old = new TestAdapter(folder, 0);
            try
            {
                Assert.True(old.IsLibraryAvailable);
            }
            finally
            {
                old.Close();
                // Set back to null whatever happens, before the upgrading adapter opens the same
                // folder.
                highestVersion.SetValue(null, null);
            }

            using (var connection = Open(folder))
            {
                // Rows in the 1.13 tables: one drive and one folder for the test folder itself,
                // three tag links for files 1 and 2, and one face of file 1 whose FKPerson is 0.
                var command = new SQLiteCommand(
                    "INSERT INTO Drive (PKDrive, DriveName, IsConnected, VolumeId, IsSlowDevice) VALUES (1, @drive, 1, @volume, 0);" +
                    "INSERT INTO Folder (PKFolder, FKDrive, FolderName) VALUES (1, 1, @folder);" +
                    "INSERT INTO FileTag (FKFile, FKTag) VALUES (1, 7), (1, 8), (2, 7);" +
                    "INSERT INTO Face (PKFace, FKFile, FKPerson, Guid, State, Location, FKMatchingFace, MatchingScore) VALUES (1, 1, 0, 'g', 2, '', 0, 0);",
                    connection);
                var drive = LibraryPathHelper.GetLocalDriveNamePart(folder);
                command.Parameters.AddWithValue("drive", drive);
                // The volume id is that of the real drive holding folder, so the drive row matches
                // this machine.
                command.Parameters.AddWithValue("volume", VolumeDescriptor.TryFromDriveName(drive).Serialize());
                command.Parameters.AddWithValue("folder", LibraryPathHelper.GetLocalFolderNamePart(folder));
                command.ExecuteNonQuery();
            }

            var adapter = new UpgradingAdapter(folder);
            try
            {
                // All reads run on the library thread and are copied into an anonymous object
                // before Invoke returns.
                var result = adapter.Invoke(library => new
                {
                    TagsOfFile1 = FileTag2.GetAllTagKeysOfFile(library.Entities, 1),
                    FilesOfTag7 = FileTag2.GetAllFileKeysOfTag(library.Entities, 7),
                    library.Entities.Folder.Single().MediaObjectFolderId,
                    Person = library.Entities.Person.Single(p => p.PKPerson == library.Entities.Face.FirstOrDefault().FKPerson).PersonName,
                });
                Assert.Equal(new Version(1, 13), adapter.Upgrading.OldVersion);
                Assert.Equal(new Version(2, 0), adapter.Upgrading.NewVersion);
                // Tags 7 and 8 of file 1, and files 1 and 2 of tag 7, come from the three FileTag
                // rows inserted above, now read through FileTag2.
                Assert.Equal(new[] { 7, 8 }, result.TagsOfFile1);
                Assert.Equal(new[] { 1, 2 }, result.FilesOfTag7);
                // The upgrade gives the folder row the id that this adapter's own path mapper
                // holds for the test folder's URI.
                Assert.Equal(adapter.Paths.GetObjectId(new MediaPath(new Uri(folder), true)).FolderId, result.MediaObjectFolderId);
                // After the upgrade, the first face's FKPerson must match exactly one person row,
                // and that person's name is empty.
                Assert.Equal(string.Empty, result.Person);
            }
            finally
            {
                adapter.Close();
            }

            using (var connection = Open(folder))
            {
                Assert.Equal("2.0", new SQLiteCommand("SELECT Value FROM Configuration WHERE Key='Database.Version.Version'", connection).ExecuteScalar());
                // The old FileTag table no longer exists in sqlite_master.
                Assert.Equal(0L, new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE name='FileTag'", connection).ExecuteScalar());
            }
        }

        [Fact]
        public void AFileOfAnUnknownVersionIsRefusedAndKept()
        {
            var folder = NewerVersionFolder();
            var adapter = new TestAdapter(folder, LibraryFeatures.FileScanner);
            try
            {
                // The 2.1 file is not opened. The library is neither available nor loaded, and the
                // exception names 2.0 as required and 2.1 as found.
                Assert.False(adapter.IsLibraryAvailable);
                Assert.False(adapter.IsMediaLibraryLoaded);
                Assert.Equal(new Version(2, 0), adapter.InvalidDatabaseException.RequiredVersion);
                Assert.Equal(new Version(2, 1), adapter.InvalidDatabaseException.CurrentVersion);
            }
            finally
            {
                adapter.Close();
            }

            // A refused file is not moved aside to test.1.bk.
            Assert.False(System.IO.File.Exists(Path.Combine(folder, "test.1.bk")));
            using (var connection = Open(folder))
            {
                // The file still holds its single row with 2.1, so nothing was written to it.
                Assert.Equal("2.1", new SQLiteCommand("SELECT Value FROM Configuration", connection).ExecuteScalar());
            }
        }

        [Fact]
        public void AFileThatIsNoDatabaseIsMovedAsideAndTheSameAdapterOpensAFreshOne()
        {
            var folder = TestHost.NewFolder();
            // The database's file name is given content that is not a SQLite database.
            TestHost.NewFile(folder, "test.1.db", "no database");
            var adapter = new TestAdapter(folder, LibraryFeatures.FileScanner);
            var resets = new List<object>();
            // The handler is added on the application's UI thread to a new Window. Each
            // DatabaseResetOnError event that reaches it records its source.
            TestHost.Application.Dispatcher.Invoke(() => new Window().AddHandler(DatabaseErrorEvents.DatabaseResetOnErrorEvent, new EventHandler<RoutedEventArgs>((s, e) => resets.Add(e.Source))));
            try
            {
                Assert.True(adapter.IsLibraryAvailable);
                Assert.Equal(0, adapter.Invoke(library => library.Entities.File.Count()));
                // A round trip to the UI dispatcher before the resets list is checked.
                TestHost.Application.Dispatcher.Invoke(() => { });
                // Exactly one reset was reported, and its source is this adapter.
                Assert.Equal(new object[] { adapter }, resets);
                // The unreadable bytes survive unchanged in test.1.bk, while the adapter goes on
                // with a fresh, empty database.
                Assert.Equal("no database", System.IO.File.ReadAllText(Path.Combine(folder, "test.1.bk")));
            }
            finally
            {
                adapter.Close();
                // The Window created above may have become the application's main window, so
                // MainWindow is cleared on the UI thread.
                TestHost.Application.Dispatcher.Invoke(() => TestHost.Application.MainWindow = null);
            }

            using (var connection = Open(folder))
            {
                Assert.Equal("2.0", new SQLiteCommand("SELECT Value FROM Configuration WHERE Key='Database.Version.Version'", connection).ExecuteScalar());
            }
        }

        /// <summary>
        /// Adds one row to every entity set, saves it, reloads it by key, and compares each non-key
        /// property. Every mismatch or error is collected so that one run reports them all.
        /// </summary>
        [Fact]
        public void EveryEntitySetSavesAnAddedRowAndReadsItBack()
        {
            var adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner);
            try
            {
                var failures = adapter.Invoke(library =>
                {
                    var entities = library.Entities;
                    // Every entity set of the conceptual container named Entities, except
                    // FileGroupedByMediaKindView, which is excluded by name.
                    var sets = entities.MetadataWorkspace.GetEntityContainer("Entities", DataSpace.CSpace).BaseEntitySets.Where(s => s.Name != "FileGroupedByMediaKindView");
                    var failed = new List<string>();
                    foreach (var set in sets)
                    {
                        // Each element type is found as a class of the same name in MediaLibrary's
                        // assembly and namespace.
                        var type = typeof(MediaLibrary).Assembly.GetType(typeof(MediaLibrary).Namespace + "." + set.ElementType.Name);
                        // Key members are left out, and each remaining EDM property is matched to
                        // a CLR property, public or not.
                        var properties = set.ElementType.Members.OfType<EdmProperty>().Where(p => !set.ElementType.KeyMembers.Contains(p.Name))
                            .Select(p => type.GetProperty(p.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)).ToList();
                        // true lets Activator use a non-public parameterless constructor.
                        var row = Activator.CreateInstance(type, true);
                        properties.ForEach(p => p.SetValue(row, Sample(p.PropertyType)));
                        try
                        {
                            entities.AddObject(set.Name, row);
                            library.Save();
                            var key = entities.CreateEntityKey(set.Name, row);
                            // Detached before GetObjectByKey so the row is loaded from the
                            // database rather than handed back from the context.
                            entities.Detach(row);
                            var read = entities.GetObjectByKey(key);
                            // A fresh Sample call gives the expected value, since Sample is
                            // deterministic. StructuralEqualityComparer compares byte arrays
                            // element by element.
                            failed.AddRange(properties.Where(p => !StructuralComparisons.StructuralEqualityComparer.Equals(Sample(p.PropertyType), p.GetValue(read))).Select(p => set.Name + "." + p.Name));
                        }
                        catch (Exception ex)
                        {
                            // The error is recorded and the loop moves on to the next set.
                            failed.Add(set.Name + ": " + ex.GetBaseException().Message);
                        }
                    }
                    return failed;
                });
                Assert.Empty(failures);
            }
            finally
            {
                adapter.Close();
            }
        }

        /// <summary>
        /// Returns one fixed, non-null value for a property type. A nullable type uses its
        /// underlying type, so int? gets 3 like int. Types not listed, such as long or double, get
        /// 3 through Convert.ChangeType, which throws for a type that cannot take an Int32.
        /// </summary>
        static object Sample(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
            {
                return "s";
            }
            if (type == typeof(byte[]))
            {
                return new byte[] { 1, 2 };
            }
            if (type == typeof(DateTime))
            {
                return new DateTime(2020, 1, 2, 3, 4, 5);
            }
            if (type == typeof(bool))
            {
                return true;
            }
            if (type == typeof(Guid))
            {
                return new Guid(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11);
            }
            return Convert.ChangeType(3, type);
        }

        /// <summary>A new folder holding a library file of version 2.1, newer than the library knows.</summary>
        internal static string NewerVersionFolder()
        {
            var folder = TestHost.NewFolder();
            using (var connection = Open(folder))
            {
                // Only the Configuration table and user_version 2 are written. The version text
                // 2.1 is higher than the 2.0 the library expects.
                new SQLiteCommand("CREATE TABLE Configuration (PKConfiguration integer PRIMARY KEY, Key nvarchar NOT NULL, Value nvarchar); INSERT INTO Configuration (Key, Value) VALUES ('Database.Version.Version', '2.1'); PRAGMA user_version = 2;", connection).ExecuteNonQuery();
            }

            return folder;
        }

        static SQLiteConnection Open(string folder)
        {
            // The path is quoted inside the connection string. Every test reads the same file
            // name, test.1.db.
            var connection = new SQLiteConnection("data source=\"" + Path.Combine(folder, "test.1.db") + "\"");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A host's adapter that notes the upgrade it is told of.
        /// </summary>
        sealed class UpgradingAdapter : LibraryAdapter
        {
            /// <summary>
            /// One ObjectIdPathMapper is handed both to the base and to Paths, so the test can ask
            /// the same mapper for folder ids.
            /// </summary>
            public UpgradingAdapter(string folder)
                : this(folder, new ObjectIdPathMapper())
            {
            }

            UpgradingAdapter(string folder, ObjectIdPathMapper paths)
                : base("test", false, LibraryFeatures.FileScanner, new SimpleIpc(folder), new GlobalMetadataService(paths), new ThumbnailStore(paths), paths, new SharedIndexedFolderSettings())
            {
                GC.KeepAlive(TestHost.Application);
                LibraryFolder = folder;
                Paths = paths;
            }

            public ObjectIdPathMapper Paths { get; private set; }

            public MediaLibraryUpgradingEvent Upgrading { get; private set; }

            public override bool ReportImmediately
            {
                get { return true; }
            }

            /// <summary>
            /// Keeps the upgrade event so the test can read its old and new versions once Invoke
            /// has returned.
            /// </summary>
            protected override void OnMediaLibraryUpgrading(MediaLibraryUpgradingEvent upgradingArgument)
            {
                Upgrading = upgradingArgument;
            }
        }
    }
}
