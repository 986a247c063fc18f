// Stand-in for the maker's framework (SmmContracts), not served by any registry: the contracts
// of the host's services handed to LibraryAdapter, with the members src/ calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace Ellemex.Framework.SmmContracts
{
    /// <summary>
    /// The global metadata service: reads the facts of media files, stores and returns their
    /// properties and keeps change indexes. Targets are filled through their [MetadataIdentifier]
    /// members.
    /// </summary>
    public interface IGlobalMetadataProvider
    {
        /// <summary>The index no change ever gets; returned when nothing was stored.</summary>
        long InvalidChangeIndex { get; }

        long LastChangeMetadataIndex { get; }

        long LastChangePathMapperIndex { get; }

        void AdvancedGetMetadata(IMediaPath path, object target, DateTime lastWriteTimeUtc, GmdsUpdate update);

        void AssignMetadata(IObjectMetadata metadata, object target);

        IObjectMetadata GetMetadata(IMediaPath path, IEnumerable<IPropertyKey> keys, DateTime lastWriteTimeUtc, GmdsUpdate update);

        IEnumerable<IObjectMetadata> GetManyMetadata(IEnumerable<MediaObjectId> objectIds, IEnumerable<IPropertyKey> keys, IEnumerable<DateTime> lastWriteTimesUtc);

        /// <summary>The keys named by the [MetadataIdentifier] members of a type.</summary>
        IEnumerable<IPropertyKey> GetRequiredMetadata(Type targetType);

        /// <summary>Stores the properties; returns the change index, or InvalidChangeIndex.</summary>
        long StoreMetadata(MediaObjectId objectId, IPropertyContainer properties, DateTime fileModificationTime, GmdpStoreOptions options);

        long DeleteMetadataProperties(MediaObjectId objectId, IEnumerable<IPropertyKey> keys, DateTime fileModificationTime, GmdpStoreOptions options);

        /// <summary>The objects changed with an index in (start, end].</summary>
        IEnumerable<IMediaObjectId> GetChangedObjectIds(long start, long end);

        /// <summary>The change indexes made through this instance since the last ClearChangeIndexes.</summary>
        IEnumerable<long> GetChangeIndexes();

        void ClearChangeIndexes();

        /// <summary>Writes pending changes to the store.</summary>
        void ForceGmdsUpdate();

        /// <summary>A value of the service's own configuration; null when not set.</summary>
        string GetConfiguration(string key);
    }

    /// <summary>
    /// The thumbnail store.
    /// </summary>
    public interface IGlobalStreamThumbnailProvider
    {
        bool IsThumbnailExisting(IMediaPath path, ThumbnailSize size, DateTime fileModificationTime);

        /// <summary>The thumbnail, or null when there is none.</summary>
        Stream GetThumbnailStream(ThumbnailQuery query);

        void PutThumbnail(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime, Stream thumbnail);
    }

    /// <summary>
    /// The old thumbnail store, which keeps each thumbnail as a file.
    /// </summary>
    public interface IGlobalThumbnailProvider
    {
        bool IsThumbnailExisting(IMediaPath path, ThumbnailSize size, DateTime fileModificationTime);

        /// <summary>The thumbnail's file, or null when there is none.</summary>
        IMediaPath GetThumbnail(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime);
    }

    /// <summary>
    /// Gives media paths stable object ids (folder id plus base name) and logs moves and renames.
    /// </summary>
    public interface IObjectIdPathMapper
    {
        MediaObjectId GetObjectId(IMediaPath path);

        IEnumerable<MediaObjectId> GetObjectIds(IEnumerable<IMediaPath> paths);

        MediaObjectId GetObjectIdFromBaseName(long folderId, string baseName, bool isFolder);

        IMediaPath GetPathToObject(MediaObjectId objectId);

        /// <summary>The changes logged with an index in (start, end], oldest first.</summary>
        IEnumerable<IMediaObjectIdChange> GetChangesBetweenIndexes(long start, long end);
    }

    /// <summary>
    /// Short messages between the instances of the host; a broadcast reaches every instance but
    /// the sender.
    /// </summary>
    public interface ISimpleIpc
    {
        int SenderId { get; }

        event EventHandler<ISimpleIpcEventArgs> MessageReceived;

        void Broadcast(SimpleIpcMessage message);
    }

    public interface ISimpleIpcEventArgs
    {
        SimpleIpcMessage Message { get; }

        int SenderId { get; }
    }

    /// <summary>
    /// The indexer settings shared by every installation (see ISharedDataStoreObject).
    /// </summary>
    public interface ISharedIndexedFolderSettings
    {
        IEnumerable<IMediaObjectId> FolderIds { get; }

        bool IncludeWindowsLibrary { get; set; }

        void AddFolders(IEnumerable<MediaObjectId> folderIds);

        void RemoveFolder(MediaObjectId folderId);
    }

    /// <summary>
    /// Shared data with a version that grows with each change.
    /// </summary>
    public interface ISharedDataStoreObject
    {
        int DataVersion { get; }

        /// <summary>The version of data that was never written.</summary>
        int FreshDataVersion { get; }

        /// <summary>Loads the current data from the store.</summary>
        void Retrieve();

        event EventHandler DataChanged;
    }
}
