namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Data.SQLite;
    using System.IO;
    using System.Threading;
    using Ellemex.Framework.SmmContracts;
    using Xunit;

    public class DatabaseTests
    {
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
                var onThread = adapter.Invoke(library => MediaLibrary.ActiveContext == library.Entities && LibraryAdapter.FromThread(Thread.CurrentThread) == adapter);
                Assert.True(onThread);
                Assert.True(loaded.WaitOne(10000));
            }
            finally
            {
                adapter.Close();
            }

            using (var connection = new SQLiteConnection("data source=\"" + Path.Combine(folder, "test.1.db") + "\""))
            {
                connection.Open();
                Assert.Equal(2L, new SQLiteCommand("PRAGMA user_version", connection).ExecuteScalar());
                Assert.Equal("2.0", new SQLiteCommand("SELECT Value FROM Configuration WHERE Key='Database.Version.Version'", connection).ExecuteScalar());
            }
        }
    }
}
