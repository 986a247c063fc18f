namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    /// <summary>
    /// Counts of the library files in an indexed folder and its subfolders.
    /// </summary>
    public interface IReadOnlyFolderStatistics
    {
        /// <summary>
        /// Gets the number of picture files.
        /// </summary>
        int PictureCount { get; }

        /// <summary>
        /// Gets the number of music files.
        /// </summary>
        int MusicCount { get; }

        /// <summary>
        /// Gets the number of video files.
        /// </summary>
        int VideoCount { get; }

        /// <summary>
        /// Gets the number of edited files, of any media kind.
        /// </summary>
        int EditedCount { get; }

        /// <summary>
        /// Gets the number of files, of any media kind.
        /// </summary>
        int TotalCount { get; }
    }
}
