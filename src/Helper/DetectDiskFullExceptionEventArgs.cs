/*
 * Carries an exception that the built-in checks could not classify to DetectDiskFullException
 * subscribers, who set IsDiskFull and, when it is true, Path for the handler to read back.
 */
using System;

namespace Ellemex.Framework.MediaLibrary.Helper
{
    public class DetectDiskFullExceptionEventArgs : EventArgs
    {
        private readonly Exception exception;

        public Exception Exception
        {
            get { return exception; }
        }

        public bool IsDiskFull { get; set; }

        public string Path { get; set; }

        internal DetectDiskFullExceptionEventArgs(Exception exception)
        {
            this.exception = exception;
            IsDiskFull = false;
        }
    }
}
