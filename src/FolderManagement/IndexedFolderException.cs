/*
 * Base exception for indexed-folder errors: FolderNotWatchedException derives from it, and each
 * constructor passes message, inner exception or serialization state straight to Exception.
 */
namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class IndexedFolderException : Exception
    {
        public IndexedFolderException()
        {
        }

        public IndexedFolderException(string message) : base(message)
        {
        }

        public IndexedFolderException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected IndexedFolderException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
