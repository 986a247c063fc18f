namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    ///     Defines a enum containing the tag types for smart albums.
    /// </summary>
    public enum SmartAlbumTagType
    {
        /// <summary>
        /// undefined tag
        /// </summary>
        None = 0,

        /// <summary>
        ///     a normal tag
        /// </summary>
        NormalTag = 1,

        /// <summary>
        ///     a person tag
        /// </summary>
        PersonTag = 2,

        /// <summary>
        ///     a geo tag
        /// </summary>
        GeoTag = 3,
    }
}
