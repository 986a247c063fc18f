using System;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Defines the smart album sorting mode
    /// </summary>
    public enum SmartAlbumSortMode
    {
        /// <summary>
        /// Sorts by date of media items
        /// </summary>
        Date = 0,

        /// <summary>
        /// Sorts by name of media items
        /// </summary>
        Name = 1,

        /// <summary>
        /// Sorts by type of media items
        /// </summary>
        Type = 2
    }
}
