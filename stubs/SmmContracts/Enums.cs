// Stand-in for the maker's framework (SmmContracts), not served by any registry: enumerations,
// with the members their callers in src/ name.
using System;

namespace Ellemex.Framework.SmmContracts
{
    /// <summary>
    /// What a library (LibraryAdapter) does; tested with bit masks.
    /// </summary>
    [Flags]
    public enum LibraryFeatures
    {
        FileScanner = 0x1,
        DriveManagement = 0x2,
        FolderManagement = 0x4,
        SynchronizableFolders = 0x8,
        SynchronizableFileScannerSettings = 0x10,
        /// <summary>File and folder names are kept URI-escaped in the database.</summary>
        NameNotPlainInDatabaseSmmSync = 0x20,
    }

    /// <summary>
    /// How the metadata service stores a change.
    /// </summary>
    [Flags]
    public enum GmdpStoreOptions
    {
        /// <summary>Record the change under the given file time even if the store has a newer one.</summary>
        ForceTimestampUpdate = 0x1,
        /// <summary>Tell the other instances of the change.</summary>
        PublishMetadataChange = 0x2,
        All = ForceTimestampUpdate | PublishMetadataChange,
    }

    /// <summary>
    /// When the metadata service reads the file again for a request.
    /// </summary>
    public enum GmdsUpdate
    {
        /// <summary>Read the file when the stored data is older than it.</summary>
        Allow,
        /// <summary>Read the file now, whatever is stored.</summary>
        Force,
        /// <summary>Read an outdated file before answering.</summary>
        Immediate,
        /// <summary>Answer from the store; an outdated file is read later.</summary>
        Lazy,
    }

    public enum ThumbnailSize
    {
        Medium,
        LargeDefault,
        ThumbnailBig,
        ThumbnailSmallButHighQuality,
    }

    public enum ThumbnailExtraction
    {
        /// <summary>Extract the thumbnail from the file when the store has none.</summary>
        Extract,
    }

    /// <summary>
    /// How well two volume descriptors name one volume; higher is better.
    /// </summary>
    public enum MatchingScore
    {
        Invalid = 0,
        Match = 1,
    }

    /// <summary>
    /// The messages instances exchange through ISimpleIpc.
    /// </summary>
    public enum SimpleIpcMessage
    {
        DbUpdated = 1,
        DatabaseChanged,
        MetadataUpdated,
        SyncTaskFinished,
        SyncTaskIncrementProgress,
        DashtImportRunningStart,
        GlobalThumbDbCorruption,
        MEDIALIB_IS_SAVING,
        MEDIALIB_IS_FINISHED_SAVING,
        RESTART_SYNC_SERVICE,
        CHANGE_VECTOR_UPDATED,
        SMM_SYNC_TASK_STARTED,
        SCAN_THREADS_BLOCKED,
        SCAN_THREADS_UNBLOCKED,
    }
}

namespace Ellemex.Framework.SmmContracts.MediaLibrary
{
    /// <summary>
    /// The kind of a media item (Music, Picture, Video, Audio) or of a scanned folder (Music,
    /// Pictures, Movies). The names are stored lower-cased in the database.
    /// </summary>
    public enum MediaKind
    {
        UndefinedMedia = 0,
        Music,
        Picture,
        Video,
        Pictures,
        Movies,
        /// <summary>Another name of Music: an item is "audio" where src tells music and video apart.</summary>
        Audio = Music,
    }
}
