/*
 * Declares a serializable exception with the four usual constructors and no state of its own, so
 * the protected serialization constructor only passes info and context on to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Thrown when the media library cannot carry out a request.
    /// </summary>
    [Serializable]
    public class MediaLibraryException : Exception
    {
        public MediaLibraryException()
        {
        }

        public MediaLibraryException(string message)
            : base(message)
        {
        }

        public MediaLibraryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MediaLibraryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
