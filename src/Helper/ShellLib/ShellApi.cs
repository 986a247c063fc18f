/*
 * Gets the shell allocator and the desktop folder as typed COM wrappers. Each getter has the shell
 * fill in a raw interface pointer and wraps it in a managed object, then releases the raw
 * reference so the wrapper is its only owner.
 */
using System;
using System.Runtime.InteropServices;

namespace Ellemex.Framework.MediaLibrary.Helper.ShellLib
{
    #region Shell API

    internal static class ShellFunctions
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", Justification = "Result is of no use", MessageId = "Ellemex.Framework.MediaLibrary.Helper.ShellLib.ShellApi.SHGetMalloc(System.IntPtr@)")]
        public static IMalloc GetMalloc()
        {
            IntPtr mallocPtr;
            ShellApi.SHGetMalloc(out mallocPtr);
            // Wraps the unmanaged pointer as a runtime callable wrapper typed as IMalloc, which
            // holds its own reference, so the shell's reference on the pointer is released.
            var malloc = (IMalloc)Marshal.GetTypedObjectForIUnknown(mallocPtr, typeof(IMalloc));
            Marshal.Release(mallocPtr);
            return malloc;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", Justification = "Result is of no use", MessageId = "Ellemex.Framework.MediaLibrary.Helper.ShellLib.ShellApi.SHGetDesktopFolder(System.IntPtr@)")]
        public static IShellFolder GetDesktopFolder()
        {
            IntPtr pDesktopFolderPtr;
            ShellApi.SHGetDesktopFolder(out pDesktopFolderPtr);
            // This follows the same pattern as GetMalloc. The wrapper adds its own reference, so
            // releasing the shell's reference in the next line leaves the returned object valid.
            var desktopFolder = (IShellFolder)Marshal.GetTypedObjectForIUnknown(pDesktopFolderPtr, typeof(IShellFolder));
            Marshal.Release(pDesktopFolderPtr);
            return desktopFolder;
        }
    }
    #endregion

    internal static class ShellGuids
    {
        /// <summary>
        /// Interface identifier of IShellFolder, kept as a Guid value.
        /// </summary>
        public static Guid IID_IShellFolder = new Guid("{000214E6-0000-0000-C000-000000000046}");
    }
}
