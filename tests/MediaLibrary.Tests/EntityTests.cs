/*
 * Tests face, person, group, place, share, property and configuration rows. Each test creates rows
 * through the entity classes' static helpers inside TestHost.Run, saves, and checks the stored
 * values and the change events the adapter raises. Every event is written down as
 * "added,modified,deleted", with Changes rendering the modified part, so one expected string array
 * covers a whole sequence of saves. Several tests check that a new row's key is higher than a
 * deleted one's, so rows left pointing at the old key stay unattached. Two tests open a second
 * adapter on the same folder to see what persists and what is read again from the store.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity.Core.Objects;
    using System.Linq;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Xunit;

    public class EntityTests
    {
        /// <summary>
        /// Every test here uses file scanning together with drive and folder management.
        /// </summary>
        private static TestAdapter NewAdapter(string folder)
        {
            return new TestAdapter(folder, LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement);
        }

        /// <summary>
        /// Imports one new a.jpg from a fresh folder and returns its key. Single throws unless
        /// exactly one file comes back.
        /// </summary>
        private static long ImportOne(MediaLibrary library)
        {
            return library.AddFiles(new[] { new TestMediaItem(TestHost.NewFile(TestHost.NewFolder(), "a.jpg")) }).Single().PKFile;
        }

        /// <summary>
        /// Flattens every modification of every entity into "key:old&gt;new" pairs joined by ";",
        /// sorted by property name, for example "PersonName:Ann&gt;Anna". An event with no
        /// modifications gives "".
        /// </summary>
        private static string Changes<T>(IEnumerable<EntityWithModifications<T>> modified)
        {
            return string.Join(";", modified.SelectMany(m => m.Modifications).OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value.OldValue + ">" + p.Value.NewValue));
        }

        [Fact]
        public void FacesNamePersonsAndReportOldAndNewValues()
        {
            var adapter = NewAdapter(TestHost.NewFolder());
            var faces = new List<string>();
            var persons = new List<string>();
            // Each event adds one string, so the list shows how many events fired and what each
            // one carried.
            adapter.FaceChanged += (s, e) => faces.Add(e.Added.Count() + "," + Changes(e.Modified) + "," + e.Deleted.Count());
            adapter.PersonChanged += (s, e) => persons.Add(e.Added.Count() + "," + Changes(e.Modified) + "," + e.Deleted.Count());
            // Set inside Run and read afterwards to build the expected face string.
            long personKey = 0;
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var fileKey = ImportOne(library);
                    // Saved before the person is created so CreateNewPerson can take face.PKFace
                    // as its key face.
                    var face = Face.CreateNewFace(library.Entities, fileKey, "guid-1", "0.1,0.1,0.3,0.3");
                    library.Save();
                    var person = Person.CreateNewPerson(library.Entities, "Ann", face.PKFace);
                    library.Save();
                    personKey = person.PKPerson;
                    // Three changes across face and person, stored by the single save after the
                    // group is created.
                    face.FKPerson = person.PKPerson;
                    face.State = FaceState.Confirmed;
                    person.PersonName = "Anna";
                    var group = FaceGroup.CreateNewFaceGroup(library.Entities, "Family", FaceGroupSortingMode.Place);
                    library.Save();
                    // A link row with key 0 between the new group and the person.
                    library.Entities.AddToFaceGroupPerson(FaceGroupPerson.CreateFaceGroupPerson(0, group.PKGroup, person.PKPerson));
                    library.Save();

                    // StoreWins reloads face and group from the database over their in-memory
                    // values, so the asserts below check what was stored.
                    library.Entities.Refresh(RefreshMode.StoreWins, new object[] { face, group });
                    Assert.Same(face, Face.GetFace(library.Entities, face.PKFace));
                    Assert.Equal(new[] { face }, Face.GetPhotoFaces(library.Entities, fileKey));
                    Assert.Equal(FaceState.Confirmed, face.State);
                    Assert.Same(person, Person.GetPerson(library.Entities, person.PKPerson));
                    Assert.Equal(face.PKFace, person.FKKeyFace);
                    Assert.Same(group, FaceGroup.GetFaceGroup(library.Entities, group.PKGroup));
                    Assert.Equal(FaceGroupSortingMode.Place, group.FaceGroupSortingMode);
                    Assert.Equal(new[] { person.PKPerson }, library.Entities.FaceGroupPerson.Where(l => l.FKGroup == group.PKGroup).Select(l => l.FKPerson));

                    // The keys of the newest person, group and face are not given out again, so
                    // new ones take over none of the rows that point at them.
                    library.Entities.DeleteObject(person);
                    library.Entities.DeleteObject(group);
                    library.Entities.DeleteObject(face);
                    library.Save();
                    var newPerson = Person.CreateNewPerson(library.Entities, "Cid", 0);
                    var newGroup = FaceGroup.CreateNewFaceGroup(library.Entities, "Friends", FaceGroupSortingMode.Place);
                    var newFace = Face.CreateNewFace(library.Entities, fileKey, "guid-2", "0.5,0.5,0.1,0.1");
                    library.Save();
                    // Each new key is higher than the key of the row deleted before it.
                    Assert.True(newPerson.PKPerson > personKey && newGroup.PKGroup > group.PKGroup && newFace.PKFace > face.PKFace);
                    Assert.Empty(library.Entities.Face.Where(f => f.FKPerson == newPerson.PKPerson));
                    Assert.Empty(library.Entities.FaceGroupPerson.Where(l => l.FKPerson == newPerson.PKPerson || l.FKGroup == newGroup.PKGroup));
                });
                // Four face events for six saves: added, modified (FKPerson from -1 to the
                // person's key, and StateInternal from 0 to 6), deleted, added again. Saves that
                // touched no face raised none.
                Assert.Equal(new[] { "1,,0", "0,FKPerson:-1>" + personKey + ";StateInternal:0>6,0", "0,,1", "1,,0" }, faces);
                // The person events follow the same four steps, and only PersonName shows as
                // modified.
                Assert.Equal(new[] { "1,,0", "0,PersonName:Ann>Anna,0", "0,,1", "1,,0" }, persons);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void PlacesLinkFilesAndReportTheirChanges()
        {
            var adapter = NewAdapter(TestHost.NewFolder());
            var places = new List<string>();
            var links = new List<string>();
            adapter.PlaceChanged += (s, e) => places.Add(e.Added.Count() + "," + Changes(e.Modified) + "," + e.Deleted.Count());
            adapter.PlaceFileChanged += (s, e) => links.Add(e.Added.Count() + "," + Changes(e.Modified) + "," + e.Deleted.Count());
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var fileKey = ImportOne(library);
                    var place = Place.CreatePlace(library.Entities, "Berlin", null, null, null, "Berlin", "Germany", "DE", "Berlin, Germany");
                    // AddFile returns the link row, which is later passed to RemoveFile.
                    var link = place.AddFile(fileKey);
                    library.Save();
                    Assert.Equal(new[] { fileKey }, library.Entities.PlaceFile.Where(p => p.FKPlace == place.PKPlace).Select(p => p.FKFile));
                    place.DisplayName = "Home";
                    library.Save();
                    // Removing the link and adding the same file again, before one save, gives a
                    // single PlaceFile event with one added and one deleted.
                    Place.RemoveFile(link);
                    place.AddFile(fileKey);
                    library.Save();
                    Place.Delete(place);
                    library.Save();
                    // A new place never takes over the links a deleted one left.
                    var next = Place.CreatePlace(library.Entities, null, null, null, null, null, null, null, "Next");
                    // The new place has no links, even though the deleted place left none behind
                    // to take over.
                    Assert.Equal(0, library.Entities.PlaceFile.Count(p => p.FKPlace == next.PKPlace));
                });
                // The modification shows DisplayName starting from the last CreatePlace argument.
                Assert.Equal(new[] { "1,,0", "0,DisplayName:Berlin, Germany>Home,0", "0,,1", "1,,0" }, places);
                // Two link events: the first save's add, and the remove-and-add save. The save
                // that deleted the place raised none for links.
                Assert.Equal(new[] { "1,,0", "1,,1" }, links);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void SharesLinkFilesAndReportTheirChanges()
        {
            var adapter = NewAdapter(TestHost.NewFolder());
            var shares = new List<string>();
            var links = new List<string>();
            adapter.ShareChanged += (s, e) => shares.Add(e.Added.Count() + "," + Changes(e.Modified) + "," + e.Deleted.Count());
            adapter.ShareFileChanged += (s, e) => links.Add(e.Added.Count() + "," + Changes(e.Modified) + "," + e.Deleted.Count());
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var fileKey = ImportOne(library);
                    var share = Share.CreateShare(library.Entities, "share-1", "a@example.org", "https://example.org/s/1", "Trip", (int)MediaKind.Picture);
                    // AddFile takes a remote file id that is stored in ShareFile.FileId.
                    var link = share.AddFile(fileKey, "remote-1");
                    library.Save();
                    Assert.Equal(new[] { "remote-1" }, library.Entities.ShareFile.Where(p => p.FKShare == share.PKShare && p.FKFile == fileKey).Select(p => p.FileId));
                    share.ShareDescription = "Holiday";
                    library.Save();
                    // As with places, the removal and the re-add are stored by one save.
                    Share.RemoveFile(link);
                    share.AddFile(fileKey, "remote-2");
                    library.Save();
                    Share.Delete(share);
                    library.Save();
                    var next = Share.CreateShare(library.Entities, "share-2", null, null, null, (int)MediaKind.Picture);
                    // The second share starts with no links.
                    Assert.Equal(0, library.Entities.ShareFile.Count(p => p.FKShare == next.PKShare));
                });
                // ShareDescription starts from the Trip value given to CreateShare.
                Assert.Equal(new[] { "1,,0", "0,ShareDescription:Trip>Holiday,0", "0,,1", "1,,0" }, shares);
                // As with places, the link events are one add, then one add with one delete.
                Assert.Equal(new[] { "1,,0", "1,,1" }, links);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void PropertiesReadBackEveryStoredKind()
        {
            var folder = TestHost.NewFolder();
            // One value per stored kind, including ulong.MaxValue, a non-ASCII string, an object
            // and null. All of them must read back equal after reopening.
            var values = new Dictionary<string, object>
            {
                { "bool", true }, { "char", 'x' }, { "double", 2.5 }, { "short", (short)-3 }, { "int", 42 },
                { "long", 1L << 40 }, { "float", 1.5f }, { "ushort", (ushort)3 }, { "uint", 7u }, { "ulong", ulong.MaxValue },
                { "date", new DateTime(2020, 2, 29, 13, 14, 15) }, { "string", "Grüße" }, { "object", new Version(1, 2, 3) }, { "null", null },
            };
            string scope = null;
            var adapter = NewAdapter(folder);
            try
            {
                TestHost.Run(adapter, library =>
                {
                    var owner = Playlist.CreateNewPlaylist(library.Entities, "Owner", PlaylistType.NormalList, AlbumSortingMode.Manually);
                    // The scope ties these properties to the playlist, and the test expects
                    // "Playlist:1".
                    scope = EntityBase.GetScopeOf(owner);
                    foreach (var pair in values)
                    {
                        Property.GetOrCreate(library.Entities, scope, pair.Key).Value = pair.Value;
                    }

                    // A value that cannot be serialised leaves the stored number as it was.
                    Assert.ThrowsAny<Exception>(() => Property.GetOrCreate(library.Entities, scope, "int").Value = new TestMediaItem("/x.jpg"));
                    library.Save();
                });
            }
            finally
            {
                adapter.Close();
            }

            // Checked after Run returns, from the value captured inside it.
            Assert.Equal("Playlist:1", scope);
            adapter = NewAdapter(folder);
            try
            {
                // A second adapter reads every key from the same file. Assert.Equal compares the
                // dictionaries by key and value.
                var read = adapter.Invoke(library => values.Keys.ToDictionary(k => k, k => Property.GetOrCreate(library.Entities, scope, k).Value));
                Assert.Equal(values, read);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void ConfigurationRowsAreFoundByKeyAndConverted()
        {
            var adapter = NewAdapter(TestHost.NewFolder());
            try
            {
                TestHost.Run(adapter, library =>
                {
                    library.Entities.AddToConfiguration(Configuration.CreateConfiguration(Configuration.ExcludeSmallImageFilesKey, "True"));
                    library.Entities.AddToConfiguration(Configuration.CreateConfiguration(Configuration.SmallImageSizeKey, "1024"));
                    // "yes" is stored as the text to see how ToBoolean handles a value that is not
                    // True.
                    library.Entities.AddToConfiguration(Configuration.CreateConfiguration(Configuration.IncludeWindowsLibrariesKey, "yes"));
                    library.Entities.AddToConfiguration(Configuration.CreateConfiguration("Test.Long", "12345678901"));
                    library.Save();

                    Assert.True(Configuration.GetEntryForSmallFileExclusion(library.Entities, Configuration.ExcludeSmallImageFilesKey).ToBoolean());
                    // A key with no row gives null, not an entry.
                    Assert.Null(Configuration.GetEntryForSmallFileExclusion(library.Entities, Configuration.ExcludeSmallMusicFilesKey));
                    Assert.Equal(1024, Configuration.GetConfiguration(library.Entities, Configuration.SmallImageSizeKey).ToInt32());
                    // "yes" reads as false, without an error.
                    Assert.False(Configuration.GetEntryForIncludeWindowsLibraries(library).ToBoolean());
                    // The stored text exceeds Int32 and reads back as a long. A missing key
                    // returns the default, 5.
                    Assert.Equal(12345678901L, library.ReadConfigurationValue("Test.Long", 5));
                    Assert.Equal(5L, library.ReadConfigurationValue("Test.Missing", 5));
                });
                // Only the image key is found, since no music exclusion key was added.
                Assert.Equal(new[] { Configuration.ExcludeSmallImageFilesKey }, Configuration.GetEntriesForSmallFileExclusion(adapter).Select(c => c.Key));
                // The version row written when the library was created is listed with the value
                // 2.0.
                Assert.Contains(Configuration.GetConfigurations(adapter), c => c.Key == Configuration.DatabaseVersionKey && c.Value == "2.0");
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void ReadConfigurationValueSeesAnotherWriter()
        {
            var folder = TestHost.NewFolder();
            var reader = NewAdapter(folder);
            // Two adapters on one folder, each with its own context.
            var writer = NewAdapter(folder);
            try
            {
                TestHost.Run(reader, library =>
                {
                    library.Entities.AddToConfiguration(Configuration.CreateConfiguration("Test.Count", "1"));
                    library.Save();
                });
                TestHost.Run(writer, library =>
                {
                    Configuration.GetConfiguration(library.Entities, "Test.Count").Value = "2";
                    library.Save();
                });
                // The reader's tracked entity still holds 1, while ReadConfigurationValue returns
                // the writer's 2. So ReadConfigurationValue reads the store, not the tracked row.
                var seen = reader.Invoke(library => Configuration.GetConfiguration(library.Entities, "Test.Count").Value + "," + library.ReadConfigurationValue("Test.Count", 0));
                Assert.Equal("1,2", seen);
            }
            finally
            {
                writer.Close();
                reader.Close();
            }
        }
    }
}
