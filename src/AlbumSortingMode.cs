using System;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Defines the album sorting mode
    /// </summary>
    public enum AlbumSortingMode
    {
        /// <summary>
        /// Album is sorted manually
        /// </summary>
        Manually = 0,

        /// <summary>
        /// Sort by taken data of media items
        /// </summary>
        Date = 1,

        /// <summary>
        /// Sorts by type of media items
        /// </summary>
        Type = 2,

        /// <summary>
        /// Sort by name of media items
        /// </summary>
        Name = 3,
    }
}
