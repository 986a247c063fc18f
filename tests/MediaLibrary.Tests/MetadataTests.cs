/*
 * Checks how MetadataProvider reads values from the global metadata service and how the library
 * records the service's change indexes that it caused itself. Store writes values as another
 * program would. They are then read back through MetadataProvider.Create in its eager, lazy and
 * parsed forms, or copied into a library File. ChangeIndexesCausedByMe saves the library and then
 * reads the recorded set from its configuration. ChangeIndexTests checks that recorded indexes
 * merge into ranges and survive reopening the library, and Props is the dictionary-backed
 * container used for the stores.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Xunit;

    public class MetadataTests
    {
        /// <summary>The recorded set as the next save stores it.</summary>
        internal static string ChangeIndexesCausedByMe(MediaLibrary library)
        {
            // Saving first makes the entry reflect everything recorded so far; the method returns
            // null while the configuration has no such key.
            library.Save();
            var entry = library.Entities.Configuration.FirstOrDefault(c => c.Key == "Smm.ChangeIndexSetsCausedByMe");
            return entry == null ? null : entry.Value;
        }

        /// <summary>Stores values into the service as another program would.</summary>
        internal static long Store(TestAdapter adapter, string path, Props props)
        {
            // The id comes from the adapter's path mapper, and the stamp is the file's last write
            // time.
            var id = adapter.Paths.GetObjectId(new MediaPath(new Uri(path)));
            return adapter.Metadata.StoreMetadata(id, props, System.IO.File.GetLastWriteTimeUtc(path), GmdpStoreOptions.All);
        }

        [Fact]
        public void CreateReadsTheItemsMetadataAndRecordsTheServicesChangeIndexes()
        {
            var path = TestHost.NewFile(TestHost.NewFolder(), "clip.mp4");
            var adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner);
            try
            {
                // Before any read, the configuration holds no recorded set.
                Assert.Null(adapter.Invoke(library => ChangeIndexesCausedByMe(library)));
                var taken = new DateTime(2020, 5, 1, 10, 0, 0);
                Store(adapter, path, new Props
                {
                    { PredefinedPropertyKey.GeneralTitle, "Title" }, { PredefinedPropertyKey.MusicAlbumTitle, "Album" },
                    { PredefinedPropertyKey.MusicArtist, "Artist" }, { PredefinedPropertyKey.MediaAuthor, "Author" },
                    { PredefinedPropertyKey.MusicGenre, "Jazz" }, { PredefinedPropertyKey.RatingAsStar, 4.0 },
                    { PredefinedPropertyKey.Keywords, "a; b" }, { PredefinedPropertyKey.VideoFrameSize, new Dimension(1920, 1080) },
                    { PredefinedPropertyKey.ImageOrientation, 90.0 }, { PredefinedPropertyKey.Duration, 12.5 },
                    { PredefinedPropertyKey.CameraModel, "Cam" }, { PredefinedPropertyKey.ImageFNumber, 2.8 },
                    { PredefinedPropertyKey.LocationLatitude, 48.1 }, { PredefinedPropertyKey.LocationLongitude, 11.5 },
                    { PredefinedPropertyKey.MediaDateTaken, taken },
                    { PredefinedPropertyKey.AudioOrVideoStream, new[] { "AAC", "MPEG4_H264", "NONE" } },
                });

                // A non-lazy create with the adapter reads the item's values right away.
                var provider = MetadataProvider.Create(new Uri(path), false, false, adapter);

                // RatingAsStar 4.0 becomes the int 4, MediaAuthor becomes AlbumArtist and Duration
                // becomes DurationEstimated.
                Assert.Equal(new object[] { "Title", "Album", "Artist", "Author", "Jazz", 4, "Cam", 2.8, 12.5, 48.1, 11.5 },
                    new object[] { provider.Title, provider.Album, provider.Artist, provider.AlbumArtist, provider.Genre, provider.Rating, provider.CameraModel, provider.ExifFNumber, provider.DurationEstimated, provider.Latitude, provider.Longitude });
                // The keyword string "a; b" is split at the semicolon, without the space.
                Assert.Equal(new[] { "a", "b" }, provider.Tags);
                // Orientation 90 swaps the frame's sides, so 1920x1080 becomes width 1080 and
                // height 1920, and the aspect ratio 1080/1920 is 0.5625.
                Assert.Equal(new System.Windows.Size(1080, 1920), provider.Resolution);
                Assert.Equal(0.5625f, provider.AspectRatio);
                Assert.Equal(taken, provider.ItemCreationTime);
                Assert.Equal(ItemCreateTimeSource.ExifDateTime, provider.ItemCreateTimeSource);
                // Stream names are sorted into audio and video lists, and "NONE" is dropped.
                Assert.Equal(new[] { "AAC" }, provider.AudioStreams);
                Assert.Equal(new[] { "MPEG4_H264" }, provider.VideoStreams);
                // The MIME type follows the .mp4 extension.
                Assert.Equal("video/mp4", provider.MimeType);
                // The service read the file for this request: that change is recorded as the library's own.
                var expected = "P:S:" + adapter.Metadata.LastChangeMetadataIndex + ",";
                Assert.Equal(expected, adapter.Invoke(library => ChangeIndexesCausedByMe(library)));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void ALazyCreateLeavesTheReadToForceGmdsUpdate()
        {
            var path = TestHost.NewFile(TestHost.NewFolder(), "a.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner);
            try
            {
                Assert.Null(adapter.Invoke(library => ChangeIndexesCausedByMe(library)));
                Store(adapter, path, new Props { { PredefinedPropertyKey.GeneralTitle, "Title" } });

                // The lazy create still gives the stored title, but no MIME type, and no change
                // index is recorded.
                var provider = MetadataProvider.Create(new Uri(path), true, true, adapter);
                Assert.Equal("Title", provider.Title);
                Assert.Null(provider.MimeType);
                Assert.Null(adapter.Invoke(library => ChangeIndexesCausedByMe(library)));

                // ForceGmdsUpdate performs the deferred read, and only then is its change index
                // recorded.
                MetadataProvider.ForceGmdsUpdate(adapter);
                Assert.Equal("P:S:2,", adapter.Invoke(library => ChangeIndexesCausedByMe(library)));
                // A later create from the same uri reports the MIME type for .jpg.
                Assert.Equal("image/jpeg", MetadataProvider.Create(new Uri(path), true).MimeType);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void CreateFromParsedMetadataTakesItsFileTimesAndFallsBackToTheEarlierOne()
        {
            var adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner);
            try
            {
                adapter.Invoke(library => 0);
                var created = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var modified = created.AddDays(1);
                // The props carry both file times, so they take the place of the DateTime.MinValue
                // argument.
                var provider = MetadataProvider.Create(DateTime.MinValue, 10, new Props
                {
                    { PredefinedPropertyKey.GeneralDateCreated, created }, { PredefinedPropertyKey.GeneralDateModified, modified },
                    { PredefinedPropertyKey.VideoFrameSize, new Dimension(100, 50) }, { PredefinedPropertyKey.ImageOrientation, 270 },
                });
                // Created is a day before modified, so it becomes the item time with source
                // CreationTime; orientation 270 swaps 100x50 to 50x100, a ratio of 0.5.
                Assert.Equal(new object[] { 10L, created, modified, created, ItemCreateTimeSource.CreationTime, new System.Windows.Size(50, 100), 0.5f },
                    new object[] { provider.FileSize, provider.FileCreationTime, provider.FileModificationTime, provider.ItemCreationTime, provider.ItemCreateTimeSource, provider.Resolution, provider.AspectRatio });
                // An absent latitude reads as NaN, not 0.
                Assert.True(double.IsNaN(provider.Latitude));

                // Equal file times take the modification time.
                provider = MetadataProvider.Create(modified, 10, new Props { { PredefinedPropertyKey.GeneralDateCreated, modified } });
                Assert.Equal(ItemCreateTimeSource.ModificationTime, provider.ItemCreateTimeSource);
                Assert.Equal(modified, provider.ItemCreationTime);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void UpdateMetadataFromCopiesTheItemsMetadataIntoTheFile()
        {
            var path = TestHost.NewFile(TestHost.NewFolder(), "a.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement);
            try
            {
                var item = new TestMediaItem(path);
                // The file is imported before its metadata is stored, so its row starts without
                // these values.
                var key = adapter.Invoke(library => library.AddFiles(new[] { item }).Single().PKFile);
                Store(adapter, path, new Props
                {
                    { PredefinedPropertyKey.GeneralTitle, "Title" }, { PredefinedPropertyKey.RatingAsStar, 3.0 },
                    { PredefinedPropertyKey.LocationLatitude, 1.5 }, { PredefinedPropertyKey.LocationLongitude, 2.5 },
                    { PredefinedPropertyKey.GeneralItemDate, new DateTime(2019, 1, 1) },
                });
                var values = adapter.Invoke(library =>
                {
                    // Copies the item's metadata into the tracked File, which is saved and then
                    // read back by a query.
                    File.GetFile(library.Entities, key).UpdateMetadataFrom(item);
                    library.Save();
                    var file = library.Entities.File.Where(f => f.PKFile == key).Select(f => new { f.Title, f.Rating, f.ItemCreationTimeSource, f.Latitude, f.Longitude }).Single();
                    return new object[] { file.Title, file.Rating, file.ItemCreationTimeSource, file.Latitude, file.Longitude };
                });
                // The star rating 3.0 lands as 3, and GeneralItemDate gives ExifDateTimeOriginal,
                // stored as a byte.
                Assert.Equal(new object[] { "Title", 3, (byte)ItemCreateTimeSource.ExifDateTimeOriginal, 1.5, 2.5 }, values);
            }
            finally
            {
                adapter.Close();
            }
        }
    }

    public class ChangeIndexTests
    {
        [Fact]
        public void ChangeIndexesCausedByMeAreJoinedIntoRangesAndKeptAcrossSessions()
        {
            var folder = TestHost.NewFolder();
            // The folder is kept so that the second adapter reopens the same library.
            var adapter = new TestAdapter(folder, LibraryFeatures.FileScanner);
            try
            {
                // -1 stands for "the service's current index" and is never recorded.
                Assert.Equal("P:5-7,S:3,", adapter.Invoke(library =>
                {
                    // The result lists 5 and 6 after "P:" as the range 5-7, whose end is
                    // exclusive, and the lone 3 after "S:".
                    library.AddToGmdsChangeIndexSetsCausedByMe(new long[] { 3, 5, 6, -1 });
                    library.Save();
                    return MetadataTests.ChangeIndexesCausedByMe(library);
                }));
            }
            finally
            {
                adapter.Close();
            }

            // A new adapter on the same folder sees the set saved by the first one.
            adapter = new TestAdapter(folder, LibraryFeatures.FileScanner);
            try
            {
                // 4 joins the single 3 and the range 5-7, 2 extends it at the front; 9 and 10
                // make a range that must not take in 11.
                Assert.Equal("P:2-7,9-11,12-14,S:", adapter.Invoke(library =>
                {
                    // Unsorted input still merges, since 9 given last joins 10; no explicit Save
                    // is needed because ChangeIndexesCausedByMe saves before reading.
                    library.AddToGmdsChangeIndexSetsCausedByMe(new long[] { 4, 2, 10, 12, 13, 9 });
                    return MetadataTests.ChangeIndexesCausedByMe(library);
                }));
            }
            finally
            {
                adapter.Close();
            }
        }
    }

    /// <summary>Metadata values by key, as another program hands them to the service.</summary>
    internal sealed class Props : Dictionary<PredefinedPropertyKey, object>, IPropertyContainer, IObjectMetadata, IObjectDatabaseInfo
    {
        /// <summary>
        /// The object returns itself as its general metadata and its database info, so one
        /// dictionary serves all three interfaces.
        /// </summary>
        public IPropertyContainer GeneralMetadata
        {
            get { return this; }
        }

        public IObjectDatabaseInfo DatabaseInfo
        {
            get { return this; }
        }

        /// <summary>
        /// A plain settable flag, false unless set.
        /// </summary>
        public bool IsDeleted { get; set; }

        public bool HasProperty(IPropertyKey key)
        {
            // Lookups use the key's Key value, the PredefinedPropertyKey this dictionary is keyed
            // by.
            return ContainsKey(key.Key);
        }

        public object TryGetObject(IPropertyKey key)
        {
            object value;
            // A missing key gives null instead of throwing.
            return TryGetValue(key.Key, out value) ? value : null;
        }

        public string GetString(IPropertyKey key)
        {
            // A value of another type, such as a double, reads as null.
            return TryGetObject(key) as string;
        }

        public DateTime GetTimestamp(IPropertyKey key)
        {
            var value = TryGetObject(key);
            // A missing or non-DateTime value reads as DateTime.MinValue.
            return value is DateTime ? (DateTime)value : DateTime.MinValue;
        }

        public void SetString(IPropertyKey key, string value)
        {
            // Each setter overwrites any earlier value for the key.
            this[key.Key] = value;
        }

        public void SetDouble(IPropertyKey key, double value)
        {
            this[key.Key] = value;
        }

        public void SetBytes(IPropertyKey key, byte[] value)
        {
            this[key.Key] = value;
        }
    }
}
