namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Folder statistics summed from the rows of the file view; all counts are 0 until
    /// <see cref="Evaluate"/> is called.
    /// </summary>
    internal class FolderStatistics : IReadOnlyFolderStatistics
    {
        /// <param name="mediaLibrary">The library whose view rows are evaluated.</param>
        public FolderStatistics(MediaLibrary mediaLibrary)
        {
        }

        public int PictureCount { get; private set; }

        public int MusicCount { get; private set; }

        public int VideoCount { get; private set; }

        public int EditedCount { get; private set; }

        public int TotalCount { get; private set; }

        /// <summary>
        /// Adds the item counts of the rows; media kinds are matched without regard to case.
        /// </summary>
        public void Evaluate(IEnumerable<FileGroupedByMediaKindView> rows)
        {
            if (rows == null)
            {
                throw new ArgumentNullException("rows");
            }

            foreach (var row in rows)
            {
                this.TotalCount += row.ItemCount;
                if (row.IsEdited != 0)
                {
                    this.EditedCount += row.ItemCount;
                }

                if (string.Equals(row.MediaKindString, MediaLibrary.MediaKindPictureString, StringComparison.OrdinalIgnoreCase))
                {
                    this.PictureCount += row.ItemCount;
                }
                else if (string.Equals(row.MediaKindString, MediaLibrary.MediaKindMusicString, StringComparison.OrdinalIgnoreCase))
                {
                    this.MusicCount += row.ItemCount;
                }
                else if (string.Equals(row.MediaKindString, MediaLibrary.MediaKindVideoString, StringComparison.OrdinalIgnoreCase))
                {
                    this.VideoCount += row.ItemCount;
                }
            }
        }
    }
}
