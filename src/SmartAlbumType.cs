namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Defines the smart album category types.
    /// </summary>
    public enum SmartAlbumType
    {
        /// <summary>
        /// Default value, used only internaly
        /// </summary>
        None = default(int),

        /// <summary>
        /// predefined smart album
        /// </summary>
        RecentlyAdded = default(int) + 1, //1

        /// <summary>
        /// predefined smart album
        /// </summary>
        RecentlyModified = default(int) + 2, //2

        /// <summary>
        /// predefined smart album
        /// </summary>
        Rating1 = default(int) + 3, //3

        /// <summary>
        /// predefined smart album
        /// </summary>
        Rating2 = default(int) + 4, //4

        /// <summary>
        /// predefined smart album
        /// </summary>
        Rating3 = default(int) + 5, //5

        /// <summary>
        /// predefined smart album
        /// </summary>
        Rating4 = default(int) + 6, //6

        /// <summary>
        /// predefined smart album
        /// </summary>
        Rating5 = default(int) + 7, //7

        /// <summary>
        /// custom created smart album
        /// </summary>
        Normal = default(int) + 8, //8

        /// <summary>
        /// Empty smart album
        /// </summary>
        Empty = default(int) + 9 //9
    }
}
