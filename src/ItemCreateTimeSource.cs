namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Describes the source of the item's created datetime.
    /// </summary>
    public enum ItemCreateTimeSource
    {
        /// <summary>
        /// There is no source of createdtime information.
        /// </summary>
        None = 0,

        /// <summary>
        /// created time source defined by exif datetime original of media item
        /// </summary>
        ExifDateTimeOriginal = 1,

        /// <summary>
        /// created time source defined by exif datetime of media item
        /// </summary>
        ExifDateTime = 2,

        /// <summary>
        /// created time source defined by quicktime create time tag in mp4 files.
        /// </summary>
        MP4CreationTime = 3,

        /// <summary>
        /// created time source defined by file system creation time of the media item 
        /// </summary>
        CreationTime = 4,

        /// <summary>
        /// created time source defined by file system modification time of the media item 
        /// </summary>
        ModificationTime = 5
    }
}
