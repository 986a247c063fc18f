using System;
using System.Linq;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Bits combine; test them with masks instead of equality, and keep each new value a single
    /// unused bit.
    /// </summary>
    [Flags]
    public enum FileStates
    {
        /// <summary>
        /// Zero is no flag; HasFlag(None) is always true.
        /// </summary>
        None = 0x00,
        FaceDetected = 0x01,

        /// <summary>
        /// indicates the file's tags should be persisted
        /// </summary>
        MetadataNeedWriteBack = 0x02,

        /// <summary>
        /// Presumably set while MetadataNeedWriteBack is being processed; both bits may be present
        /// together.
        /// </summary>
        MetadataWritingBack = 0x04,

        /// <summary>
        /// indicates a single file is deleted
        /// </summary>
        IsFileDeleting = 0x08,

        /// <summary>
        /// indicates that a file is deleted
        /// </summary>
        IsFileDeleted = 0x10,

        /// <summary>
        /// indicates whole folder is deleted
        /// </summary>
        IsFolderDeleting = 0x20,

        /// <summary>
        /// indicates if the file is deleted from Media Library
        /// </summary>
        IsRemoved = 0x40,

        /// <summary>
        /// indicates that exif gps data has been migrated to our own metadata tags
        /// </summary>
        GPSUpgraded = 0x80,

        /// <summary>
        /// indicates that location and places group of a file where created.
        /// <remarks>truncated dependencies: User has no manipulation on places and hemisphere group locations </remarks>
        /// </summary>
        PlaceAnalyzed = 0x100,

        /// <summary>
        /// indicates that the file has been backed up on another location. User can not change this state.
        /// </summary>
        IsFileBackedUp = 0x200
    }
}
