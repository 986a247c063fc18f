namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    ///   Defines the types of playlist.
    /// </summary>
    public enum PlaylistType
    {
        /// <summary>
        ///   A normal media list.
        /// </summary>
        NormalList = 0,

        /// <summary>
        ///   A burn list. (Redundant)
        /// </summary>
        BurnList = 1,

        /// <summary>
        ///   An album list
        /// </summary>
        AlbumList = 2,

        /// <summary>
        ///   A list of marked music items for burning.
        /// </summary>
        MusicMarkedList = 3,

        /// <summary>
        ///   A marked album that can be burned.
        /// </summary>
        AlbumMarkedList = 4,

        /// <summary>
        ///   User Group Album For Photo Album
        /// </summary>
        PhotoAlbumList = 5,

        /// <summary>
        ///   User Group Album For Video Album
        /// </summary>
        VideoAlbumList = 6,

        /// <summary>
        ///   An album list whose album spans several records (discs).
        /// </summary>
        MultiRecordAlbumList = 7,
    }
}
