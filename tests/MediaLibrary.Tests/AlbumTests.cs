/*
 * Tests for the media library's user albums, multi-record albums, slideshows, photobooks and smart
 * albums. Each test builds a TestAdapter on a fresh folder, runs its checks inside TestHost.Run,
 * and closes the adapter in a finally block. Files come from Import, which creates them in a new
 * folder and adds them to the library. Where a test subscribes to the adapter's change events,
 * each raised event is recorded as a string of counts and the recorded list is compared after Run
 * returns. The slideshow test closes the adapter and opens a second one on the same folder to read
 * the stored music settings back.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity.Core.Objects;
    using System.Linq;
    using Ellemex.Framework.SmmContracts;
    using Xunit;

    public class AlbumTests
    {
        /// <summary>
        /// The features are combined as flags, and every test's adapter gets all three.
        /// </summary>
        private static TestAdapter NewAdapter(string folder)
        {
            return new TestAdapter(folder, LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement);
        }

        private static File[] Import(MediaLibrary library, params string[] names)
        {
            var folder = TestHost.NewFolder();
            // Results are ordered by FileName, so a caller that passes its names in alphabetical
            // order, as all callers here do, can index the array by the position of each name.
            return library.AddFiles(names.Select(n => new TestMediaItem(TestHost.NewFile(folder, n))).ToArray()).OrderBy(f => f.FileName).ToArray();
        }

        private static string AlbumTags(MediaLibrary library)
        {
            // Gives one comma-joined, name-sorted string of the user album tags, so one assertion
            // checks the whole set: "" means no album tags and "Box,Mix" means exactly those two.
            return string.Join(",", library.Entities.Tag.Where(t => t.TagType == (int)TagTypeValue.UserAlbumTag).Select(t => t.TagName).OrderBy(n => n));
        }

        [Fact]
        public void AlbumListTagsItsFilesKeepsTheirOrderAndTakesItsTagAlong()
        {
            var adapter = NewAdapter(TestHost.NewFolder());
            var lists = new List<string>();
            var files = new List<string>();
            // Each event is recorded as "added,modified,deleted" counts, or "added,deleted" for
            // playlist files, so the final asserts check both how many events were raised and what
            // each one held.
            adapter.PlaylistsChanged += (s, e) => lists.Add(e.Added.Count() + "," + e.Modified.Count() + "," + e.Deleted.Count());
            adapter.PlaylistFileChanged += (s, e) => files.Add(e.Added.Count() + "," + e.Deleted.Count());
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var keys = Import(library, "a.jpg", "b.jpg", "c.jpg").Select(f => f.PKFile).ToList();
                    var album = Playlist.CreateNewPlaylist(library.Entities, "Trip", PlaylistType.AlbumList, AlbumSortingMode.Manually);
                    // The album tag is asserted straight after creation, before any Save.
                    Assert.Equal("Trip", AlbumTags(library));
                    Assert.Same(album, Playlist.LoadPlaylist(library.Entities, "Trip", (int)PlaylistType.AlbumList, AlbumSortingMode.Manually));

                    var items = album.AddFiles(keys.Take(2)).ToList();
                    var third = album.AddFile(keys[2]);
                    library.Save();
                    var tag = library.Entities.Tag.Single(t => t.TagName == "Trip");
                    // All three files carry the album's tag, compared in key order.
                    Assert.Equal(keys, Tag.GetFilesWithTag(library, tag.PKTag).Select(f => f.PKFile).OrderBy(k => k));

                    // The first item moves past the third: files a, b, c become b, c, a, which the
                    // Position-ordered query below expects.
                    items[0].SetPosition(third.Position + 1);
                    library.Save();
                    var order = library.Entities.PlaylistFile.Where(p => p.FKPlaylist == album.PKPlaylist).OrderBy(p => p.Position).Select(p => p.FKFile);
                    Assert.Equal(new[] { keys[1], keys[2], keys[0] }, order);

                    album.Name = "Journey";
                    library.Save();
                    Assert.Equal("Journey", AlbumTags(library));
                    // The rename keeps the tag's key, so the same tag row is renamed rather than
                    // replaced.
                    Assert.Equal(tag.PKTag, library.Entities.Tag.Single(t => t.TagName == "Journey").PKTag);

                    Playlist.RemoveFile(items[1]);
                    library.Save();
                    Playlist.Delete(album);
                    library.Save();
                    Assert.Equal("", AlbumTags(library));
                    // The store drops a deleted playlist's files, so a new list never inherits them.
                    Assert.Equal(0, library.Entities.PlaylistFile.Count());
                });
                // Five Saves produce only three playlist events: create, rename and delete. The
                // position change and the file removal raise none.
                Assert.Equal(new[] { "1,0,0", "0,1,0", "0,0,1" }, lists);
                // The two adds are recorded as separate entries even though one Save follows both.
                // RemoveFile records one removal, and deleting the album while two files are still
                // on it records nothing.
                Assert.Equal(new[] { "2,0", "1,0", "0,1" }, files);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void TypeDecidesTheAlbumTagAndSortingModeTheLookup()
        {
            var adapter = NewAdapter(TestHost.NewFolder());
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var mix = Playlist.CreateNewPlaylist(library.Entities, "Mix", PlaylistType.NormalList, AlbumSortingMode.Manually);
                    var box = Playlist.CreateNewPlaylist(library.Entities, "Box", PlaylistType.MultiRecordAlbumList, AlbumSortingMode.Manually);
                    Assert.Equal("Box", AlbumTags(library));
                    var file = Import(library, "a.jpg")[0];
                    box.AddFiles(new[] { file.PKFile });
                    // Switching a plain list to an album list adds its tag at once, and switching
                    // it back removes the tag again, with no Save in between.
                    mix.SetType(PlaylistType.AlbumList);
                    Assert.Equal("Box,Mix", AlbumTags(library));
                    mix.SetType(PlaylistType.NormalList);
                    Assert.Equal("Box", AlbumTags(library));

                    mix.SetSortingMode(AlbumSortingMode.Date);
                    library.Save();
                    // The lookup also matches the sorting mode, so after the change to Date the
                    // Manually lookup finds nothing.
                    Assert.Null(Playlist.LoadPlaylist(library.Entities, "Mix", (int)PlaylistType.NormalList, AlbumSortingMode.Manually));
                    Assert.Same(mix, Playlist.LoadPlaylist(library.Entities, "Mix", (int)PlaylistType.NormalList, AlbumSortingMode.Date));

                    // A multi-record album tags its files and renames its tag like an album list.
                    box.Name = "Crate";
                    library.Save();
                    // The file tagged through the album now carries only the renamed tag.
                    Assert.Equal(new[] { "Crate" }, Tag.GetTagsOfFile(library, file.PKFile).Select(t => t.TagName));
                });
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void SlideshowsAndPhotobooksKeepTheirFilesAndMusicChoices()
        {
            var folder = TestHost.NewFolder();
            var adapter = NewAdapter(folder);
            long key = 0;
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var files = Import(library, "a.jpg", "b.jpg");
                    var slideshow = Slideshow.CreateSlideshow(library.Entities, "Holiday");
                    var book = Slideshow.CreatePhotobook(library.Entities, "Book", 24, Guid.NewGuid());
                    // Kind is compared as a short and Pages as a long, the types the entities
                    // hold.
                    Assert.Equal(new object[] { (short)SlideshowKind.Slideshow, "Holiday", (short)SlideshowKind.Photobook, 24L }, new object[] { slideshow.Kind, slideshow.OpeningTitle, book.Kind, book.Pages });

                    var first = slideshow.AddFile(files[0]);
                    var second = slideshow.AddFile(files[1]);
                    book.AddFile(files[0]);
                    book.IsOwnMusicEnabled = true;
                    slideshow.IsOwnMusicEnabled = true;
                    // IsUseNoMusic is set and then cleared after IsOwnMusicEnabled is set; the
                    // reopened adapter expects own music still on and no-music off.
                    slideshow.IsUseNoMusic = true;
                    slideshow.IsUseNoMusic = false;
                    library.Save();
                    // Positions rise in the order the files were added.
                    Assert.True(first.Position < second.Position);

                    Slideshow.RemoveFile(first);
                    Slideshow.Delete(book);
                    library.Save();
                    // Deleting the photobook leaves only the slideshow, and removing its first
                    // file leaves only the second.
                    Assert.Equal(new[] { slideshow.PKSlideshow }, library.Entities.Slideshow.Select(s => s.PKSlideshow));
                    Assert.Equal(new[] { files[1].PKFile }, library.Entities.SlideshowFile.Where(f => f.FKSlideshow == slideshow.PKSlideshow).Select(f => f.FKFile));

                    // A new slideshow never takes over the files or music choices a deleted one left.
                    var next = Slideshow.CreateSlideshow(library.Entities, "Next");
                    Assert.False(next.IsOwnMusicEnabled);
                    Assert.Equal(0, library.Entities.SlideshowFile.Count(f => f.FKSlideshow == next.PKSlideshow));
                    // The key is kept so the second adapter can find the same slideshow.
                    key = slideshow.PKSlideshow;
                });
            }
            finally
            {
                adapter.Close();
            }

            adapter = NewAdapter(folder);
            try
            {
                // The flags are read through a new adapter, so they come from what was stored and
                // not from the first adapter's objects.
                var music = adapter.Invoke(library =>
                {
                    var slideshow = library.Entities.Slideshow.Single(s => s.PKSlideshow == key);
                    return new[] { slideshow.IsOwnMusicEnabled, slideshow.IsUseNoMusic };
                });
                Assert.Equal(new[] { true, false }, music);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void SmartAlbumsAreFoundByKeyAndNameAndReportTheirTags()
        {
            var adapter = NewAdapter(TestHost.NewFolder());
            var albums = new List<string>();
            var tags = new List<string>();
            adapter.SmartAlbumsChanged += (s, e) => albums.Add(e.Added.Count() + "," + e.Modified.Count() + "," + e.Deleted.Count());
            adapter.SmartAlbumTagChanged += (s, e) => tags.Add(e.Added.Count() + "," + e.Deleted.Count());
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var album = SmartAlbum.CreateNewSmartAlbum(library.Entities, "Best", SmartAlbumType.Rating5, SmartAlbumSortMode.Name);
                    Assert.Same(album, SmartAlbum.GetSmartAlbum(library.Entities, album.PKSmartAlbum));
                    Assert.Same(album, SmartAlbum.GetSmartAlbum(library.Entities, "Best"));
                    // An unknown name gives null instead of throwing.
                    Assert.Null(SmartAlbum.GetSmartAlbum(library.Entities, "Worst"));

                    album.SetName("Top");
                    album.SetSortMode(SmartAlbumSortMode.Date);
                    album.SetType(SmartAlbumType.Normal);
                    album.Keywords = "beach";
                    var tag = Tag.AddTagsToMediaLibrary(library, new[] { "Sea" }, TagTypeValue.UserTag).Single();
                    var albumTag = SmartAlbumTag.CreateSmartAlbumTag(0, album.PKSmartAlbum, tag.PKTag, (int)SmartAlbumTagType.NormalTag, (int)SmartAlbumTagState.Excluded);
                    library.Entities.AddToSmartAlbumTag(albumTag);
                    library.Save();
                    // The tag link is removed after it has been saved, so both the add and the
                    // removal reach the store and raise SmartAlbumTagChanged.
                    SmartAlbum.RemoveTag(albumTag);
                    library.Save();

                    // StoreWins reloads the album from the database, so the assert checks the
                    // saved values and not only the changes held in memory.
                    library.Entities.Refresh(RefreshMode.StoreWins, album);
                    Assert.Equal(new object[] { "Top", SmartAlbumSortMode.Date, SmartAlbumType.Normal, "beach", 0 }, new object[] { album.Name, album.SmartAlbumSortMode, album.SmartAlbumType, album.Keywords, library.Entities.SmartAlbumTag.Count() });
                });
                // One add comes from creation. All the property changes together give a single
                // modified entry across both Saves, and adding or removing the tag link raises no
                // SmartAlbumsChanged.
                Assert.Equal(new[] { "1,0,0", "0,1,0" }, albums);
                // The tag link was added once and removed once.
                Assert.Equal(new[] { "1,0", "0,1" }, tags);
            }
            finally
            {
                adapter.Close();
            }
        }
    }
}
