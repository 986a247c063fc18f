using System;
using System.Runtime.InteropServices;

namespace Ellemex.Framework.MediaLibrary.Helper.ShellLib
{
    /// <summary>
    /// shell32 and shlwapi declarations used by the shell helpers. Off Windows the libraries are
    /// missing and every call throws.
    /// </summary>
    internal static class ShellApi
    {
        /// <summary>
        /// A string returned by IShellFolder.GetDisplayNameOf: uType tells whether the union after
        /// it holds a task-allocated string pointer, an offset into the item id, or the characters
        /// themselves. StrRetToBSTR reads and frees it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STRRET
        {
            public uint uType;
            public IntPtr pOleStr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] cStr;
        }

        [DllImport("shell32.dll")]
        public static extern int SHGetMalloc(out IntPtr hObject);

        [DllImport("shell32.dll")]
        public static extern int SHGetDesktopFolder(out IntPtr ppshf);

        [DllImport("shell32.dll")]
        public static extern int SHBindToParent(IntPtr pidl, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppv, ref IntPtr ppidlLast);

        [DllImport("shlwapi.dll")]
        public static extern int StrRetToBSTR(ref STRRET pstr, IntPtr pidl, [MarshalAs(UnmanagedType.BStr)] out string pbstr);
    }
}
