/*
 * Checks how library edits reach the metadata service. A music file and a picture are edited and
 * flagged, the test waits until no file has either write-back flag, and then it reads what the
 * service stores. Further cases cover: write-back of flags a reopened library finds; immediate
 * write-back through WriteBackMetadataTask; a host that keeps running when a library closes right
 * after opening; changes the adapter writes or deletes being recorded as the library's own;
 * copying old thumbnails into the new store; and resetting thumbnails when the service's
 * corruption count changes. Every adapter is closed in a finally block, so a failed assertion
 * still shuts the library down.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Xunit;

    public class WriteBackTests
    {
        const LibraryFeatures Features = LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement;

        static void WaitFor(Func<bool> done)
        {
            // Polls every 50 ms and fails after 20 seconds.
            var until = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>The properties the service keeps for the file (its file is not read for this).</summary>
        static IPropertyContainer Stored(TestAdapter adapter, string path)
        {
            return adapter.Metadata.GetMetadata(new MediaPath(new Uri(path)), null, DateTime.MinValue, GmdsUpdate.Lazy).GeneralMetadata;
        }

        static object Value(IPropertyContainer stored, PredefinedPropertyKey key)
        {
            return stored.TryGetObject(PropertyKeyFactory.Create(key));
        }

        static bool AllWrittenBack(TestAdapter adapter)
        {
            // True when no file has MetadataNeedWriteBack or MetadataWritingBack set; ToList loads
            // the files before the bit test.
            return adapter.Invoke(library => library.Entities.File.ToList().All(f => (f.State & (FileStates.MetadataNeedWriteBack | FileStates.MetadataWritingBack)) == 0));
        }

        /// <summary>Edits a music file (title, rating, GPS, a tag) and a picture (title, tags, no GPS) and flags both.</summary>
        static void Edit(MediaLibrary library)
        {
            // Single holds because Open adds exactly one .mp3 and one .jpg.
            var music = library.Entities.File.Single(f => f.Extension == ".mp3");
            var picture = library.Entities.File.Single(f => f.Extension == ".jpg");
            music.Title = "Song";
            music.Rating = 4;
            // A negative latitude is stored as reference "S" with 1.5, as AssertStored expects.
            music.Latitude = -1.5;
            music.Longitude = 2.25;
            picture.Title = "Pic";
            // Tagging the picture first gives a tag the music file's key, stored before the music file's own entry,
            // and leaves a gap between the music file's tag keys (sea, then rock).
            Tag.UpdateOneFileTag(library, picture, new[] { "sea", "sky" }, TagTypeValue.UserTag, StartWriteBack.No);
            Tag.UpdateOneFileTag(library, music, new[] { "rock", "sea" }, TagTypeValue.UserTag, StartWriteBack.No);
            // UpdateOneFileTag above was told not to start a write-back; these flags mark both
            // files for one.
            music.IsMetadataNeededWriteBack = true;
            picture.IsMetadataNeededWriteBack = true;
        }

        static void AssertStored(TestAdapter adapter, string music, string picture)
        {
            var stored = Stored(adapter, music);
            Assert.Equal("Song", Value(stored, PredefinedPropertyKey.TITLE));
            Assert.Equal(4.0, Value(stored, PredefinedPropertyKey.RATING));
            // The music tags come back joined by "; " in key order, sea before rock.
            Assert.Equal("sea; rock", Value(stored, PredefinedPropertyKey.General_Tags));
            Assert.Equal("S", Value(stored, PredefinedPropertyKey.GPS_LatitudeRef));
            Assert.Equal(1.5, Value(stored, PredefinedPropertyKey.GPS_Latitude));
            Assert.Equal("E", Value(stored, PredefinedPropertyKey.GPS_LongitudeRef));
            Assert.Equal(2.25, Value(stored, PredefinedPropertyKey.GPS_Longitude));
            stored = Stored(adapter, picture);
            Assert.Equal("Pic", Value(stored, PredefinedPropertyKey.TITLE));
            // Tags are written for music and video only; a file without GPS loses the stored one.
            Assert.Null(Value(stored, PredefinedPropertyKey.General_Tags));
            Assert.Null(Value(stored, PredefinedPropertyKey.GPS_Latitude));
        }

        static TestAdapter Open(string library, string folder, out string music, out string picture)
        {
            var adapter = new TestAdapter(library, Features);
            var m = music = TestHost.NewFile(folder, "m.mp3");
            var p = picture = TestHost.NewFile(folder, "p.jpg");
            // ToList enumerates what AddFiles returns while still inside the Invoke.
            adapter.Invoke(l => l.AddFiles(new[] { new TestMediaItem(m, MediaKind.Music), new TestMediaItem(p) }).ToList());
            // Gives the picture a stored GPS value for the write-back to remove.
            StoreGps(adapter, p);
            return adapter;
        }

        /// <summary>The picture had GPS in the service before.</summary>
        static void StoreGps(TestAdapter adapter, string picture)
        {
            var gps = new PropertyContainer();
            gps.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.GPS_Latitude), 7);
            // Stored under the picture's object id from the adapter's path mapper, the one its
            // metadata service also uses.
            adapter.Metadata.StoreMetadata(adapter.Paths.GetObjectId(new MediaPath(new Uri(picture))), gps, DateTime.UtcNow, GmdpStoreOptions.All);
        }

        [Fact]
        public void SaveAndStartWriteBackStoresTheEditsAndClearsTheFlags()
        {
            string music, picture;
            var adapter = Open(TestHost.NewFolder(), TestHost.NewFolder(), out music, out picture);
            try
            {
                adapter.Invoke(library =>
                {
                    Edit(library);
                    // Saves, then the test waits for the flags to clear before reading the
                    // service.
                    library.SaveAndStartWriteBack(StartWriteBack.HighPriority);
                });
                WaitFor(() => AllWrittenBack(adapter));
                AssertStored(adapter, music, picture);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void FilesStillFlaggedAtLoadAreWrittenBack()
        {
            string music, picture;
            var folder = TestHost.NewFolder();
            var adapter = Open(folder, TestHost.NewFolder(), out music, out picture);
            adapter.Invoke(library =>
            {
                Edit(library);
                // Only Save here, so the flags remain in the saved library for the reopened one to
                // find.
                library.Save();
            });
            adapter.Close();
            adapter = new TestAdapter(folder, Features);
            try
            {
                // The new adapter builds its own metadata service; the picture's GPS is stored in
                // it again before IsLibraryAvailable is checked.
                StoreGps(adapter, picture);
                Assert.True(adapter.IsLibraryAvailable);
                WaitFor(() => AllWrittenBack(adapter));
                AssertStored(adapter, music, picture);
            }
            finally
            {
                adapter.Close();
            }
        }

        /// <summary>Host work on the library's thread at Background priority, repeated until the library unloads.</summary>
        static void KeepBusy(Dispatcher dispatcher, WaitHandle unloading)
        {
            // Stops reposting once unloading is set; until then the dispatcher always has
            // Background work queued.
            if (!unloading.WaitOne(0))
            {
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => KeepBusy(dispatcher, unloading)));
            }
        }

        [Fact]
        public void ClosingRightAfterOpeningWithFilesFlaggedLeavesTheHostRunning()
        {
            var folder = TestHost.NewFolder();
            var media = TestHost.NewFolder();
            var adapter = new TestAdapter(folder, Features);
            adapter.Invoke(library =>
            {
                var files = library.AddFiles(new[] { "a.jpg", "b.jpg", "c.jpg" }.Select(name => new TestMediaItem(TestHost.NewFile(media, name)))).ToList();
                // Sets the raw flag bit on each file, then saves without reporting.
                files.ForEach(file => file.State |= FileStates.MetadataNeedWriteBack);
                library.SaveNotReport();
            });
            adapter.Close();
            for (int i = 0; i < 3; i++)
            {
                // The write-back scan queued on opening waits behind the host's work and runs when
                // the host waits for the library's thread to idle while it unloads, after the task
                // scheduler is shut down.
                var unloading = new ManualResetEvent(false);
                Dispatcher dispatcher = null;
                adapter = new TestAdapter(folder, Features);
                // Captures the library thread's dispatcher from inside Invoke and starts the busy
                // loop there.
                adapter.Invoke(() => KeepBusy(dispatcher = Dispatcher.CurrentDispatcher, unloading));
                adapter.MediaLibraryUnloading += (s, e) =>
                {
                    // Setting unloading first stops KeepBusy, so the queue can drain down to
                    // SystemIdle, the lowest priority. The item posted there runs only if the
                    // thread is still processing.
                    unloading.Set();
                    var idle = new ManualResetEvent(false);
                    dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() => idle.Set()));
                    // Fails if the idle item has not run within 10 s.
                    Assert.True(idle.WaitOne(10000), "the library's thread died");
                };
                Assert.True(adapter.IsLibraryAvailable);
                adapter.Close();
            }

            adapter = new TestAdapter(folder, Features);
            try
            {
                // After three such closes the library still opens with its three files.
                Assert.Equal(3, adapter.Invoke(library => library.Entities.File.Count()));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void StartTaskImmediatelyStoresAtOnce()
        {
            string music, picture;
            var adapter = Open(TestHost.NewFolder(), TestHost.NewFolder(), out music, out picture);
            try
            {
                adapter.Invoke(library =>
                {
                    Edit(library);
                    library.Save();
                    foreach (var file in library.Entities.File.ToList())
                    {
                        // Runs each file's write-back in turn. AssertStored right after Invoke
                        // returns expects the results to be stored already, with no waiting.
                        WriteBackMetadataTask.StartTaskImmediately(library, file);
                    }
                });
                AssertStored(adapter, music, picture);
                Assert.True(AllWrittenBack(adapter));
                // The rows in the database hold neither flag either.
                Assert.All(adapter.Invoke(library => library.Entities.ExecuteStoreQuery<long>("SELECT State FROM File").ToList()),
                    state => Assert.Equal(0, state & (long)(FileStates.MetadataNeedWriteBack | FileStates.MetadataWritingBack)));

                // A file on a disconnected drive is left for later.
                TestHost.Run(adapter, library =>
                {
                    var file = library.Entities.File.Single(f => f.Extension == ".jpg");
                    // With the drive disconnected the task skips the file, so the stored title
                    // stays "Pic"; TestHost.Run rethrows any failure raised inside.
                    file.Folder.Drive.IsConnected = false;
                    file.Title = "Later";
                    file.IsMetadataNeededWriteBack = true;
                    library.Save();
                    WriteBackMetadataTask.StartTaskImmediately(library, file);
                });
                Assert.Equal("Pic", Value(Stored(adapter, picture), PredefinedPropertyKey.TITLE));
            }
            finally
            {
                adapter.Close();
            }
        }
    
        [Fact]
        public void AdapterWriteBackAndDeleteRecordTheChangeAsTheLibrarysOwn()
        {
            var path = TestHost.NewFile(TestHost.NewFolder(), "p.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), Features);
            try
            {
                adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(path) }).ToList());
                var id = adapter.Paths.GetObjectId(new MediaPath(new Uri(path)));
                var title = PropertyKeyFactory.Create(PredefinedPropertyKey.TITLE);
                // Reports the library's FileSize for the file and the
                // Smm.ChangeIndexSetsCausedByMe setting.
                Func<string> state = () => adapter.Invoke(library => library.Entities.File.Single().FileSize + " "
                    + Configuration.GetConfiguration(library.Entities, "Smm.ChangeIndexSetsCausedByMe").Value);
                var properties = new PropertyContainer();
                properties.SetString(title, "T");
                // The file grows to 5 bytes before the write-back, and the library's size follows
                // it to 5.
                System.IO.File.WriteAllText(path, "12345");
                adapter.WriteBackMetadata(id, new Uri(path), properties, DateTime.Now, GmdpStoreOptions.All);
                Assert.Equal("T", Value(Stored(adapter, path), PredefinedPropertyKey.TITLE));
                var index = adapter.Metadata.LastChangeMetadataIndex;
                // The setting takes in the service's change index after the write-back.
                Assert.Equal("5 P:S:" + index + ",", state());

                System.IO.File.WriteAllText(path, "123456");
                // The file now has 6 bytes. Deleting the title advances the service's change index
                // by one and changes the setting to the value asserted below.
                adapter.DeleteMetadataProperties(id, new Uri(path), new[] { title }, DateTime.Now);
                Assert.Null(Value(Stored(adapter, path), PredefinedPropertyKey.TITLE));
                var deleted = state();
                Assert.Equal(index + 1, adapter.Metadata.LastChangeMetadataIndex);
                Assert.Equal("6 P:" + index + "-" + (index + 2) + ",S:", deleted);

                // Nothing deleted in the service: the library is left alone.
                System.IO.File.WriteAllText(path, "1234567");
                // The title is already gone, so the service deletes nothing; size and setting stay
                // as they were although the file now has 7 bytes.
                adapter.DeleteMetadataProperties(id, new Uri(path), new[] { title }, DateTime.Now);
                Assert.Equal(deleted, state());
            }
            finally
            {
                adapter.Close();
            }
        }
    
        /// <summary>A thumbnail store that fails to keep what it is given.</summary>
        sealed class FailingThumbnailStore : IGlobalStreamThumbnailProvider
        {
            public bool IsThumbnailExisting(IMediaPath path, ThumbnailSize size, DateTime fileModificationTime)
            {
                return false;
            }

            public System.IO.Stream GetThumbnailStream(ThumbnailQuery query)
            {
                return null;
            }

            public void PutThumbnail(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime, System.IO.Stream thumbnail)
            {
                // Every put fails, so an upgrade into this store cannot copy anything.
                throw new System.IO.IOException("disk full");
            }
        }

        [Fact]
        public void ThumbnailUpgradeCopiesTheOldThumbnailsOnce()
        {
            var media = TestHost.NewFolder();
            var path = TestHost.NewFile(media, "p.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), Features);
            try
            {
                // q.jpg has a thumbnail in neither store.
                var time = adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(path), new TestMediaItem(TestHost.NewFile(media, "q.jpg")) }).Single(f => f.FileName == "p").FileModificationTime);
                var id = adapter.Paths.GetObjectId(new MediaPath(new Uri(path)));
                var old = new Ellemex.Stubs.Services.FileThumbnailStore(TestHost.NewFolder(), adapter.Paths);
                // The old store holds two sizes for p: a 2-byte large one and a 1-byte medium one.
                old.PutThumbnail(id, ThumbnailSize.LargeDefault, time, new byte[] { 1, 2 });
                old.PutThumbnail(id, ThumbnailSize.Medium, time, new byte[] { 3 });
                // A null old store is rejected.
                Assert.Throws<ArgumentNullException>(() => adapter.SmmThumbnailUpgrade(null));

                var task = adapter.SmmThumbnailUpgrade(old);
                // The upgrade runs as a task, which is polled until it completes.
                WaitFor(() => task.IsCompleted);
                // The old thumbnail files are closed again.
                new System.IO.FileStream(old.GetThumbnail(id, ThumbnailSize.LargeDefault, time).FindUri().LocalPath, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None).Dispose();
                var stream = adapter.GlobalThumbnailProvider.GetThumbnailStream(new ThumbnailQuery(id, time, ThumbnailSize.LargeDefault, GmdsUpdate.Allow, ThumbnailExtraction.Extract));
                // The new store returns the copied 2-byte large thumbnail, and the medium one
                // exists there too.
                Assert.Equal(2, stream.Length);
                Assert.True(adapter.GlobalThumbnailProvider.IsThumbnailExisting(new MediaPath(new Uri(path)), ThumbnailSize.Medium, time));
                // Ordered by name: p has its thumbnail in the store, and q is left for
                // asynchronous extraction.
                Assert.Equal(new[] { ThumbnailState.HasThumbnailInSmm, ThumbnailState.ExtractAsynchronously },
                    adapter.Invoke(library => library.Entities.File.OrderBy(f => f.FileName).ToList().Select(f => f.ThumbnailState).ToArray()));
                // The upgrade records version "1", and a second call returns null instead of a
                // task.
                Assert.Equal("1", adapter.Invoke(library => Configuration.GetConfiguration(library.Entities, "ThumbnailProvider Version").Value));
                Assert.Null(adapter.SmmThumbnailUpgrade(old));
            }
            finally
            {
                adapter.Close();
            }

            // A new store that fails to keep the thumbnail: the file is not marked and the upgrade is not recorded.
            adapter = new TestAdapter(TestHost.NewFolder(), Features, thumbnails: new FailingThumbnailStore());
            try
            {
                var time = adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(path) }).Single().FileModificationTime);
                var old = new Ellemex.Stubs.Services.FileThumbnailStore(TestHost.NewFolder(), adapter.Paths);
                old.PutThumbnail(adapter.Paths.GetObjectId(new MediaPath(new Uri(path))), ThumbnailSize.LargeDefault, time, new byte[] { 1, 2 });
                var task = adapter.SmmThumbnailUpgrade(old);
                WaitFor(() => task.IsCompleted);
                // With the put failing, the file stays at ExtractAsynchronously and no version
                // setting is written.
                Assert.Equal(ThumbnailState.ExtractAsynchronously, adapter.Invoke(library => library.Entities.File.Single().ThumbnailState));
                Assert.Null(adapter.Invoke(library => Configuration.GetConfiguration(library.Entities, "ThumbnailProvider Version")));
            }
            finally
            {
                adapter.Close();
            }
        }
    
        [Fact]
        public void AChangedCorruptionCountResetsTheThumbnailsKeptInTheService()
        {
            const string key = "ThumbnailStreamProvider.CorruptionCount";
            var folder = TestHost.NewFolder();
            var media = TestHost.NewFolder();
            var adapter = new TestAdapter(folder, Features);
            // Puts a in HasThumbnailInSmm and b in NoThumbnail, then saves.
            Action<TestAdapter> thumbnailsInService = a => a.Invoke(library =>
            {
                library.Entities.File.Single(f => f.FileName == "a").ThumbnailState = ThumbnailState.HasThumbnailInSmm;
                library.Entities.File.Single(f => f.FileName == "b").ThumbnailState = ThumbnailState.NoThumbnail;
                library.Save();
            });
            // True once a is back at ExtractAsynchronously, b is unchanged and the library's copy
            // of the count equals the given value.
            Func<TestAdapter, string, bool> isReset = (a, count) => a.Invoke(library =>
                library.Entities.File.Single(f => f.FileName == "a").ThumbnailState == ThumbnailState.ExtractAsynchronously
                && library.Entities.File.Single(f => f.FileName == "b").ThumbnailState == ThumbnailState.NoThumbnail
                && Configuration.GetConfiguration(library.Entities, key).Value == count);
            adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(TestHost.NewFile(media, "a.jpg")), new TestMediaItem(TestHost.NewFile(media, "b.jpg")) }).ToList());
            thumbnailsInService(adapter);
            adapter.Close();

            // At load.
            adapter = new TestAdapter(folder, Features);
            try
            {
                // The count is set in the service before the library loads, and loading resets a
                // and copies "1".
                adapter.Metadata.SetConfiguration(key, "1");
                Assert.True(adapter.IsLibraryAvailable);
                WaitFor(() => isReset(adapter, "1"));

                // On a thumbnail service exception over invalid data only.
                thumbnailsInService(adapter);
                adapter.Metadata.SetConfiguration(key, "2");
                // An IOException inside a ThumbnailProviderException, and an InvalidDataException
                // inside another exception type, both leave the count at "1".
                adapter.ProcessSmmException(new ThumbnailProviderException("x", new System.IO.IOException()));
                adapter.ProcessSmmException(new InvalidOperationException("x", new System.IO.InvalidDataException()));
                Assert.Equal("1", adapter.Invoke(library => Configuration.GetConfiguration(library.Entities, key).Value));
                // An InvalidDataException inside a ThumbnailProviderException resets the
                // thumbnails and takes count "2".
                adapter.ProcessSmmException(new ThumbnailProviderException("x", new System.IO.InvalidDataException()));
                WaitFor(() => isReset(adapter, "2"));

                // On another instance's message.
                thumbnailsInService(adapter);
                adapter.Metadata.SetConfiguration(key, "3");
                using (var ipc = new Ellemex.Stubs.Services.SimpleIpc(folder))
                {
                    // Another instance on the library folder broadcasts the corruption message;
                    // the adapter resets and takes count "3".
                    ipc.Broadcast(SimpleIpcMessage.GlobalThumbDbCorruption);
                }
                WaitFor(() => isReset(adapter, "3"));
            }
            finally
            {
                adapter.Close();
            }
        }
    }
}
