// Stand-in for the maker's framework (SmmBasics), not served by any registry: volumes and media
// paths (VolumeDescriptor, MediaPath, MediaPathFactory, VolumeIdPathMapper), drive arrival and
// removal (DriveDeviceMonitor) and DefaultSettings, written from src's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Framework.SmmBasics
{
    /// <summary>
    /// Describes a mounted file system of this machine (DriveInfo) by named properties
    /// ("NMDS.Vid.*"). Local volumes are told apart by file system, size and label, so a volume
    /// mounted under another drive name still matches; network volumes by their root path.
    /// </summary>
    public class VolumeDescriptor : IVolumeDescriptor
    {
        private const string DriveTypeKey = "NMDS.Vid.DriveType";
        private const string RootPathKey = "NMDS.Vid.RootPath";
        private const string VolumeLabelKey = "NMDS.Vid.VolumeLabel";
        private const string FormatKey = "NMDS.Vid.Format";
        private const string SizeKey = "NMDS.Vid.Size";
        private const string RemoteDriveType = "drv_remote";

        private static readonly string[] LocalIdentityKeys = { FormatKey, SizeKey, VolumeLabelKey };
        private static readonly string[] RemoteIdentityKeys = { RootPathKey };

        private readonly SortedDictionary<string, string> properties;

        private VolumeDescriptor(SortedDictionary<string, string> properties)
        {
            this.properties = properties;
        }

        internal static StringComparison PathComparison
        {
            get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        public string VolumeLabel
        {
            get { return GetPropertyValue(VolumeLabelKey) ?? string.Empty; }
        }

        /// <summary>
        /// The mounted volume whose root is the given drive name ("C:" or "C:\"; on Linux "" or
        /// "/" for the root file system, else the mount point), or null when none is ready.
        /// </summary>
        public static VolumeDescriptor TryFromDriveName(string driveName)
        {
            if (driveName == null)
            {
                return null;
            }
            var wanted = TrimRoot(driveName);
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (string.Equals(TrimRoot(drive.Name), wanted, PathComparison) && IsReady(drive))
                {
                    return FromDriveInfo(drive);
                }
            }
            return null;
        }

        public static VolumeDescriptor FromDriveInfo(DriveInfo driveInfo)
        {
            if (driveInfo == null)
            {
                throw new ArgumentNullException("driveInfo");
            }
            var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
            values[DriveTypeKey] = "drv_" + DriveTypeName(driveInfo.DriveType);
            values[RootPathKey] = driveInfo.Name;
            if (IsReady(driveInfo))
            {
                values[FormatKey] = driveInfo.DriveFormat;
                values[SizeKey] = driveInfo.TotalSize.ToString(CultureInfo.InvariantCulture);
                values[VolumeLabelKey] = driveInfo.VolumeLabel;
            }
            return new VolumeDescriptor(values);
        }

        /// <summary>Reads a string made by Serialize; null when it is empty or not one.</summary>
        public static VolumeDescriptor Deserialize(string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
            {
                return null;
            }
            var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in serialized.Split('&'))
            {
                int split = pair.IndexOf('=');
                if (split <= 0)
                {
                    return null;
                }
                values[Uri.UnescapeDataString(pair.Substring(0, split))] = Uri.UnescapeDataString(pair.Substring(split + 1));
            }
            return values.ContainsKey(DriveTypeKey) ? new VolumeDescriptor(values) : null;
        }

        /// <summary>The properties as escaped name=value pairs joined by '&amp;'.</summary>
        public string Serialize()
        {
            return string.Join("&", properties.Where(p => p.Value != null)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }

        /// <summary>Match when the other descriptor names the same volume, else Invalid.</summary>
        public MatchingScore CompareTo(IVolumeDescriptor other)
        {
            if (other == null)
            {
                return MatchingScore.Invalid;
            }
            var driveType = GetPropertyValue(DriveTypeKey);
            if (!string.Equals(driveType, other.GetPropertyValue(DriveTypeKey), StringComparison.Ordinal))
            {
                return MatchingScore.Invalid;
            }
            var identityKeys = driveType == RemoteDriveType ? RemoteIdentityKeys : LocalIdentityKeys;
            foreach (var key in identityKeys)
            {
                if (!string.Equals(GetPropertyValue(key), other.GetPropertyValue(key), key == RootPathKey ? PathComparison : StringComparison.Ordinal))
                {
                    return MatchingScore.Invalid;
                }
            }
            return MatchingScore.Match;
        }

        public string GetPropertyValue(string name)
        {
            string value;
            return name != null && properties.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>The drive name of a root: "C:\" gives "C:", "/" gives "".</summary>
        internal static string TrimRoot(string root)
        {
            return root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>Where this volume is mounted now, as a drive name; null when it is not.</summary>
        internal static string FindMountedDriveName(IVolumeDescriptor volume)
        {
            var rootPath = volume.GetPropertyValue(RootPathKey);
            if (rootPath != null && volume.CompareTo(TryFromDriveName(rootPath)) >= MatchingScore.Match)
            {
                return TrimRoot(rootPath);
            }
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (IsReady(drive) && volume.CompareTo(FromDriveInfo(drive)) >= MatchingScore.Match)
                {
                    return TrimRoot(drive.Name);
                }
            }
            return null;
        }

        private static bool IsReady(DriveInfo drive)
        {
            try
            {
                return drive.IsReady;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static string DriveTypeName(DriveType driveType)
        {
            switch (driveType)
            {
                case DriveType.Fixed:
                    return "fixed";
                case DriveType.Network:
                    return "remote";
                case DriveType.Removable:
                    return "removable";
                case DriveType.CDRom:
                    return "cdrom";
                case DriveType.Ram:
                    return "ramdisk";
                case DriveType.NoRootDirectory:
                    return "noroot";
                default:
                    return "unknown";
            }
        }
    }

    /// <summary>
    /// A file or folder as its volume and its path on that volume: '/'-separated, each name
    /// URI-escaped, starting with '/' and, for a folder, ending with '/'.
    /// </summary>
    public class MediaPath : IMediaPath
    {
        /// <summary>The location the path was built from, if it was built from one.</summary>
        private readonly Uri uri;
        private readonly bool isDirectory;

        /// <summary>
        /// A local file's volume is the one mounted at its path root ("C:\", on Linux "/"); other
        /// uris have no volume and are found at the uri itself.
        /// </summary>
        public MediaPath(Uri uri, bool isDirectory = false)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            this.uri = uri;
            this.isDirectory = isDirectory;
            if (uri.IsFile)
            {
                var localPath = uri.LocalPath;
                var driveName = VolumeDescriptor.TrimRoot(Path.GetPathRoot(localPath));
                Volume = VolumeDescriptor.TryFromDriveName(driveName);
                PathOnVolume = Normalize(EscapePath(ToSlashes(localPath.Substring(driveName.Length))), isDirectory);
            }
            else
            {
                PathOnVolume = Normalize(uri.AbsolutePath, isDirectory);
            }
        }

        /// <summary>A path on the volume that is escaped already.</summary>
        public MediaPath(IVolumeDescriptor volume, string pathOnVolume, bool isDirectory)
        {
            if (pathOnVolume == null)
            {
                throw new ArgumentNullException("pathOnVolume");
            }
            Volume = volume;
            this.isDirectory = isDirectory;
            PathOnVolume = Normalize(ToSlashes(pathOnVolume), isDirectory);
        }

        public IVolumeDescriptor Volume { get; private set; }

        public string PathOnVolume { get; private set; }

        /// <summary>From a plain path on the volume such as "\Music\a.mp3" (on Linux "/home/a.mp3").</summary>
        public static MediaPath CreateFromWindowsPath(IVolumeDescriptor volume, string windowsPath, bool isDirectory)
        {
            if (windowsPath == null)
            {
                throw new ArgumentNullException("windowsPath");
            }
            return new MediaPath(volume, EscapePath(ToSlashes(windowsPath)), isDirectory);
        }

        /// <summary>URI-escapes each '/'-separated name, e.g. "a b.mp3" gives "a%20b.mp3".</summary>
        public static string EscapePath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            return string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        }

        public Uri FindUri()
        {
            return FindUriRealFileName();
        }

        public Uri FindUriRealFileName()
        {
            if (uri != null)
            {
                return uri;
            }
            if (Volume == null)
            {
                return null;
            }
            var driveName = VolumeDescriptor.FindMountedDriveName(Volume);
            if (driveName == null)
            {
                return null;
            }
            return new Uri(driveName + Uri.UnescapeDataString(PathOnVolume).Replace('/', Path.DirectorySeparatorChar));
        }

        public virtual bool IsExisting()
        {
            var location = FindUriRealFileName();
            if (location == null || !location.IsFile)
            {
                return false;
            }
            return isDirectory ? Directory.Exists(location.LocalPath) : System.IO.File.Exists(location.LocalPath);
        }

        public virtual DateTime TryGetLastWriteTimeUtc()
        {
            if (!IsExisting())
            {
                return DateTime.MinValue;
            }
            var localPath = FindUriRealFileName().LocalPath;
            return isDirectory ? Directory.GetLastWriteTimeUtc(localPath) : System.IO.File.GetLastWriteTimeUtc(localPath);
        }

        /// <summary>True when the other path lies below this one on the same volume.</summary>
        public bool IsAncestorOf(IMediaPath other)
        {
            if (other == null || other.PathOnVolume == null)
            {
                return false;
            }
            bool sameVolume = Volume == null
                ? other.Volume == null
                : Volume.CompareTo(other.Volume) >= MatchingScore.Match;
            var folder = PathOnVolume.EndsWith("/", StringComparison.Ordinal) ? PathOnVolume : PathOnVolume + "/";
            return sameVolume && other.PathOnVolume.Length > folder.Length
                   && other.PathOnVolume.StartsWith(folder, VolumeDescriptor.PathComparison);
        }

        private static string ToSlashes(string path)
        {
            return path.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
        }

        private static string Normalize(string pathOnVolume, bool isDirectory)
        {
            if (!pathOnVolume.StartsWith("/", StringComparison.Ordinal))
            {
                pathOnVolume = "/" + pathOnVolume;
            }
            if (isDirectory && !pathOnVolume.EndsWith("/", StringComparison.Ordinal))
            {
                pathOnVolume += "/";
            }
            return pathOnVolume;
        }
    }

    public class MediaPathFactory
    {
        public MediaPath CreateFromWindowsPath(IVolumeDescriptor volume, string windowsPath, bool isDirectory)
        {
            return MediaPath.CreateFromWindowsPath(volume, windowsPath, isDirectory);
        }

        public MediaPath CreateFromFullPath(string fullPath, bool isDirectory)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException("fullPath");
            }
            return new MediaPath(new Uri(fullPath), isDirectory);
        }
    }

    public static class VolumeIdPathMapper
    {
        /// <summary>
        /// The root of the volume holding the uri: a local path's root ("C:\", "/"), else the
        /// scheme and authority, e.g. "http://host/".
        /// </summary>
        public static string GetRootPath(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            if (uri.IsFile)
            {
                return Path.GetPathRoot(uri.LocalPath);
            }
            var authority = uri.GetLeftPart(UriPartial.Authority);
            if (string.IsNullOrEmpty(authority))
            {
                throw new ArgumentException("The uri names no volume root: " + uri, "uri");
            }
            return authority + "/";
        }
    }

    public class DriveDeviceEventArgs : EventArgs
    {
        public DriveDeviceEventArgs(string driveName, bool isArrival)
        {
            DriveName = driveName;
            IsArrival = isArrival;
        }

        /// <summary>The drive's root, as DriveInfo.Name gives it.</summary>
        public string DriveName { get; private set; }

        /// <summary>True when the drive came, false when it went.</summary>
        public bool IsArrival { get; private set; }
    }

    /// <summary>
    /// Reports drives that become ready or go away, found by looking at DriveInfo.GetDrives every
    /// two seconds while anyone listens. The event is raised on a thread-pool thread.
    /// </summary>
    public sealed class DriveDeviceMonitor
    {
        private const int PollMilliseconds = 2000;
        private static readonly DriveDeviceMonitor instance = new DriveDeviceMonitor();
        private readonly object gate = new object();
        private EventHandler<DriveDeviceEventArgs> handlers;
        private Timer timer;
        private HashSet<string> knownDrives;
        private int polling;

        private DriveDeviceMonitor()
        {
        }

        public static DriveDeviceMonitor Instance
        {
            get { return instance; }
        }

        public event EventHandler<DriveDeviceEventArgs> DriveDeviceChangedEvent
        {
            add
            {
                lock (gate)
                {
                    handlers += value;
                    if (timer == null && handlers != null)
                    {
                        knownDrives = ReadyDrives();
                        timer = new Timer(Poll, null, PollMilliseconds, PollMilliseconds);
                    }
                }
            }
            remove
            {
                lock (gate)
                {
                    handlers -= value;
                    if (handlers == null && timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
        }

        private void Poll(object state)
        {
            // A slow look-up must not overlap with the next tick.
            if (Interlocked.Exchange(ref polling, 1) == 1)
            {
                return;
            }
            try
            {
                var current = ReadyDrives();
                List<string> arrived, removed;
                EventHandler<DriveDeviceEventArgs> handler;
                lock (gate)
                {
                    if (timer == null)
                    {
                        return;
                    }
                    arrived = current.Where(d => !knownDrives.Contains(d)).ToList();
                    removed = knownDrives.Where(d => !current.Contains(d)).ToList();
                    knownDrives = current;
                    handler = handlers;
                }
                if (handler != null)
                {
                    foreach (var drive in arrived)
                    {
                        handler(this, new DriveDeviceEventArgs(drive, true));
                    }
                    foreach (var drive in removed)
                    {
                        handler(this, new DriveDeviceEventArgs(drive, false));
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("DriveDeviceMonitor: " + ex);
            }
            finally
            {
                Interlocked.Exchange(ref polling, 0);
            }
        }

        private static HashSet<string> ReadyDrives()
        {
            var drives = new HashSet<string>(StringComparer.Ordinal);
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady)
                    {
                        drives.Add(drive.Name);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return drives;
        }
    }

    public static class DefaultSettings
    {
        /// <summary>The folder for the maker's application data of this user: (local app data)/Ellemex.</summary>
        public static string BaseDirectoryForAppData
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ellemex"); }
        }
    }
}
