namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Defines whether writing media file metadata should be executed and if so, with which priority
    /// </summary>
    public enum StartWriteBack
    {
        /// <summary>
        /// no media file metadata writing is executed
        /// </summary>
        No,

        /// <summary>
        /// media file metadata writing is executed with high priority this way
        /// </summary>
        HighPriority,

        /// <summary>
        /// media file metadata writing is executed with low priority this way
        /// </summary>
        LowPriority
    }
}
