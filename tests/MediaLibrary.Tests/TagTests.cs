/*
 * Drives the library's tag API over a few imported files and checks three things: what the Tag and
 * FileTag2 queries return, the two-way index kept in FileTag2 rows (each file to its tags, each
 * tag to its files), and the notifications raised along the way. The TagLibrary fixture imports
 * the files, writes each TagsChanged and TagKeyListChanged event as a string, and collects the IPC
 * messages that a second instance on the same channel receives. Every library call runs inside
 * Adapter.Invoke on the library's thread. Flush is called before any assertion on notifications
 * the library queues for later.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Threading;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Ellemex.Stubs.Services;
    using Xunit;

    public class TagTests
    {
        [Fact]
        public void AddTagsToFilesIndexesBothWaysAndNotifies()
        {
            // Files holds a, b and c in key order, so f[0], f[1] and f[2] have keys 1 to 3, as the
            // expected key lists below show.
            using (var test = new TagLibrary("a", "b", "c"))
            {
                var result = test.Adapter.Invoke(library =>
                {
                    var f = test.Files;
                    // The repeated "x" counts once: x ends up on two files, and TagsChanged names
                    // x and y a single time each.
                    Tag.AddTagsToFiles(library, new[] { f[0], f[1] }, new[] { "x", "y", "x" }, TagTypeValue.UserTag);
                    // A new tag on b alone, so z takes the next tag key, 3.
                    Tag.AddTagsToFiles(library, new[] { f[1] }, new[] { "z" }, TagTypeValue.UserTag);
                    var x = library.Entities.Tag.First(t => t.TagName == "x");
                    return new[]
                    {
                        Names(Tag.GetTagsOfFile(library, f[1].PKFile).Select(t => t.TagName)),
                        Names(Tag.GetFilesWithTag(library, x.PKTag).Select(file => file.FileName)),
                        Names(Tag.GetAllTags(library).Select(t => t.TagName + t.TagOccurrence)),
                        x.TagWeight + " " + FileTag2.GetTotalOccurrence(library.Entities),
                        FileTag2.GetAllTagKeysOfFiles(library, f.Select(file => file.PKFile)).Length + " " + FileTag2.GetNumberOfTagsForFile(library.Entities, f[1].PKFile),
                        Tag.GetTagsOfFile(library, f[2].PKFile).Count() + " " + Tag.GetFilesWithTag(library, 99).Count(),
                    };
                });
                test.Flush();
                // In order: b's tags; the files with x; each tag with its occurrence (x and y on
                // two files, z on one); x's weight and the total occurrence 2 + 2 + 1 = 5; three
                // distinct tag keys across the files and three tags on b; and nothing for c or for
                // the unknown tag key 99.
                Assert.Equal(new[] { "x,y,z", "a,b", "x2,y2,z1", "0.4 5", "3 3", "0 0" }, result);
                // One TagsChanged per call, written as "+added -deleted".
                Assert.Equal(new[] { "+x,y -", "+z -" }, test.TagsChanged);
                // Each entry reads tag key, colon, file keys: the first call puts tags 1 and 2 on
                // files 1 and 2, and the second puts tag 3 on file 2.
                Assert.Equal(new[] { "1:1,2 2:1,2", "3:2" }, test.KeyListChanged);
                // Each AddTagsToFiles call sends one DbUpdated, so two calls give two.
                Assert.Equal(Enumerable.Repeat(SimpleIpcMessage.DbUpdated, 2), test.Messages);
            }
        }

        [Fact]
        public void AddTagsToMediaLibraryReusesTagsDropsInvalidNamesAndOrdersByKey()
        {
            using (var test = new TagLibrary("a"))
            {
                var result = test.Adapter.Invoke(library =>
                {
                    // Both tags are new, with weight 0. The list comes back in key order, y before
                    // x, because y got key 1.
                    var first = Tag.AddTagsToMediaLibrary(library, new[] { "y", "x" }, TagTypeValue.UserTag).ToList();
                    var weight = first[0].TagWeight;
                    // Names containing ';' or starting with whitespace are dropped and duplicates
                    // collapse. The existing x (key 2) is reused, so only z is created, with key
                    // 3.
                    var second = Tag.AddTagsToMediaLibrary(library, new[] { "z", "x", "a;b", " w", "z", "x" }, TagTypeValue.UserTag).ToList();
                    // As a FolderTag, "a;b" is accepted, and "x" becomes a tag separate from the
                    // user tag x, so a tag is told apart by name and type together. The appended 1
                    // is the printed TagType.
                    var folder = Tag.AddTagsToMediaLibrary(library, new[] { "a;b", "x" }, TagTypeValue.FolderTag).ToList();
                    // An empty name and a name ending in ';' are both dropped, so nothing is
                    // returned.
                    var none = Tag.AddTagsToMediaLibrary(library, new[] { "", "b;" }, TagTypeValue.UserTag).Count();
                    Tag.AddTagsToFile(library, test.Files[0], second);
                    return new[]
                    {
                        Names(first.Select(t => t.TagName)) + " " + weight,
                        Names(second.Select(t => t.TagName + t.PKTag)),
                        Names(folder.Select(t => t.TagName + t.TagType)) + " " + none,
                        Names(library.Entities.Tag.OrderBy(t => t.PKTag).Select(t => t.TagName)),
                        test.Index(library),
                    };
                });
                // Ordered by key, the Tag table holds both x tags: user x (2) and folder x (5).
                // The index shows only the user tags x and z on file a.
                Assert.Equal(new[] { "y,x 0", "x2,z3", "a;b1,x1 0", "y,x,z,a;b,x", "a:x,z x:a z:a" }, result);
                Assert.Contains(SimpleIpcMessage.DbUpdated, test.Messages);
            }
        }

        [Fact]
        public void TagNamesAreValidatedAndCorrected()
        {
            // Inner spaces are allowed. A null, leading or trailing whitespace (a no-break space
            // included), ';' and control characters each make a name invalid.
            Assert.True(Tag.IsTagNameValid("summer 2020"));
            Assert.False(Tag.IsTagNameValid(null));
            Assert.False(Tag.IsTagNameValid(" lead"));
            Assert.False(Tag.IsTagNameValid("trail\u00a0"));
            Assert.False(Tag.IsTagNameValid("a;b"));
            Assert.False(Tag.IsTagNameValid("tab\t"));
            // Correction removes ';', control characters and zero-width characters, then trims
            // both ends.
            Assert.Equal("ab c", Tag.CorrectTagName(" a;b\u0001 c\u200b "));
            // The space left before the removed ';' is trimmed too, so in effect removal comes
            // before trimming.
            Assert.Equal("a", Tag.CorrectTagName(" a ;"));
            Assert.Throws<ArgumentNullException>(() => Tag.CorrectTagName(null));
            // CreateTag rejects an invalid name instead of correcting it.
            Assert.Throws<ArgumentException>(() => Tag.CreateTag("a;b", TagTypeValue.UserTag));
        }

        [Fact]
        public void DeleteTagsFromFilesRemovesBothDirectionsOfTheIndex()
        {
            using (var test = new TagLibrary("a", "b"))
            {
                var result = test.Adapter.Invoke(library =>
                {
                    var f = test.Files;
                    Tag.AddTagsToFiles(library, f, new[] { "x", "y" }, TagTypeValue.UserTag);
                    var x = library.Entities.Tag.Where(t => t.TagName == "x").ToList();
                    // x is taken from a only. b keeps it, so both sides of the index still list x
                    // for b.
                    Tag.DeleteTagsFromFiles(library, new[] { f[0] }, x);
                    var once = test.Index(library);
                    // Removing x from its last file empties its key list. Index skips rows with no
                    // keys, so x leaves the index while the tag row stays in the Tag table.
                    Tag.DeleteTagsFromFiles(library, new[] { f[1] }, x);
                    return new[] { once, test.Index(library), Names(library.Entities.Tag.Select(t => t.TagName)) };
                });
                test.Flush();
                Assert.Equal(new[] { "a:y b:x,y x:b y:a,b", "a:y b:y y:a,b", "x,y" }, result);
                // Tag 1's key list shrinks to file 2 and then to nothing; each of the three calls
                // sends its own DbUpdated.
                Assert.Equal(new[] { "1:1,2 2:1,2", "1:2", "1:" }, test.KeyListChanged);
                Assert.Equal(Enumerable.Repeat(SimpleIpcMessage.DbUpdated, 3), test.Messages);
            }
        }

        [Fact]
        public void DeleteTagsCleansTheIndexThroughTagsChanged()
        {
            using (var test = new TagLibrary("a", "b"))
            {
                test.Adapter.Invoke(library =>
                {
                    Tag.AddTagsToFiles(library, test.Files, new[] { "x", "y" }, TagTypeValue.UserTag);
                    Tag.AddTagsToFiles(library, new[] { test.Files[0] }, new[] { "z" }, TagTypeValue.UserTag);
                    // Deletes x and z and keeps y; the files' rows must also lose those tag keys,
                    // not only the tag rows.
                    Tag.DeleteTags(library, library.Entities.Tag.Where(t => t.TagName != "y").ToList());
                });
                // Lets any work the deletion queued run before the index and the total are read.
                test.Flush();
                var index = test.Adapter.Invoke(library => test.Index(library) + " " + FileTag2.GetTotalOccurrence(library.Entities));
                // Only y is left, on both files, and the total occurrence is down to 2.
                Assert.Equal("a:y b:y y:a,b 2", index);
                // The last TagsChanged adds nothing and lists x and z as deleted.
                Assert.Equal("+ -x,z", test.TagsChanged.Last());
                Assert.Contains(SimpleIpcMessage.DatabaseChanged, test.Messages);
            }
        }

        [Fact]
        public void DeletedFilesAreRemovedFromTheIndex()
        {
            using (var test = new TagLibrary("a", "b", "c"))
            {
                var index = test.Adapter.Invoke(library =>
                {
                    var f = test.Files;
                    Tag.AddTagsToFiles(library, f, new[] { "x" }, TagTypeValue.UserTag);
                    Tag.AddTagsToFiles(library, new[] { f[0], f[2] }, new[] { "y" }, TagTypeValue.UserTag);
                    // The keys are passed out of order. Once c and a are gone, only b's entry and
                    // x's list remain, yet both tag rows stay even though y has no file left.
                    FileTag2.DeleteFileRelatedEntriesSync(library, new[] { f[2].PKFile, f[0].PKFile });
                    return test.Index(library) + " " + Names(library.Entities.Tag.Select(t => t.TagName));
                });
                Assert.Equal("b:x x:b x,y", index);
            }
        }

        [Fact]
        public void UpdateOneFileTagReplacesOnlyTagsOfItsType()
        {
            using (var test = new TagLibrary("a", "b", "c"))
            {
                var result = test.Adapter.Invoke(library =>
                {
                    var f = test.Files;
                    Tag.AddTagsToFiles(library, new[] { f[0], f[1] }, new[] { "album" }, TagTypeValue.UserAlbumTag);
                    var changes = new List<bool>
                    {
                        Tag.UpdateOneFileTag(library, f[0], new[] { "u1", "u2", "u1" }, TagTypeValue.UserTag, StartWriteBack.No),
                        Tag.UpdateOneFileTag(library, f[0], new[] { "u2", "u3" }, TagTypeValue.UserTag, StartWriteBack.No),
                    };
                    var sent = test.Messages.Count;
                    // The same set in a different order counts as no change and must send no
                    // message; this entry is true if either of those fails.
                    changes.Add(Tag.UpdateOneFileTag(library, f[0], new[] { "u3", "u2" }, TagTypeValue.UserTag, StartWriteBack.No) || sent != test.Messages.Count);
                    var once = test.Index(library);
                    // A null list clears a's user tags and reports a change. The album tag has
                    // another type and stays.
                    changes.Add(Tag.UpdateOneFileTag(library, f[0], null, TagTypeValue.UserTag, StartWriteBack.No));
                    changes.Add(Tag.UpdateOneFileTag(library, f[1], new[] { "dir" }, TagTypeValue.FolderTag, StartWriteBack.No));
                    // A folder tag may contain ';', unlike a user tag.
                    changes.Add(Tag.UpdateOneFileTag(library, f[2], new[] { "a;b" }, TagTypeValue.FolderTag, StartWriteBack.No));
                    // Only files given folder tags get IsFolderTagParsed set: false for a, true
                    // for b and c.
                    var parsed = f.Select(file => FileTag2.GetFileTag2(library.Entities, file.PKFile, FileTagType.File).IsFolderTagParsed.ToString());
                    return new[] { Names(changes.Select(c => c.ToString())), once, test.Index(library), Names(parsed) };
                });
                Assert.Equal(new[] { "True,True,False,True,True,True", "a:album,u2,u3 b:album album:a,b u2:a u3:a", "a:album b:album,dir c:a;b album:a,b dir:b a;b:c", "False,True,True" }, result);
            }
        }

        [Fact]
        public void UpdateManyFileTagsReplacesEachFilesUserAndFolderTags()
        {
            using (var test = new TagLibrary("a", "b", "c"))
            {
                var index = test.Adapter.Invoke(library =>
                {
                    var f = test.Files;
                    Tag.AddTagsToFiles(library, new[] { f[0], f[1] }, new[] { "album" }, TagTypeValue.UserAlbumTag);
                    Tag.AddTagsToFiles(library, new[] { f[0], f[1] }, new[] { "meta" }, TagTypeValue.MetadataTag);
                    Tag.AddTagsToFiles(library, new[] { f[0], f[1] }, new[] { "t1", "t2" }, TagTypeValue.UserTag);
                    Tag.AddTagsToFiles(library, new[] { f[2] }, new[] { "t3" }, TagTypeValue.UserTag);
                    // For each file, the first array replaces its user tags and the second its
                    // folder tags. a gets t2 once, b gets t1 and dir, and c loses t3 and gets dir.
                    // A null folder list leaves a with no folder tag.
                    Tag.UpdateManyFileTags(
                        library,
                        f,
                        new[] { new[] { "t2", "t2" }, new[] { "t1" }, new string[0] },
                        new[] { null, new[] { "dir" }, new[] { "dir" } },
                        StartWriteBack.No);
                    return test.Index(library) + " " + Names(library.Entities.Tag.Select(t => t.TagName));
                });
                // The album and metadata tags survive. t3, left without files, is gone from the
                // Tag table too.
                Assert.Equal("a:album,meta,t2 b:album,meta,t1,dir c:dir album:a,b meta:a,b t1:b t2:a dir:b,c album,meta,t1,t2,dir", index);
                Assert.Equal(SimpleIpcMessage.DbUpdated, test.Messages.Last());
            }
        }

        private static string Names(IEnumerable<string> names)
        {
            return string.Join(",", names);
        }

        /// <summary>
        /// A library with the given files imported, its tag notifications and what a second IPC
        /// instance on the adapter's channel receives.
        /// </summary>
        private sealed class TagLibrary : IDisposable
        {
            /// <summary>
            /// A second IPC endpoint on the library folder, the channel the adapter's own SimpleIpc
            /// opens.
            /// </summary>
            private readonly SimpleIpc ipc;

            public TagLibrary(params string[] names)
            {
                var folder = TestHost.NewFolder();
                var libraryFolder = TestHost.NewFolder();
                Adapter = new TestAdapter(libraryFolder, LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement);
                // Each event becomes "+added -deleted" with comma-joined tag names.
                Adapter.TagsChanged += (s, e) => TagsChanged.Add("+" + Names(e.Added.Select(t => t.TagName)) + " -" + Names(e.Deleted.Select(t => t.TagName)));
                // Each event becomes space-separated "key:keys" pairs taken from ChangedEntry.
                Adapter.TagKeyListChanged += (s, e) => KeyListChanged.Add(string.Join(" ", e.ChangedEntry.Select(p => p.Key + ":" + Names(p.Value.Select(k => k.ToString())))));
                var items = names.Select(name => (IMediaItem)new TestMediaItem(TestHost.NewFile(folder, name + ".jpg"))).ToList();
                // Sorting by PKFile makes Files[i] the file with the (i+1)-th key.
                Files = Adapter.Invoke(library => library.AddFiles(items).OrderBy(file => file.PKFile).ToList());
                // The listener is created only after the files are added, so the tests' message
                // lists hold just what their own tag calls send.
                ipc = new SimpleIpc(libraryFolder);
                ipc.MessageReceived += (s, e) => Messages.Add(e.Message);
            }

            public TestAdapter Adapter { get; private set; }

            public List<File> Files { get; private set; }

            public List<string> TagsChanged { get; } = new List<string>();

            public List<string> KeyListChanged { get; } = new List<string>();

            public List<SimpleIpcMessage> Messages { get; } = new List<SimpleIpcMessage>();

            /// <summary>Runs what the library queued for later.</summary>
            public void Flush()
            {
                // An Invoke at Background priority returns only after the dispatcher has run the
                // work queued ahead of it at that priority or higher.
                Adapter.Invoke(library => { }, DispatcherPriority.Background);
            }

            /// <summary>The index by names: each file's tags, then each tag's files.</summary>
            public string Index(MediaLibrary library)
            {
                // Name lookups by key, cast to int to match the keys decoded below.
                var tags = library.Entities.Tag.ToDictionary(t => (int)t.PKTag, t => t.TagName);
                var files = library.Entities.File.ToDictionary(f => (int)f.PKFile, f => f.FileName);
                // Rows with KeyNumber 0 are skipped. Ordering by KeyType puts file rows before tag
                // rows, as the expected strings show. Each row prints its own name, then the names
                // decoded from its key list, looked up in the other table.
                return string.Join(" ", library.Entities.FileTag2.ToList().Where(ft => ft.KeyNumber > 0).OrderBy(ft => ft.KeyType).ThenBy(ft => ft.PrimaryKey).Select(ft =>
                    (ft.KeyType == (byte)FileTagType.File ? files : tags)[(int)ft.PrimaryKey] + ":" +
                    Names(FileTag2.GetAllPrimaryKeyFromBinary(ft.KeyList, ft.KeyNumber).Select(k => ft.KeyType == (byte)FileTagType.File ? tags[k] : files[k]))));
            }

            public void Dispose()
            {
                ipc.Dispose();
                Adapter.Close();
            }
        }
    }
}
