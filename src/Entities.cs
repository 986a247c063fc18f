using System;
using System.Collections.Generic;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Data.SQLite;
using System.Threading;
using Ellemex.Framework.MediaLibrary.Helper;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core;

namespace Ellemex.Framework.MediaLibrary {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("EdmxTool", "1.0.0.0")]
    public class Entities : ObjectContext {
        private int saveChangesAccessCounter = 0;
        private MediaLibrary mediaLibrary;
        private ObjectSet<Drive> _Drive;
        private ObjectSet<File> _File;
        private ObjectSet<Folder> _Folder;
        private ObjectSet<Playlist> _Playlist;
        private ObjectSet<PlaylistFile> _PlaylistFile;
        private ObjectSet<Slideshow> _Slideshow;
        private ObjectSet<SlideshowFile> _SlideshowFile;
        private ObjectSet<FileGroupedByMediaKindView> _FileGroupedByMediaKindView;
        private ObjectSet<FolderConfiguration> _FolderConfiguration;
        private ObjectSet<Configuration> _Configuration;
        private ObjectSet<Property> _Property;
        private ObjectSet<Face> _Face;
        private ObjectSet<Person> _Person;
        private ObjectSet<FaceGroup> _FaceGroup;
        private ObjectSet<FaceGroupPerson> _FaceGroupPerson;
        private ObjectSet<Tag> _Tag;
        private ObjectSet<FileTag> _FileTag;
        private ObjectSet<FileTag2> _FileTag2;
        private ObjectSet<SmartAlbum> _SmartAlbum;
        private ObjectSet<SmartAlbumTag> _SmartAlbumTag;
        private ObjectSet<Place> _Place;
        private ObjectSet<PlaceFile> _PlaceFile;
        private ObjectSet<Share> _Share;
        private ObjectSet<ShareFile> _ShareFile;

        public MediaLibrary MediaLibrary {
            get { return this.mediaLibrary; }

            internal set {
                this.mediaLibrary = value;
                this.OnMediaLibrarySet();
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506")]
        internal void Save(bool isReportChange, StartWriteBack startWriteBack = StartWriteBack.No, bool reportImmediately = true) {
            //We need to check the access even for save calls, though not with the usual VerifyAccess call.
            try {
                Interlocked.Increment(ref this.saveChangesAccessCounter);

                //We want to fix the isDeleted flag in case it has not been properly set.
                foreach (var stateEntry in this.ObjectStateManager.GetObjectStateEntries(EntityState.Deleted)) {
                    EntityBase entityBase = stateEntry.Entity as EntityBase;
                    if (entityBase != null) {
                        if (entityBase.IsDeleted == false) {
                            entityBase.IsDeleted = true;
                        }
                    }
                }

                var stateEntries = this.ObjectStateManager.GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified);
                if (!stateEntries.Any()) return;

                var dictionary = stateEntries.ToLookup(stateEntry => stateEntry.Entity.GetType());
                var modifications = new ModificationsCollection(dictionary, this.MediaLibrary, this.MediaLibrary.ReportImmediately ? null : (bool?)reportImmediately);

                var stopTime = DateTime.Now;
                var sqliteLockingError = false;
                var changesCount = stateEntries.Count();
                SQLiteException sqliteException;
                var isSaved = false;
                while (sqliteLockingError || changesCount > 0) {
                    if (!sqliteLockingError) changesCount--;

                    try {
                        base.SaveChanges();
                        isSaved = true;
                        break;
                    }
                    catch (OptimisticConcurrencyException ex) {
                        sqliteLockingError = false;

                        if (ex.StateEntries.Count == 0) Trace.TraceError("Optimistic concurrency issue cannot be resolved.");
                        var stateEntry = ex.StateEntries[0];
                        RemoveEntityFromContextAndCleanupReportedFilesAndLogException(modifications, stateEntry, ex);
                    }
                    catch (UpdateException ex) {
                        sqliteLockingError = false;

                        var errorCount = ex.StateEntries.Count;
                        var stateEntry = ex.StateEntries[0];
                        var entryState = stateEntry.State;

                        //We need to remove the entry here or we will not make any progress.
                        RemoveEntityFromContextAndCleanupReportedFilesAndLogException(modifications, stateEntry, ex);
                    }
                    catch (Exception exception) when ((sqliteException = exception.FindException<SQLiteException>()) != null) {
                        if (sqliteException.ResultCode == SQLiteErrorCode.Busy) {
                            if (!sqliteLockingError) {
                                stopTime = DateTime.Now.AddMinutes(3);
                                sqliteLockingError = true;
                            }
                            else if (stopTime > DateTime.Now) {
                                Thread.Sleep(100);
                            }
                            else {
                                break;
                            }
                        }
                        else {
                            DiskFullHandler.HandleIfDiskFullException(sqliteException);
                        }
                    }
                    catch (Exception ex) {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }

                //The last update needs to be updated even if the save failed for some reason.
                this.MediaLibrary.LastUpdate = DateTime.Now;

                //Changes that were not saved stay in the context and are reported by the save that stores them.
                if (isReportChange && isSaved) {
                    modifications.ReportChanges(this.MediaLibrary.LastUpdate, startWriteBack);
                }
            }
            finally {
                Interlocked.Decrement(ref this.saveChangesAccessCounter);
            }
        }

        private static void RemoveEntityFromContextAndCleanupReportedFilesAndLogException(ModificationsCollection modifications, ObjectStateEntry stateEntry, Exception exception) {
            modifications.Remove(stateEntry.Entity, stateEntry.State);

            //First get the file - it's nulled out when the entity is removed.
            File file = null;
            try {
                file = stateEntry.Entity as File;
            }
            catch (InvalidOperationException) {
                //This is expected when the state entry is deleted
            }

            var entityState = stateEntry.State;
            EntityBase.RemoveFromContext(stateEntry);

            try {
                if (file != null && exception != null) {
                    Trace.TraceInformation("Database update failed: {0}", exception.Message);
                    Trace.TraceInformation("Exception callstack: {0}", exception.ToString());
                    Trace.TraceInformation("Exception operation: File {0} {1}{2}{3}{4}", entityState, file.Folder.Drive.DriveName, file.Folder.FolderName, file.FileName, file.Extension);
                }
            }
            catch (NullReferenceException nullReferenceException) {
                System.Diagnostics.Trace.TraceInformation("Exception logging failed: {0}", nullReferenceException.Message);
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic",
            Justification = "We need to override the base member.")]
        public new int SaveChanges() {
            throw new NotImplementedException("You must call Save(), not SaveChanges()!");
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "acceptChangesDuringSave",
            Justification = "We need to override the base member.")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic",
            Justification = "We need to override the base member.")]
        public new int SaveChanges(bool acceptChangesDuringSave) {
            throw new NotImplementedException("You must call Save(), not SaveChanges()!");
        }

        public bool CheckAccess() {
            return this.MediaLibrary.CheckAccess();
        }

        [Conditional("DEBUG")]
        public void VerifyAccess() {
            this.MediaLibrary.VerifyAccess();
        }

        private void OnMediaLibrarySet() {
        }

        public Entities() : base("name=Entities", "Entities") {
            this.OnContextCreated();
        }

        public Entities(string connectionString) : base(connectionString, "Entities") {
            this.OnContextCreated();
        }

        public Entities(EntityConnection connection) : base(connection, "Entities") {
            this.OnContextCreated();
        }

        private void OnContextCreated() {
            this.SavingChanges += (sender, e) => { };
        }

        public ObjectSet<Drive> Drive {
            get {
                if (this._Drive == null) {
                    this._Drive = this.CreateObjectSet<Drive>("Drive");
                }
                return this._Drive;
            }
        }

        public ObjectSet<File> File {
            get {
                if (this._File == null) {
                    this._File = this.CreateObjectSet<File>("File");
                }
                return this._File;
            }
        }

        public ObjectSet<Folder> Folder {
            get {
                if (this._Folder == null) {
                    this._Folder = this.CreateObjectSet<Folder>("Folder");
                }
                return this._Folder;
            }
        }

        public ObjectSet<Playlist> Playlist {
            get {
                if (this._Playlist == null) {
                    this._Playlist = this.CreateObjectSet<Playlist>("Playlist");
                }
                return this._Playlist;
            }
        }

        public ObjectSet<PlaylistFile> PlaylistFile {
            get {
                if (this._PlaylistFile == null) {
                    this._PlaylistFile = this.CreateObjectSet<PlaylistFile>("PlaylistFile");
                }
                return this._PlaylistFile;
            }
        }

        public ObjectSet<Slideshow> Slideshow {
            get {
                if (this._Slideshow == null) {
                    this._Slideshow = this.CreateObjectSet<Slideshow>("Slideshow");
                }
                return this._Slideshow;
            }
        }

        public ObjectSet<SlideshowFile> SlideshowFile {
            get {
                if (this._SlideshowFile == null) {
                    this._SlideshowFile = this.CreateObjectSet<SlideshowFile>("SlideshowFile");
                }
                return this._SlideshowFile;
            }
        }

        internal ObjectSet<FileGroupedByMediaKindView> FileGroupedByMediaKindView {
            get {
                if (this._FileGroupedByMediaKindView == null) {
                    this._FileGroupedByMediaKindView = this.CreateObjectSet<FileGroupedByMediaKindView>("FileGroupedByMediaKindView");
                }
                return this._FileGroupedByMediaKindView;
            }
        }

        internal ObjectSet<FolderConfiguration> FolderConfiguration {
            get {
                if (this._FolderConfiguration == null) {
                    this._FolderConfiguration = this.CreateObjectSet<FolderConfiguration>("FolderConfiguration");
                }
                return this._FolderConfiguration;
            }
        }

        public ObjectSet<Configuration> Configuration {
            get {
                if (this._Configuration == null) {
                    this._Configuration = this.CreateObjectSet<Configuration>("Configuration");
                }
                return this._Configuration;
            }
        }

        internal ObjectSet<Property> Property {
            get {
                if (this._Property == null) {
                    this._Property = this.CreateObjectSet<Property>("Property");
                }
                return this._Property;
            }
        }

        public ObjectSet<Face> Face {
            get {
                if (this._Face == null) {
                    this._Face = this.CreateObjectSet<Face>("Face");
                }
                return this._Face;
            }
        }

        public ObjectSet<Person> Person {
            get {
                if (this._Person == null) {
                    this._Person = this.CreateObjectSet<Person>("Person");
                }
                return this._Person;
            }
        }

        public ObjectSet<FaceGroup> FaceGroup {
            get {
                if (this._FaceGroup == null) {
                    this._FaceGroup = this.CreateObjectSet<FaceGroup>("FaceGroup");
                }
                return this._FaceGroup;
            }
        }

        public ObjectSet<FaceGroupPerson> FaceGroupPerson {
            get {
                if (this._FaceGroupPerson == null) {
                    this._FaceGroupPerson = this.CreateObjectSet<FaceGroupPerson>("FaceGroupPerson");
                }
                return this._FaceGroupPerson;
            }
        }

        public ObjectSet<Tag> Tag {
            get {
                if (this._Tag == null) {
                    this._Tag = this.CreateObjectSet<Tag>("Tag");
                }
                return this._Tag;
            }
        }

        public ObjectSet<FileTag> FileTag {
            get {
                if (this._FileTag == null) {
                    this._FileTag = this.CreateObjectSet<FileTag>("FileTag");
                }
                return this._FileTag;
            }
        }

        public ObjectSet<FileTag2> FileTag2 {
            get {
                if (this._FileTag2 == null) {
                    this._FileTag2 = this.CreateObjectSet<FileTag2>("FileTag2");
                }
                return this._FileTag2;
            }
        }

        public ObjectSet<SmartAlbum> SmartAlbum {
            get {
                if (this._SmartAlbum == null) {
                    this._SmartAlbum = this.CreateObjectSet<SmartAlbum>("SmartAlbum");
                }
                return this._SmartAlbum;
            }
        }

        public ObjectSet<SmartAlbumTag> SmartAlbumTag {
            get {
                if (this._SmartAlbumTag == null) {
                    this._SmartAlbumTag = this.CreateObjectSet<SmartAlbumTag>("SmartAlbumTag");
                }
                return this._SmartAlbumTag;
            }
        }

        public ObjectSet<Place> Place {
            get {
                if (this._Place == null) {
                    this._Place = this.CreateObjectSet<Place>("Place");
                }
                return this._Place;
            }
        }

        public ObjectSet<PlaceFile> PlaceFile {
            get {
                if (this._PlaceFile == null) {
                    this._PlaceFile = this.CreateObjectSet<PlaceFile>("PlaceFile");
                }
                return this._PlaceFile;
            }
        }

        public ObjectSet<Share> Share {
            get {
                if (this._Share == null) {
                    this._Share = this.CreateObjectSet<Share>("Share");
                }
                return this._Share;
            }
        }

        public ObjectSet<ShareFile> ShareFile {
            get {
                if (this._ShareFile == null) {
                    this._ShareFile = this.CreateObjectSet<ShareFile>("ShareFile");
                }
                return this._ShareFile;
            }
        }

        internal IQueryable<PlaylistFileEntry> PlaylistFileEntry {
            get {
                return from playlistFile in this.PlaylistFile
                       join file in this.File on playlistFile.FKFile equals file.PKFile
                       select new PlaylistFileEntry { PlaylistFile = playlistFile, File = file };
            }
        }

        public void AddToDrive(Drive drive) {
            this.AddObject("Drive", drive);
        }

        public void AddToFile(File file) {
            this.AddObject("File", file);
        }

        public void AddToFolder(Folder folder) {
            this.AddObject("Folder", folder);
        }

        public void AddToPlaylist(Playlist playlist) {
            this.AddObject("Playlist", playlist);
        }

        public void AddToPlaylistFile(PlaylistFile playlistFile) {
            this.AddObject("PlaylistFile", playlistFile);
        }

        public void AddToSlideshow(Slideshow slideshow) {
            this.AddObject("Slideshow", slideshow);
        }

        public void AddToSlideshowFile(SlideshowFile slideshowFile) {
            this.AddObject("SlideshowFile", slideshowFile);
        }

        internal void AddToFileGroupedByMediaKindView(FileGroupedByMediaKindView fileGroupedByMediaKindView) {
            this.AddObject("FileGroupedByMediaKindView", fileGroupedByMediaKindView);
        }

        internal void AddToFolderConfiguration(FolderConfiguration folderConfiguration) {
            this.AddObject("FolderConfiguration", folderConfiguration);
        }

        public void AddToConfiguration(Configuration configuration) {
            this.AddObject("Configuration", configuration);
        }

        public void AddToProperty(Property property) {
            this.AddObject("Property", property);
        }

        public void AddToFace(Face face) {
            this.AddObject("Face", face);
        }

        public void AddToPerson(Person person) {
            this.AddObject("Person", person);
        }

        public void AddToFaceGroup(FaceGroup faceGroup) {
            this.AddObject("FaceGroup", faceGroup);
        }

        public void AddToFaceGroupPerson(FaceGroupPerson faceGroupPerson) {
            this.AddObject("FaceGroupPerson", faceGroupPerson);
        }

        public void AddToTag(Tag tag) {
            this.AddObject("Tag", tag);
        }

        public void AddToFileTag(FileTag fileTag) {
            this.AddObject("FileTag", fileTag);
        }

        public void AddToFileTag2(FileTag2 fileTag2) {
            this.AddObject("FileTag2", fileTag2);
        }

        public void AddToSmartAlbum(SmartAlbum smartAlbum) {
            this.AddObject("SmartAlbum", smartAlbum);
        }

        public void AddToSmartAlbumTag(SmartAlbumTag smartAlbumTag) {
            this.AddObject("SmartAlbumTag", smartAlbumTag);
        }

        public void AddToPlace(Place place) {
            this.AddObject("Place", place);
        }

        public void AddToPlaceFile(PlaceFile placeFile) {
            this.AddObject("PlaceFile", placeFile);
        }

        public void AddToShare(Share share) {
            this.AddObject("Share", share);
        }

        public void AddToShareFile(ShareFile shareFile) {
            this.AddObject("ShareFile", shareFile);
        }
    }

    internal static class LookupExtensions {
        /// <summary>
        /// Similar to the indexer but ensures that an empty enumerable is returned when the lookup is null or the key does not exist.
        /// </summary>
        public static IEnumerable<TElement> TryGetValues<TKey, TElement>(this ILookup<TKey, TElement> lookup, TKey key) {
            if (lookup == null || !lookup.Contains(key)) {
                return Enumerable.Empty<TElement>();
            }

            return lookup[key];
        }
    }

    public class Modification {
        public Modification(object oldValue, object newValue) {
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public class EntityWithModifications<TEntity> {
        public EntityWithModifications(TEntity entity, IDictionary<string, Modification> modifications) {
            this.Entity = entity;
            this.Modifications = modifications;
        }

        public TEntity Entity { get; private set; }
        public IDictionary<string, Modification> Modifications { get; private set; }
    }

    internal static class ObjectStateEntryExtensions {
        public static EntityWithModifications<TEntity> GetEntityWithModifications<TEntity>(this ObjectStateEntry self) {
            if (self == null) {
                throw new ArgumentNullException("self");
            }

            var dictionary = new Dictionary<string, Modification>();
            foreach (var propertyName in self.GetModifiedProperties()) {
                var originalValue = self.OriginalValues.GetValue(self.OriginalValues.GetOrdinal(propertyName));
                var newValue = self.CurrentValues.GetValue(self.CurrentValues.GetOrdinal(propertyName));
                dictionary.Add(propertyName, new Modification(originalValue, newValue));
            }

            return new EntityWithModifications<TEntity>((TEntity)self.Entity, dictionary);
        }
    }
}
