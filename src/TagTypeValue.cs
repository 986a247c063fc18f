using System;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Enum for Different type of Tag
    /// </summary>
    public enum TagTypeValue
    {
        /// <summary>
        /// User created tag type
        /// </summary>
        UserTag = 0,

        /// <summary>
        /// for folder tag type
        /// </summary>
        FolderTag = 1,

        /// <summary>
        /// for useralbum tag type
        /// </summary>
        UserAlbumTag = 2,

        /// <summary>
        /// A tag that we found in existing metadata (default on initial load)
        /// </summary>
        MetadataTag = 3
    }
}
