/*
 * Classifies exceptions as disk-full failures and, on request, reports them through the static
 * DiskFull event. Classification searches the exception and its inner exceptions first for an
 * IOException, then for a COMException, and compares their HResult values. Only when neither is
 * present are DetectDiskFullException subscribers asked. HandleIfDiskFullException builds on
 * IsDiskFullException and raises DiskFull with a null sender.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Ellemex.Framework.MediaLibrary.Helper
{
    public static class DiskFullHandler
    {
        public static event EventHandler<DiskFullEventArgs> DiskFull;

        public static event EventHandler<DetectDiskFullExceptionEventArgs> DetectDiskFullException;

        /// <summary>
        /// Read by reflection from a non-public field. GetPath yields an empty string when the
        /// runtime has no such field.
        /// </summary>
        private static readonly FieldInfo FieldInfoIoExceptionFullPath =
            typeof(IOException).GetField("_maybeFullPath", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// NonPublic is included so the property is found whether its getter is public or not.
        /// </summary>
        private static readonly PropertyInfo PropertyInfoExceptionHResult =
            typeof(Exception).GetProperty("HResult", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public static void HandleIfDiskFullException(this Exception exception)
        {
            HandleIfDiskFullException(exception, String.Empty);
        }

        public static void HandleIfDiskFullException(this Exception exception, string path)
        {
            var result = exception.IsDiskFullException();

            if (result.IsDiskFull)
            {
                var handler = DiskFull;
                if (handler != null)
                {
                    // A non-empty path from the caller overrides the detected one. For a
                    // COMException the detected path is always empty, so the event reports an
                    // unknown path unless the caller gave one.
                    handler(null, new DiskFullEventArgs(String.IsNullOrEmpty(path) ? result.Path : path));
                }
            }
        }

        public static DiskFullExceptionResult IsDiskFullException(this Exception exception)
        {
            var result = new DiskFullExceptionResult()
                             {
                                 IsDiskFull = false,
                                 Path = String.Empty
                             };

            var ioException = exception.FindException<IOException>();
            if (ioException != null)
            {
                // An IOException anywhere in the chain decides the result alone, so a COMException
                // deeper in the chain is then never checked.
                result.IsDiskFull = ioException.IsDiskFullException();

                if (result.IsDiskFull)
                {
                    result.Path = ioException.GetPath();
                }
            }
            else
            {
                var comException = exception.FindException<COMException>();
                if (comException != null)
                {
                    result.IsDiskFull = comException.IsDiskFullException();
                }
                else
                {
                    var handler = DetectDiskFullException;
                    if (handler != null)
                    {
                        var eventArg = new DetectDiskFullExceptionEventArgs(exception);
                        // All subscribers share one event argument, so after the call the values
                        // left by the last subscriber to set them are used.
                        handler(null, eventArg);

                        result.IsDiskFull = eventArg.IsDiskFull;
                        if (result.IsDiskFull)
                        {
                            result.Path = eventArg.Path;
                        }
                    }
                }
            }

            return result;
        }

        private static bool IsDiskFullException(this IOException exception)
        {
            // Compares the exception's HResult with ERROR_DISK_FULL; Mono reports a full disk
            // (ENOSPC) as ERROR_HANDLE_DISK_FULL.
            var hresult = (int)PropertyInfoExceptionHResult.GetValue(exception, null);
            return (hresult == -2147024784 || hresult == -2147024857);
        }

        private static bool IsDiskFullException(this COMException exception)
        {
            return ((int)PropertyInfoExceptionHResult.GetValue(exception, null) == -2147286928);
        }

        private static string GetPath(this IOException exception)
        {
            return (FieldInfoIoExceptionFullPath == null) ? 
                String.Empty : (string)FieldInfoIoExceptionFullPath.GetValue(exception);
        }

        public static T FindException<T>(this Exception exception) where T : Exception
        {
            if (exception == null)
            {
                return null;
            }

            var result = exception as T;
            if (result == null)
            {
                // Recursion walks InnerException until it finds a match or reaches null. For
                // example, a wrapper around an IOException returns that IOException, and a
                // subclass of T also matches.
                result = FindException<T>(exception.InnerException);
            }

            return result;
        }
    }
}
