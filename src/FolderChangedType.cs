namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Describes kind of changing of folder
    /// </summary>
    public enum FolderChangedType
    {
        /// <summary>
        /// Folder is added
        /// </summary>
        Added = 0,

        /// <summary>
        /// Folder is deleted
        /// </summary>
        Deleted = 1
    }
}
