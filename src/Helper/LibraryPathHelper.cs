using Ellemex.Framework.MediaLibrary.Extensions;

namespace Ellemex.Framework.MediaLibrary.Helper {
  using System.Diagnostics.CodeAnalysis;
  using System;
  using System.Diagnostics;
  using System.Globalization;
  using System.IO;
  using Ellemex.Framework.SmmBasics;

  /// <summary>
  /// Provides methods to split paths and uris into their parts.
  /// </summary>
  public static class LibraryPathHelper {
    /// <summary>
    /// Gets the drive name part from the specified path.
    /// </summary>
    /// <param name="path">The local path to get the drive name from.</param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public static string GetLocalDriveNamePart(string path) {
      if (path == null) {
        throw new ArgumentNullException("path");
      }

      // Stays empty when the root lookup throws and the path has no drive-letter shape, so callers
      // receive an empty string.
      var driveNamePart = string.Empty;
      try {
        driveNamePart = Path.GetPathRoot(path);


      }
      catch (Exception ex) {
        MHStackTrace.Instance.Trace(ex);
        // Logged to both the stack-trace file and the diagnostics trace; when ShowStackTraceDialog
        // is set, MHStackTrace.Trace can itself throw for exception types outside its ignore list.
        Trace.TraceWarning(string.Format(CultureInfo.InvariantCulture, "GetLocalDriveNamePart: {0}\n{1}", path, ex));
        // We still need it to return drive shaped things in some cases.
        if (path.Length > 2 /* at least c:\ */) {
          
          // Drive-letter fallback: for "c:\music" the second character is the volume separator, so
          // "c:" is returned without a trailing separator, matching the normal path.
          if (path[1] == Path.VolumeSeparatorChar) {
            return path.Substring(0, 2);
          }
        }
        // ignore -- if we dont know what it is, the caller should learn through
        // existing exception throwing regarding empty string
      }

      // Root "C:\" becomes "C:"; a relative path has an empty root and yields an empty string.
      return driveNamePart.RemoveTrailingDirectorySeparator();
    }

    /// <summary>
    /// Gets the drive name part from the specified uri.
    /// </summary>
    /// <param name="uri">The uri to get the drive name from.</param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public static string GetDriveNamePart(Uri uri) {
      if (uri == null) {
        throw new ArgumentNullException("uri");
      }

      // File uris are resolved through their local path; "wifi" uris get a fallback when the
      // mapper fails, while other schemes propagate mapper exceptions.
      if (uri.IsFile) {
        return GetLocalDriveNamePart(uri.LocalPath);
      } else if (uri.AbsoluteUri.StartsWith("wifi", StringComparison.OrdinalIgnoreCase)) {
        try {
          return VolumeIdPathMapper.GetRootPath(uri);          
        }
        catch (Exception) {
          var splits = uri.AbsoluteUri.Split(new[] { @"/", @"//" }, StringSplitOptions.RemoveEmptyEntries);
          // With three or fewer parts the uri is already no deeper than its root, so it is
          // returned whole.
          if (splits.Length <= 3) {
            return uri.AbsoluteUri;
          }

          return splits[0] + @"//" + splits[1] + @"/" + splits[2] + @"/";
        }
      }
      else {
        return VolumeIdPathMapper.GetRootPath(uri);
      }

    }

    /// <summary>
    /// Gets the extension part from the specified file uri.
    /// </summary>
    /// <param name="fileUri">The file uri to get the extension from.</param>
    public static string GetExtensionPart(Uri fileUri) {
      if (fileUri == null) {
        throw new ArgumentNullException("fileUri");
      }

      return Path.GetExtension(fileUri.LocalPath);
    }

    /// <summary>
    /// Gets the file name part from the specified local path.
    /// </summary>
    /// <param name="filePath">The local path to get the filename from.</param>
    public static string GetLocalFileNamePart(string filePath) {
      return Path.GetFileNameWithoutExtension(filePath);
    }

    /// <summary>
    /// Gets the file name part from the specified file uri.
    /// </summary>
    /// <param name="filePath">The file uri to get the filename from.</param>
    public static string GetFileNamePart(Uri filePath) {
      if (filePath == null) {
        throw new ArgumentNullException("filePath");
      }

      if (filePath.IsFile) {
        return GetLocalFileNamePart(filePath.LocalPath);
      }

      // Non-file uris go through ToString, which gives the unescaped form, before the name is
      // extracted.
      return Path.GetFileNameWithoutExtension(filePath.ToString());
    }

    /// <summary>
    /// Gets the folder name part from a specified local path.
    /// </summary>
    /// <param name="folderPath">The folder path.</param>
    public static string GetLocalFolderNamePart(string folderPath) {
      if (folderPath == null) {
        throw new ArgumentNullException("folderPath");
      }

      // Strips the drive part and keeps the remainder, e.g. "C:\Music\Rock" gives "\Music\Rock"
      // plus a trailing separator, depending on the extension method.
      return folderPath.Substring(GetLocalDriveNamePart(folderPath).Length).AddTrailingDirectorySeparator();
    }

    /// <summary>
    /// Gets the folder name part from a specified Uri.
    /// </summary>
    /// <param name="folderUri">The folder URI being specified.</param>
    public static string GetFolderNamePart(Uri folderUri) {
      if (folderUri == null) {
        throw new ArgumentNullException("folderUri");
      }

      if (folderUri.IsFile) {
        return GetLocalFolderNamePart(folderUri.LocalPath);
      }

      // Non-file uris with no resolvable root yield an empty folder part rather than an exception.
      var driveNamePart = VolumeIdPathMapper.GetRootPath(folderUri);
      if (!string.IsNullOrEmpty(driveNamePart)) {
        return GetFolderNamePart(driveNamePart, folderUri);
      }

      return string.Empty;
    }

    /// <summary>
    /// Gets the folder name part from a specified Uri.
    /// </summary>
    /// <param name="driveNamePart">The Uri's drive name part.</param>
    /// <param name="folderUri">The folder URI being specified.</param>
    public static string GetFolderNamePart(string driveNamePart, Uri folderUri) {
      if (driveNamePart == null) {
        throw new ArgumentNullException("driveNamePart");
      }

      if (folderUri == null) {
        throw new ArgumentNullException("folderUri");
      }

      if (folderUri.IsFile) {
        return GetLocalFolderNamePart(folderUri.LocalPath);
      }

      return new Uri(driveNamePart).MakeRelativeUri(folderUri).ToString().AddTrailingAltDirectorySeparator();
    }
  }
}
