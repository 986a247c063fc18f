namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// value specifying whether media item/folder tag is meant for file or tag (based on ID)
    /// </summary>
    public enum FileTagType
    {
        /// <summary>
        /// value specifying that media item/folder tag is meant for file (based on Name)
        /// </summary>
        File = 0,

        /// <summary>
        /// value specifying that media item/folder tag is meant for tag (based on ID)
        /// </summary>
        Tag = 1
    }
}
