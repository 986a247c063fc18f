/*
 * Reports that an indexed folder duplicates one already present. It inherits from
 * IndexedFolderException, and every constructor only forwards its arguments to the matching base
 * constructor.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    [Serializable]
    public class DuplicateIndexedFolderException : IndexedFolderException
    {
        public DuplicateIndexedFolderException()
        {
        }

        public DuplicateIndexedFolderException(string message)
            : base(message)
        {
        }

        public DuplicateIndexedFolderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The [Serializable] attribute relies on this constructor to rebuild the exception from
        /// serialized data, so it must stay even though nothing calls it directly.
        /// </summary>
        protected DuplicateIndexedFolderException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
