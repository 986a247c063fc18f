/*
 * Tests the library's raw SQL entry points and its detection and reporting of disk-full and
 * corrupt-database errors. Also covered are the retry of saves while the database is locked, the
 * session log and its cleanup, the database-reset routed event, and the fallbacks of Windows-only
 * helpers. Most tests open a TestAdapter over a new folder, run work on the library's dispatcher
 * thread with Invoke or BeginInvoke, and close it in finally. Static events such as
 * DiskFullHandler.DiskFull and LibraryAdapter.DatabaseCorrupt are subscribed and removed in
 * finally, since they outlive one test. Log checks read lines back through ThreadTests.LogLines by
 * a unique marker.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmContracts;
    using Xunit;

    public class SqlAndErrorTests
    {
        [Fact]
        public void RunSqlCommandCommitsAllOrNothingAndQuerySqlCommandJoinsFields()
        {
            // A random table name that cannot exist, so the second batch fails and its error can
            // be found in the log by that name.
            var missing = "J1Missing" + Guid.NewGuid().ToString("N");
            var adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner);
            try
            {
                var rows = adapter.Invoke(library =>
                {
                    // The first batch succeeds as a whole: the table plus rows 1 and 2, with row 2
                    // holding a NULL name.
                    library.RunSqlCommand(new[] { "CREATE TABLE J1 (Id INTEGER, Name TEXT)", "INSERT INTO J1 VALUES (1, 'a')", "INSERT INTO J1 VALUES (2, NULL)" });
                    // The failing second command takes the first one back with it.
                    library.RunSqlCommand(new[] { "INSERT INTO J1 VALUES (3, 'c')", "INSERT INTO " + missing + " VALUES (1)" });
                    // A null batch is accepted and changes nothing, as the count below shows.
                    library.RunSqlCommand(null);
                    // Each query returns one string per row with fields joined by '|' and NULL as
                    // empty: (1,'a') gives "1|a", (2,NULL) gives "2|", and the count gives "2"
                    // because row 3 was rolled back.
                    return library.QuerySqlCommand(new[] { "SELECT Id, Name FROM J1 ORDER BY Id", "SELECT COUNT(*) FROM J1" });
                });
                Assert.Equal(new[] { "1|a", "2|", "2" }, rows);
                // The failure is not thrown to the caller; the SQLite message naming the missing
                // table is logged instead.
                Assert.NotEmpty(ThreadTests.LogLines("no such table: " + missing));
                // A null query list gives an empty result rather than an error.
                Assert.Empty(adapter.Invoke(library => library.QuerySqlCommand(null)));

                // The model's own queries still run on the connection the commands used.
                Assert.True(adapter.Invoke(library => library.Entities.Configuration.Any()));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void DiskFullIsFoundInTheExceptionChainAndReported()
        {
            var reported = new System.Collections.Generic.List<string>();
            EventHandler<DiskFullEventArgs> onFull = (s, e) => reported.Add(e.Path);
            DiskFullHandler.DiskFull += onFull;
            try
            {
                IOException full = null;
                try
                {
                    // On Unix-like systems every write to /dev/full fails for lack of space, which
                    // yields a genuine disk-full IOException to nest below.
                    System.IO.File.WriteAllText("/dev/full", "x");
                }
                catch (IOException ex)
                {
                    full = ex;
                }

                // The disk-full IOException sits two levels down the InnerException chain and is
                // still found, so "/data/a" is reported.
                new InvalidOperationException("outer", new Exception("inner", full)).HandleIfDiskFullException("/data/a");
                // A plain IOException with no disk-full cause reports nothing.
                new IOException("denied").HandleIfDiskFullException("/data/b");
                // For a COMException the outcome rests on its error code: this code is counted as
                // disk full and the next one is not.
                new COMException("medium full", unchecked((int)0x80030070)).HandleIfDiskFullException("/data/c");
                new COMException("other", unchecked((int)0x80070005)).HandleIfDiskFullException("/data/d");
                Assert.Equal(new[] { "/data/a", "/data/c" }, reported);
                // FindException walks the inner exceptions and returns the matching instance
                // itself, not a new one.
                Assert.Same(full, new Exception("a", new Exception("b", full)).FindException<IOException>());
                // On a null exception it returns null instead of throwing.
                Assert.Null(((Exception)null).FindException<IOException>());
            }
            finally
            {
                DiskFullHandler.DiskFull -= onFull;
            }
        }

        [Fact]
        public void ErrorsOnTheDatabaseThreadReportCorruptionAndAFullDatabase()
        {
            // A library of a newer version is refused before the good one opens.
            var refusedAdapter = new TestAdapter(DatabaseTests.NewerVersionFolder(), LibraryFeatures.FileScanner);
            Assert.False(refusedAdapter.IsLibraryAvailable);
            refusedAdapter.Close();

            var folder = TestHost.NewFolder();
            // The database file the adapter uses for this folder; the disk-full report must name
            // this path.
            var database = Path.Combine(folder, "test.1.db");
            var adapter = new TestAdapter(folder, LibraryFeatures.FileScanner);
            object corruptSender = null;
            Exception corrupt = null;
            string fullPath = null;
            EventHandler<DispatcherUnhandledExceptionEventArgs> onCorrupt = (s, e) =>
            {
                corruptSender = s;
                corrupt = e.Exception;
            };
            EventHandler<DiskFullEventArgs> onFull = (s, e) => fullPath = e.Path;
            LibraryAdapter.DatabaseCorrupt += onCorrupt;
            DiskFullHandler.DiskFull += onFull;
            try
            {
                // Errors are raised on the library's own dispatcher, so the test takes it from the
                // library thread and posts the throws there.
                var dispatcher = adapter.Invoke(library => library.Dispatcher);
                // The host's last resort, as a WPF host would have (the library leaves other errors unhandled).
                dispatcher.UnhandledException += (s, e) => e.Handled = true;

                // A DataException thrown on the dispatcher counts as corruption: DatabaseCorrupt
                // fires with the adapter as sender and carries the original exception.
                dispatcher.BeginInvoke(new Action(() => { throw new DataException("j1 corrupt"); }));
                // An empty Invoke queues behind the posted action, so when it returns the throw
                // and its handling have already run.
                adapter.Invoke(library => { });
                Assert.Same(adapter, corruptSender);
                Assert.Equal("j1 corrupt", corrupt.Message);
                Assert.Null(fullPath);

                // A SQLite Full error is reported as disk full with this library's database path,
                // and the thread still answers the next query.
                dispatcher.BeginInvoke(new Action(() => { throw new SQLiteException(SQLiteErrorCode.Full, "j1 full"); }));
                Assert.True(adapter.Invoke(library => library.Entities.Configuration.Any()));
                Assert.Equal(database, fullPath);
                // Other SQLite codes, such as Busy, are not counted as disk full.
                Assert.False(new SQLiteException(SQLiteErrorCode.Busy, "j1 busy").IsDiskFullException().IsDiskFull);
            }
            finally
            {
                LibraryAdapter.DatabaseCorrupt -= onCorrupt;
                DiskFullHandler.DiskFull -= onFull;
                adapter.Close();
            }

            // A closed library no longer claims SQLite errors.
            Assert.NotEqual(database, new SQLiteException(SQLiteErrorCode.Full, "j1 full").IsDiskFullException().Path);
        }

        [Fact]
        public void SaveIsRetriedWhileAnotherConnectionHoldsTheDatabase()
        {
            var folder = TestHost.NewFolder();
            var adapter = new TestAdapter(folder, LibraryFeatures.FileScanner);
            try
            {
                // The busy wait of one attempt is shortened to a second, so the retry loop of Save is reached quickly.
                adapter.Invoke(library => ((SQLiteConnection)((System.Data.Entity.Core.EntityClient.EntityConnection)library.Entities.Connection).StoreConnection).DefaultTimeout = 1);
                // A second connection to the same file; its open transaction must hold the
                // database, as the check below shows the save still unfinished 2.5 seconds later,
                // past the one-second busy wait.
                using (var other = new SQLiteConnection("data source=\"" + Path.Combine(folder, "test.1.db") + "\""))
                {
                    other.Open();
                    var transaction = other.BeginTransaction();
                    // BeginInvoke lets the save run on the library thread while this thread keeps
                    // the transaction open and later commits it.
                    var save = adapter.BeginInvoke(library =>
                    {
                        library.Entities.AddToTag(Tag.CreateTag("busy", TagTypeValue.UserTag));
                        library.Save();
                    });
                    Thread.Sleep(2500);
                    Assert.NotEqual(DispatcherOperationStatus.Completed, save.Status);
                    // Committing releases the database; the retry loop in Save then stores the
                    // tag, which is found exactly once below.
                    transaction.Commit();
                }

                Assert.Equal(1, adapter.Invoke(library => library.Entities.Tag.Count(tag => tag.TagName == "busy")));

                // A save that fails for another reason reports nothing; the save that stores the
                // change reports it.
                var added = new List<string>();
                adapter.TagsChanged += (s, e) => added.AddRange(e.Added.Select(t => t.TagName));
                // A SavingChanges handler that throws stands for a save failure that has nothing
                // to do with locking.
                EventHandler failing = (s, e) => { throw new InvalidOperationException("mapping"); };
                TestHost.Run(adapter, library =>
                {
                    library.Entities.SavingChanges += failing;
                    library.Entities.AddToTag(Tag.CreateTag("later", TagTypeValue.UserTag));
                    // This save fails inside SavingChanges without throwing out of Save, and no
                    // added tag is reported.
                    library.Save();
                    Assert.Empty(added);
                    library.Entities.SavingChanges -= failing;
                    // With the handler removed, the pending tag is stored and reported, so "later"
                    // shows up exactly once.
                    library.Save();
                });
                Assert.Equal(new[] { "later" }, added);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void SessionLogTakesTracesMessagesAndInformation()
        {
            // The log belongs to the host's application (Instance needs one).
            GC.KeepAlive(TestHost.Application);
            // A unique marker lets LogLines pick out only this test's lines from a shared log.
            var marker = Guid.NewGuid().ToString("N");
            var log = MHStackTrace.Instance;
            log.TraceMessage("j1 message {0} {1}", marker, 5);
            log.TraceInformation("j1 information " + marker, "j1 stack " + marker);
            log.Trace(new IOException("j1 trace " + marker));
            // A null exception writes nothing: the four lines come from the three calls above, the
            // information call taking two, with its stack text on an unstamped line of its own.
            log.Trace(null);

            var lines = ThreadTests.LogLines(marker);
            // Every stamped line starts with date and time to the second; messages follow " => ",
            // while information and traces follow two tabs.
            var stamp = @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d";
            Assert.Equal(4, lines.Length);
            Assert.Matches(stamp + " => j1 message " + marker + " 5$", lines[0]);
            Assert.Matches(stamp + "\t\tj1 information " + marker + "$", lines[1]);
            Assert.Equal("j1 stack " + marker, lines[2]);
            Assert.Matches(stamp + "\t\tj1 trace " + marker + "$", lines[3]);

            // With the dialog switched on, types outside the ignored list are escalated after logging.
            MHStackTrace.ShowStackTraceDialog = true;
            try
            {
                // UnauthorizedAccessException is in the ignored list, so it is only logged.
                log.Trace(new UnauthorizedAccessException("j1 ignored " + marker));
                // NullReferenceException is not, so Trace logs it and then throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => log.Trace(new NullReferenceException("j1 escalated " + marker)));
            }
            finally
            {
                MHStackTrace.ShowStackTraceDialog = false;
            }

            // Both exceptions from the dialog section were logged, so the marker's lines grow from
            // four to six.
            Assert.Equal(6, ThreadTests.LogLines(marker).Length);
        }

        [Fact]
        public void OldLogsAreRemovedOnceTheMarkerIsFifteenDaysOld()
        {
            // The trailing separator lets the marker path be formed by plain concatenation.
            var folder = TestHost.NewFolder() + Path.DirectorySeparatorChar;
            var marker = folder + "LogName.log";
            GC.KeepAlive(TestHost.Application);
            var log = MHStackTrace.Instance;

            // In a folder without the marker file, DeleteOldLog creates it.
            log.DeleteOldLog(folder);
            Assert.True(System.IO.File.Exists(marker));

            var old = Age(TestHost.NewFile(folder, "old.log"), 20);
            var recent = Age(TestHost.NewFile(folder, "recent.log"), 14);
            // The marker is new, so even the 20-day-old log survives this call.
            log.DeleteOldLog(folder);
            Assert.True(System.IO.File.Exists(old));

            // With the marker 16 days old, the next call deletes the 20-day-old log, keeps the
            // 14-day-old one and renews the marker's creation time.
            Age(marker, 16);
            log.DeleteOldLog(folder);
            Assert.False(System.IO.File.Exists(old));
            Assert.True(System.IO.File.Exists(recent));
            Assert.True(DateTime.Now - System.IO.File.GetCreationTime(marker) < TimeSpan.FromDays(1));
        }

        [Fact]
        public void ResetOnErrorIsRaisedOnTheHostsMainWindow()
        {
            var app = TestHost.Application;
            var raised = new ManualResetEvent(false);
            object source = null;
            Thread raisedOn = null;
            Window previous = null;
            app.Dispatcher.Invoke(() =>
            {
                // Application.MainWindow and new windows belong to the dispatcher's thread, so the
                // old main window is saved and replaced there.
                previous = app.MainWindow;
                app.MainWindow = new Window();
                app.MainWindow.AddHandler(DatabaseErrorEvents.DatabaseResetOnErrorEvent, new EventHandler<RoutedEventArgs>((s, e) =>
                {
                    source = e.Source;
                    raisedOn = Thread.CurrentThread;
                    raised.Set();
                }));
            });
            try
            {
                var sender = new object();
                // Called from the test thread, the event must still reach the handler on the
                // application's dispatcher thread, with the given sender as Source.
                DatabaseErrorEvents.ReportDatabaseResetOnError(sender);
                // The event arrives asynchronously, so the test waits up to ten seconds for it.
                Assert.True(raised.WaitOne(10000));
                Assert.Same(sender, source);
                Assert.Same(app.Dispatcher.Thread, raisedOn);
            }
            finally
            {
                // Restores the previous main window so later tests find the host unchanged.
                app.Dispatcher.Invoke(() => app.MainWindow = previous);
            }
        }

        [Fact]
        public void WindowsOnlyHelpersEndInTheirFallbacks()
        {
            var folder = Path.Combine(TestHost.NewFolder(), "Holiday 2020");
            Directory.CreateDirectory(folder);
            var file = TestHost.NewFile(folder, "a.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement);
            try
            {
                // The shell's localized name of the folder becomes the file's event name.
                var eventName = adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(file) }).Single().EventName);
                Assert.Equal("Holiday 2020", eventName);

                // Without Windows libraries the helper reports no support, null library folders
                // and an empty folder list.
                Assert.False(WindowsLibraryHelper.AreLibrariesSupported);
                Assert.Null(WindowsLibraryHelper.AllLibraryFolders);
                Assert.Null(WindowsLibraryHelper.LibrariesKnownFolder);
                Assert.Empty(WindowsLibraryHelper.WindowsLibraryFolders);
                var count = adapter.Invoke(library =>
                {
                    // AddWindowsLibraries runs without error when there are no libraries, and one
                    // indexed folder is expected afterwards.
                    library.IndexedFolders.AddWindowsLibraries();
                    return library.IndexedFolders.Count;
                });
                Assert.Equal(1, count);
            }
            finally
            {
                adapter.Close();
            }
        }

        /// <summary>
        /// Backdates both the creation time and the write time by the given number of days, and
        /// returns the path so calls can be chained.
        /// </summary>
        private static string Age(string path, int days)
        {
            System.IO.File.SetCreationTime(path, DateTime.Now.AddDays(-days));
            // Mono reports the older of the change and write times as the creation time.
            System.IO.File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
            return path;
        }
    }
}
