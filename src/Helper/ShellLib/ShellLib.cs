/*
 * Declares COM interop for two shell interfaces: IMalloc, the shell task allocator, and
 * IShellFolder, which parses names into item ID lists and enumerates, binds to, compares and names
 * a folder's children. PreserveSig keeps each HRESULT as a returned int instead of an exception,
 * so callers must check it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;


using EnumeratorExtensions = Ellemex.Framework.MediaLibrary.Extensions.EnumeratorExtensions;
using Microsoft.WindowsAPICodePack.Shell;

namespace Ellemex.Framework.MediaLibrary.Helper.ShellLib
{
    /// <summary>
    /// Provides memory allocation on an IMalloc address to be passed to ShellFolder.GetDisplayNameOf
    /// </summary>
    [ComImport]
    [Guid("00000002-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMalloc
    {
        /// <summary>
        /// Members follow the native vtable order after IUnknown, so reordering or inserting any of
        /// them would call the wrong native slot.
        /// </summary>
        [PreserveSig]
        IntPtr Alloc([In]UInt32 cb);
        [PreserveSig]
        IntPtr Realloc([In] IntPtr pv, [In] UInt32 cb);
        /// <summary>
        /// Releases blocks this allocator handed out, such as item ID lists from ParseDisplayName.
        /// </summary>
        [PreserveSig]
        void Free([In] IntPtr pv);
        [PreserveSig]
        UInt32 GetSize([In] IntPtr pv);
        [PreserveSig]
        Int16 DidAlloc(IntPtr pv);
        [PreserveSig]
        void HeapMinimize();
    }

    /// <summary>
    /// Exposes methods that create, delete, move, and rename Shell objects.
    /// </summary>
    [ComImport]
    [Guid("000214E6-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellFolder
    {
        /// <summary>
        /// pchEaten returns the characters consumed, pdwAttributes is an in/out SFGAO mask, and the
        /// returned ppidl is native memory the caller must free.
        /// </summary>
        [PreserveSig]
        int ParseDisplayName(
            IntPtr hwnd,
            IntPtr pbc,
            [In, MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
            ref uint pchEaten,
            out IntPtr ppidl,
            ref uint pdwAttributes
            );

        /// <summary>
        /// grfFlags takes SHCONTF bits, and ppenumIDList is a raw IEnumIDList pointer that the
        /// caller releases.
        /// </summary>
        [PreserveSig]
        int EnumObjects(
            [In] IntPtr hwnd,
            [In] Int32 grfFlags,
            out IntPtr ppenumIDList
            );

        [PreserveSig]
        int BindToObject(
            [In] IntPtr pidl,
            [In] IntPtr pbc,
            [In] ref Guid riid,
            out IntPtr ppv
            );

        [PreserveSig]
        int BindToStorage(
            [In] IntPtr pidl,
            [In] IntPtr pbc,
            [In] ref Guid riid,
            out IntPtr ppv
            );

        /// <summary>
        /// The HRESULT's low word gives the order as negative, zero or positive.
        /// </summary>
        [PreserveSig]
        int CompareIDs(
            [In] Int32 lParam,
            [In] IntPtr pidl1,
            [In] IntPtr pidl2
            );

        [PreserveSig]
        int CreateViewObject(
            [In] IntPtr hwndOwner,
            [In] ref Guid riid,
            out IntPtr ppv
            );

        /// <summary>
        /// rgfInOut goes in as the attributes asked for and comes back holding only those that
        /// every item in apidl shares.
        /// </summary>
        [PreserveSig]
        int GetAttributesOf(
            [In] UInt32 cidl,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] apidl,
            ref uint rgfInOut
            );

        [PreserveSig]
        int GetUIObjectOf(
            IntPtr hwndOwner,
            uint cidl,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] apidl,
            ref Guid riid,
            ref uint rgfReserved,
            out IntPtr ppv
            );

        /// <summary>
        /// A STRRET that holds an allocated string must be freed after it is converted.
        /// </summary>
        [PreserveSig]
        int GetDisplayNameOf(
            [In] IntPtr pidl,
            UInt32 uFlags,
            out ShellApi.STRRET pName
            );

        [PreserveSig]
        int SetNameOf(
            [In] IntPtr hwnd,
            [In] IntPtr pidl,
            [In, MarshalAs(UnmanagedType.LPWStr)] string pszName,
            [In] UInt32 uFlags,
            [Out] out IntPtr ppidlOut
            );
    }
}
