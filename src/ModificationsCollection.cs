using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// The modifications of one save, one <see cref="Modifications{T}"/> per reported entity type,
    /// each reporting to its MediaLibrary.Report method. A type is tracked with its property
    /// changes exactly when its report reads ModifiedWModifications.
    /// </summary>
    internal class ModificationsCollection
    {
        private readonly MediaLibrary mediaLibrary;
        private readonly FileModifications files;
        private readonly List<IModifications> modifications = new List<IModifications>();

        /// <param name="reportImmediately">Null when the library reports every change at once;
        /// otherwise whether file changes of this save are reported now or collected.</param>
        public ModificationsCollection(ILookup<Type, ObjectStateEntry> stateEntriesByType, MediaLibrary mediaLibrary, bool? reportImmediately)
        {
            this.mediaLibrary = mediaLibrary;
            this.files = new FileModifications(stateEntriesByType, mediaLibrary.ReportFilesChanged, reportImmediately ?? true);
            this.modifications.Add(this.files);
            this.modifications.Add(new Modifications<Folder>(stateEntriesByType, mediaLibrary.ReportFolderChanges));
            this.modifications.Add(new Modifications<Drive>(stateEntriesByType, mediaLibrary.ReportDriveChanges));
            this.modifications.Add(new Modifications<PlaylistFile>(stateEntriesByType, mediaLibrary.ReportPlaylistFilesChanged, ModificationType.AddedDeleted));
            this.modifications.Add(new Modifications<Playlist>(stateEntriesByType, mediaLibrary.ReportPlaylistsChanged));
            this.modifications.Add(new Modifications<Tag>(stateEntriesByType, mediaLibrary.ReportTagsChanged, ModificationType.AllWithModifications));
            this.modifications.Add(new Modifications<Person>(stateEntriesByType, mediaLibrary.ReportPersonChanged, ModificationType.AllWithModifications));
            this.modifications.Add(new Modifications<Face>(stateEntriesByType, mediaLibrary.ReportFaceChanged, ModificationType.AllWithModifications));
            this.modifications.Add(new Modifications<SmartAlbumTag>(stateEntriesByType, mediaLibrary.ReportSmartAlbumTagsChanged, ModificationType.AddedDeleted));
            this.modifications.Add(new Modifications<SmartAlbum>(stateEntriesByType, mediaLibrary.ReportSmartAlbumsChanged));
            this.modifications.Add(new Modifications<Place>(stateEntriesByType, mediaLibrary.ReportPlaceChanged, ModificationType.AllWithModifications));
            this.modifications.Add(new Modifications<PlaceFile>(stateEntriesByType, mediaLibrary.ReportPlaceFileChanged, ModificationType.AllWithModifications));
            this.modifications.Add(new Modifications<Share>(stateEntriesByType, mediaLibrary.ReportShareChanged, ModificationType.AllWithModifications));
            this.modifications.Add(new Modifications<ShareFile>(stateEntriesByType, mediaLibrary.ReportShareFileChanged, ModificationType.AllWithModifications));
        }

        /// <summary>
        /// Drops an entity whose save failed, so it is not reported.
        /// </summary>
        public void Remove(object entity, EntityState state)
        {
            if (entity == null)
            {
                return;
            }

            foreach (var modification in this.modifications.Where(m => m.UnderlyingType == entity.GetType()))
            {
                modification.Remove(entity, state);
            }
        }

        /// <summary>
        /// Reports every type, files first, then starts writing metadata back into the added and
        /// modified files when asked to.
        /// </summary>
        public void ReportChanges(DateTime lastUpdateOfMediaLibrary, StartWriteBack startWriteBack)
        {
            foreach (var modification in this.modifications)
            {
                modification.ReportChanges(lastUpdateOfMediaLibrary);
            }

            if (startWriteBack != StartWriteBack.No)
            {
                WriteBackMetadataTask.StartTask(this.mediaLibrary, this.mediaLibrary.LibraryAdapter.TaskScheduler, this.files);
            }
        }
    }
}
