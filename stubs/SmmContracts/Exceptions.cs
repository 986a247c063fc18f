// Stand-in for the maker's framework (SmmContracts), not served by any registry: exceptions,
// written from their callers in src/.
using System;

namespace Ellemex.Framework.SmmContracts
{
    public class SmmException : Exception
    {
        public SmmException(string message)
            : base(message)
        {
        }

        public SmmException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A failure of the thumbnail store; InnerException tells the cause (InvalidDataException
    /// for a damaged store).
    /// </summary>
    public class ThumbnailProviderException : SmmException
    {
        public ThumbnailProviderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
