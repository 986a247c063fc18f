/*
 * Declares the Win32 constants, structures and P/Invoke signatures used to watch drive arrivals
 * and removals, shell media insert and remove events, and special folder paths. It also adds small
 * helpers that classify a device broadcast header and list the drive letters of a volume. The
 * structs mirror native layouts field by field for marshalling, so their field order and types
 * must not change. Registrations come in pairs: the handle from RegisterDeviceNotification goes to
 * UnregisterDeviceNotification, and the id from SHChangeNotifyRegister goes to
 * SHChangeNotifyUnregister.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Windows API declarations for device notifications, shell change notifications and special
    /// folders. Off Windows the libraries are missing and every call throws.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Buffer capacity in characters, including the terminating null, that SHGetFolderPath and
        /// SHGetPathFromIDList may fill.
        /// </summary>
        public const int MAX_PATH = 260;
        /// <summary>
        /// HRESULT success value of the shell calls declared here that return int.
        /// </summary>
        public const int S_OK = 0;

        public const int WM_DESTROY = 0x0002;
        /// <summary>
        /// Its wParam holds one of the DBT_ event codes below, and for most events its lParam
        /// points to a structure that starts with DEV_BROADCAST_HDR.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// Message posted to the hidden window for registered shell change notifications (WM_USER + 1).
        /// </summary>
        public const int WM_SHELLNOTIFY = 0x0401;

        /// <summary>
        /// A window can refuse DBT_DEVICEQUERYREMOVE by returning BROADCAST_QUERY_DENY;
        /// DBT_CUSTOMEVENT carries events such as IO_MEDIA_EJECT_REQUEST in a DEV_BROADCAST_HANDLE.
        /// </summary>
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEQUERYREMOVE = 0x8001;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_CUSTOMEVENT = 0x8006;

        /// <summary>
        /// Values of dbch_devicetype that tell which structure follows the header; IsVolume and
        /// IsInterface test the first two.
        /// </summary>
        public const uint DBT_DEVTYP_VOLUME = 2;
        public const uint DBT_DEVTYP_DEVICEINTERFACE = 5;
        public const uint DBT_DEVTYP_HANDLE = 6;

        /// <summary>
        /// Tells RegisterDeviceNotification that hRecipient is a window, so events arrive as
        /// WM_DEVICECHANGE messages to it.
        /// </summary>
        public const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// Value a WM_DEVICECHANGE handler returns to refuse a query-remove request.
        /// </summary>
        public const int BROADCAST_QUERY_DENY = 0x424D5144;

        /// <summary>GUID_IO_MEDIA_EJECT_REQUEST</summary>
        public static readonly Guid IO_MEDIA_EJECT_REQUEST = new Guid("d07433d1-a98e-11d2-917a-00a0c9068ff3");

        /// <summary>GUID_DEVINTERFACE_WPD, the interface class of portable devices.</summary>
        public static readonly Guid WPD_DEVINTERFACE = new Guid("6ac27878-a6fa-4155-ba85-f98f491d4f33");

        /// <summary>
        /// The numbers are passed unchanged as the native nFolder argument, so they must keep these
        /// values.
        /// </summary>
        public enum SpecialFolder
        {
            CSIDL_DESKTOP = 0x0000,
            CSIDL_MYVIDEO = 0x000e,
            CSIDL_COMMON_MUSIC = 0x0035,
            CSIDL_COMMON_PICTURES = 0x0036,
            CSIDL_COMMON_VIDEO = 0x0037,
        }

        public enum SHCNF
        {
            SHCNF_IDLIST = 0x0000,
            SHCNF_TYPE = 0x00FF,
        }

        /// <summary>
        /// As flags, both media events can be combined into a single fEvents value of
        /// SHChangeNotifyRegister.
        /// </summary>
        [Flags]
        public enum SHCNE : uint
        {
            SHCNE_MEDIAINSERTED = 0x00000020,
            SHCNE_MEDIAREMOVED = 0x00000040,
        }

        /// <summary>
        /// Marshalling only this header from lParam gives the size and device type before the full
        /// structure is chosen.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            public uint dbch_size;
            public uint dbch_devicetype;
            public uint dbch_reserved;
        }

        /// <summary>
        /// Its first three fields repeat the header, so the same pointer can be marshalled as
        /// either type; dbcv_unitmask holds one bit per drive letter for DriveNames.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_VOLUME
        {
            public uint dbcv_size;
            public uint dbcv_devicetype;
            public uint dbcv_reserved;
            public uint dbcv_unitmask;
            public ushort dbcv_flags;
        }

        /// <summary>
        /// dbch_eventguid names the custom event, and dbch_data is only the first byte of event
        /// data that can be longer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HANDLE
        {
            public uint dbch_size;
            public uint dbch_devicetype;
            public uint dbch_reserved;
            public IntPtr dbch_handle;
            public IntPtr dbch_hdevnotify;
            public Guid dbch_eventguid;
            public int dbch_nameoffset;
            public byte dbch_data;
        }

        /// <summary>
        /// The name is variable-length; only its first characters lie inside the marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public uint dbch_size;
            public uint dbch_devicetype;
            public uint dbch_reserved;
            public Guid dbch_eventguid;
            /// <summary>
            /// ByValTStr counts the terminating null within SizeConst, so at most one character of
            /// the name is marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string dbch_name;
        }

        /// <summary>
        /// One entry of the array handed to SHChangeNotifyRegister; UnmanagedType.Bool marshals
        /// Recursively as a 4-byte BOOL to match the native field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SHChangeNotifyEntry
        {
            public IntPtr pidl;
            [MarshalAs(UnmanagedType.Bool)]
            public bool Recursively;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SHNOTIFYSTRUCT
        {
            public IntPtr dwItem1;
            public IntPtr dwItem2;
        }

        /// <summary>
        /// The event of a shell change notification.
        /// </summary>
        public class NotifyInfos
        {
            public NotifyInfos(SHCNE notification)
            {
                Notification = notification;
            }

            public SHCNE Notification { get; private set; }
        }

        /// <summary>
        /// True when the same message can be marshalled again as DEV_BROADCAST_VOLUME.
        /// </summary>
        public static bool IsVolume(DEV_BROADCAST_HDR hdr)
        {
            return hdr.dbch_devicetype == DBT_DEVTYP_VOLUME;
        }

        public static bool IsInterface(DEV_BROADCAST_HDR hdr)
        {
            return hdr.dbch_devicetype == DBT_DEVTYP_DEVICEINTERFACE;
        }

        /// <summary>
        /// The drive names of the volume's unit mask, bit 0 giving "A:".
        /// </summary>
        public static IEnumerable<string> DriveNames(DEV_BROADCAST_VOLUME volume)
        {
            // Tests 26 bits, one per letter; a mask of 0x14 sets bits 2 and 4 and so yields "C:"
            // and then "E:".
            for (int i = 0; i < 26; i++)
            {
                // The 1u keeps the shift unsigned, like dbcv_unitmask; bits 26 to 31 are never
                // tested.
                if ((volume.dbcv_unitmask & (1u << i)) != 0)
                {
                    yield return (char)('A' + i) + ":";
                }
            }
        }

        /// <summary>
        /// notificationFilter points to an unmanaged broadcast structure; a zero result means
        /// failure, and because of SetLastError its reason can be read from
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// ppidl receives an id list that the shell allocates and the caller owns and must free.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, SpecialFolder nFolder, out IntPtr ppidl);

        /// <summary>
        /// pszPath needs a capacity of at least MAX_PATH; S_OK means success.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetFolderPath(IntPtr hwndOwner, SpecialFolder nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

        [DllImport("shell32.dll", EntryPoint = "SHGetPathFromIDListW", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SHGetPathFromIDList(IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszPath);

        /// <summary>
        /// wMsg, such as WM_SHELLNOTIFY, is posted to hwnd for each event; cEntries counts the
        /// entries at pshcne, so the single struct passed by ref suits a value of 1; zero means the
        /// registration failed.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern uint SHChangeNotifyRegister(IntPtr hwnd, SHCNF fSources, SHCNE fEvents, int wMsg, int cEntries, ref SHChangeNotifyEntry pshcne);

        [DllImport("shell32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SHChangeNotifyUnregister(uint ulID);
    }
}
