/*
 * Declares a serializable exception derived from IndexedFolderException, so a handler catching the
 * base type also catches it; each constructor only forwards to the base.
 */
namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class FolderNotWatchedException : IndexedFolderException
    {
        public FolderNotWatchedException()
        {
        }

        public FolderNotWatchedException(string message) : base(message)
        {
        }

        public FolderNotWatchedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Used when deserializing; the base restores the message and inner exception.
        /// </summary>
        protected FolderNotWatchedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
