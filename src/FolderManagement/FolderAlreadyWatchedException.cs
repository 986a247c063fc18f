/*
 * Reports that a folder is already being watched. It derives from IndexedFolderException, and each
 * constructor simply passes its arguments on to the base constructor.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    [Serializable]
    public class FolderAlreadyWatchedException : IndexedFolderException
    {
        public FolderAlreadyWatchedException()
        {
        }

        public FolderAlreadyWatchedException(string message)
            : base(message)
        {
        }

        public FolderAlreadyWatchedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Keep this constructor: serialization needs it to restore the exception, because the type
        /// is marked [Serializable].
        /// </summary>
        protected FolderAlreadyWatchedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
