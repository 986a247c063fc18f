/*
 * Checks the library's small helpers, one group per test. These cover string extensions for
 * trailing directory separators and folder containment, dotted version parsing, and splitting
 * local paths and uris into drive, folder, name and extension parts. They also cover skipping and
 * taking on a shared enumerator, the paths of media items and watcher events, and how stored
 * metadata values are converted when the global metadata service fills a provider. Expected paths
 * are built from the platform's own separator, so the same expectations hold on each system.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Ellemex.Framework.MediaLibrary.Extensions;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Stubs.Services;
    using Xunit;

    public class HelperTests
    {
        private static readonly string Sep = Path.DirectorySeparatorChar.ToString();

        [Fact]
        public void TrailingSeparatorsAreCollapsedAddedAndDetected()
        {
            // A run of two trailing separators is removed entirely, while adding a separator
            // collapses the run to exactly one.
            Assert.Equal("a" + Sep + "b", ("a" + Sep + "b" + Sep + Sep).RemoveTrailingDirectorySeparator());
            Assert.Equal("a" + Sep + "b" + Sep, ("a" + Sep + "b" + Sep + Sep).AddTrailingDirectorySeparator());
            // On Linux the replaced string is "a/b//" and on Windows "a/b/\"; in both cases every
            // trailing separator, of either kind, is stripped to give "a/b".
            Assert.Equal("a/b", "a/b/\\".Replace("\\", Sep).RemoveAnyTrailingDirectorySeparator());
            // An empty path gets no separator added and stays empty.
            Assert.Equal(string.Empty, string.Empty.AddTrailingDirectorySeparator());
            Assert.True(("a" + Sep).HasAnyTrailingDirectorySeparator());
            Assert.False(string.Empty.HasAnyTrailingDirectorySeparator());
            Assert.Throws<ArgumentNullException>(() => string.Empty.RemoveTrailingDirectorySeparator());
            // OrFallback hands back the fallback when the string is null.
            Assert.Equal("x", ((string)null).OrFallback("x"));
        }

        [Fact]
        public void IsInsideFolderComparesWholeFolderNames()
        {
            // Folder names compare without regard to case, so "ROOT" matches "root", and any depth
            // below the folder counts as inside.
            Assert.True(("root" + Sep + "a" + Sep + "b").IsInsideFolder("ROOT" + Sep + "a"));
            // A path equal to the folder counts as inside it once the folder's trailing separator
            // is ignored.
            Assert.True("root/a".IsInsideFolder("root/a/"));
            // "root/ab" starts with the text "root/a" but is not inside it, because only whole
            // folder names are matched.
            Assert.False(("root" + Sep + "ab").IsInsideFolder("root" + Sep + "a"));
        }

        [Fact]
        public void VersionHelperParsesOnlyDottedNumbers()
        {
            Version version;
            // Two dot-separated numbers give a Version with those two parts.
            Assert.True(VersionHelper.TryParse("1.14", out version));
            Assert.Equal(new Version(1, 14), version);
            // A non-numeric part fails the parse and sets the out value to null.
            Assert.False(VersionHelper.TryParse("1.x", out version));
            Assert.Null(version);
            // A lone number without a dot is rejected as well.
            Assert.False(VersionHelper.TryParse("5", out version));
        }

        [Fact]
        public void LocalPathsSplitIntoDriveFolderNameAndExtension()
        {
            // On Linux a path's drive is the root filesystem, whose name is empty.
            var folder = Sep + "home" + Sep + "x y";
            // The name has two dots, so the test shows that only the last dot starts the
            // extension.
            var file = folder + Sep + "a.b.jpg";
            Assert.Equal(string.Empty, LibraryPathHelper.GetLocalDriveNamePart(file));
            // The folder part of a folder path ends with a separator.
            Assert.Equal(folder + Sep, LibraryPathHelper.GetLocalFolderNamePart(folder));
            Assert.Equal("a.b", LibraryPathHelper.GetLocalFileNamePart(file));

            // An absolute local path gives a file uri, and the uri overloads must agree with the
            // local-path ones.
            var uri = new Uri(file);
            Assert.Equal(string.Empty, LibraryPathHelper.GetDriveNamePart(uri));
            Assert.Equal("a.b", LibraryPathHelper.GetFileNamePart(uri));
            Assert.Equal(".jpg", LibraryPathHelper.GetExtensionPart(uri));
            Assert.Equal(folder + Sep, LibraryPathHelper.GetFolderNamePart(new Uri(folder)));

            // Other uris: the name unescaped, the folder relative to the given drive part.
            Assert.Equal("a b", LibraryPathHelper.GetFileNamePart(new Uri("http://host/share/a%20b.jpg")));
            Assert.Equal("d/e/", LibraryPathHelper.GetFolderNamePart("http://host/share/", new Uri("http://host/share/d/e")));
            Assert.Throws<ArgumentNullException>(() => LibraryPathHelper.GetLocalFolderNamePart(null));
        }

        [Fact]
        public void EnumeratorSkipAndTakeConsumeTheSameEnumerator()
        {
            // One enumerator over 1 to 5 is shared by every call below, so each Skip or Take
            // continues where the previous one stopped.
            IEnumerator<int> items = Enumerable.Range(1, 5).GetEnumerator();
            // Skip advances past 1 and hands back the same enumerator instance.
            Assert.Same(items, items.Skip(1));
            Assert.Equal(new[] { 2, 3 }, items.Take(2));
            // Only 4 and 5 remain, so asking for three yields two without an error.
            Assert.Equal(new[] { 4, 5 }, items.Take(3));
            items.Skip(2);
            // Once the enumerator is exhausted, further Skip and Take give nothing.
            Assert.Empty(items.Take(1));
            // A negative count is rejected with ArgumentOutOfRangeException, and a null enumerator
            // with ArgumentNullException.
            Assert.Throws<ArgumentOutOfRangeException>(() => items.Take(-1));
            Assert.Throws<ArgumentNullException>(() => ((IEnumerator)null).Skip(1));
        }

        [Fact]
        public void ItemsAndWatcherEventsGiveTheirPaths()
        {
            var folder = Sep + "m";
            // FilePath gives the item's path unchanged.
            Assert.Equal(folder + Sep + "a.jpg", new TestMediaItem(folder + Sep + "a.jpg").FilePath());
            // For a rename, the source is the old name joined to the watched folder, not the new
            // name.
            Assert.Equal(folder + Sep + "old.jpg", new RenamedEventArgs(WatcherChangeTypes.Renamed, folder, "new.jpg", "old.jpg").GetPathToSource());
            // For other change types, the source is the event's full path.
            Assert.Equal(folder + Sep + "new.jpg", new FileSystemEventArgs(WatcherChangeTypes.Deleted, folder, "new.jpg").GetPathToSource());
        }

        [Fact]
        public void MetadataValuesAreConvertedForTheProvider()
        {
            // A real file is needed, because its last write time stamps the stored metadata and is
            // passed again when reading.
            var file = TestHost.NewFile(TestHost.NewFolder(), "song.mp3");
            var paths = new ObjectIdPathMapper();
            var metadata = new GlobalMetadataService(paths);
            var path = new MediaPath(new Uri(file));
            var properties = new PropertyContainer();
            // Only the number before the slash, 7, becomes DiskNumber.
            properties.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MusicPartOfSet), "7/9");
            properties.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MediaDateTaken), "2020-01-02 03:04:05");
            metadata.StoreMetadata(paths.GetObjectId(path), properties, System.IO.File.GetLastWriteTimeUtc(file), GmdpStoreOptions.All);

            // A fresh provider is filled by AdvancedGetMetadata with an immediate update, so the
            // values just stored are read back.
            var provider = new MetadataProvider(new Uri(file), false);
            metadata.AdvancedGetMetadata(path, provider, System.IO.File.GetLastWriteTimeUtc(file), GmdsUpdate.Immediate);
            Assert.Equal(7, provider.DiskNumber);
            Assert.Equal(ItemCreateTimeSource.ExifDateTime, provider.ItemCreateTimeSource);

            // Text without a leading number leaves DiskNumber at 0.
            properties.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MusicPartOfSet), "side A");
            // The date taken set earlier stays in the container, so this store holds both dates;
            // the assertion below shows that the item date decides the source.
            properties.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.GeneralItemDate), "2020-01-02 03:04:05");
            metadata.StoreMetadata(paths.GetObjectId(path), properties, System.IO.File.GetLastWriteTimeUtc(file), GmdpStoreOptions.All);
            provider = new MetadataProvider(new Uri(file), false);
            metadata.AdvancedGetMetadata(path, provider, System.IO.File.GetLastWriteTimeUtc(file), GmdsUpdate.Immediate);
            Assert.Equal(0, provider.DiskNumber);
            Assert.Equal(ItemCreateTimeSource.ExifDateTimeOriginal, provider.ItemCreateTimeSource);
        }
    }
}
