namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    ///     Defines in which state tags can occur in one smart album filter expression
    /// </summary>
    public enum SmartAlbumTagState
    {
        /// <summary>
        ///     tag inclution
        /// </summary>
        Included = 0,

        /// <summary>
        ///     tag exclution
        /// </summary>
        Excluded = 1
    }
}
