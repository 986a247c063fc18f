namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Define cleaning types used when doing the cleaning for orphan file and cotent group
    /// </summary>
    public enum CleaningType
    {
        /// <summary>
        /// Do not any cleanings
        /// </summary>
        None = 0x00,
        /// <summary>
        /// Orphan files can be destroyed
        /// </summary>
        OrphanFiles = 0x01
    }
}
