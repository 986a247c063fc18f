/*
 * Holds IsDiskFullException's verdict and, when the disk is full, the affected path.
 */
namespace Ellemex.Framework.MediaLibrary.Helper
{
    public class DiskFullExceptionResult
    {
        public bool IsDiskFull { get; set; }

        public string Path { get; set; }
    }
}
