namespace Ellemex.Framework.MediaLibrary.Extensions
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;

    /// <summary>
    ///   Provides methods for string handling.
    /// </summary>
    public static class StringExtensions
    {
        #region Methods

        /// <summary>
        /// Both null and empty fall back; a whitespace-only string is returned as it is.
        /// </summary>
        public static string OrFallback(this String value, String fallback) 
        {
            if (String.IsNullOrEmpty(value)) 
            {
                return fallback;
            }
            return value;
        }

        public static string OrFallback(this String value)
        {
            return value.OrFallback(String.Empty);
        }

        /// <summary>
        /// Removes the trailing directory separator, if any.
        /// </summary>
        /// <param name="path">
        /// The path to get rid of the trailing directory separator.
        /// </param>
        public static string RemoveTrailingDirectorySeparator(this string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                // The exception is given the path itself as parameter name, so the message does
                // not name "path".
                throw new ArgumentNullException(path);
            }

            // Only the platform separator is trimmed; "C:/a/" keeps its slash. Every trailing
            // separator is removed, so "C:\a\\" becomes "C:\a".
            return path.TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Removes the trailing alt directory separator, if any.
        /// </summary>
        /// <param name="path">
        /// The path to get rid of the trailing directory separator.
        /// </param>
        public static string RemoveTrailingAltDirectorySeparator(this string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(path);
            }

            // Only the alt separator is trimmed; "C:\a\" keeps its backslash.
            return path.TrimEnd(Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Removes the any trailing directory separator (ordinary or alt), if any.
        /// </summary>
        /// <param name="path">
        /// The path to get rid of the trailing directory separator.
        /// </param>
        public static string RemoveAnyTrailingDirectorySeparator(this string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(path);
            }

            // Trims any mix of both kinds, so "C:\a/\" becomes "C:\a".
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Adds the trailing directory separator, if needed.
        /// </summary>
        /// <param name="path">
        /// The path to add the trailing directory separator.
        /// </param>
        public static string AddTrailingDirectorySeparator(this string path)
        {
            // Unlike the Remove helpers, an empty path is allowed here and returns empty rather
            // than a lone separator.
            if (path == null)
            {
                throw new ArgumentNullException(path);
            }
            if (String.IsNullOrEmpty(path))
            {
                return String.Empty;
            }

            // Strips first so existing separators collapse to one: "C:\a\\" gives "C:\a\". A
            // trailing alt separator is kept, so "C:/a/" gives "C:/a/\".
            return (path.RemoveTrailingDirectorySeparator()) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Adds the trailing alt directory separator, if needed.
        /// </summary>
        /// <param name="path">
        /// The path to add the trailing alt directory separator.
        /// </param>
        public static string AddTrailingAltDirectorySeparator(this string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(path);
            }
            if (String.IsNullOrEmpty(path))
            {
                return String.Empty;
            }

            // "C:/a" gives "C:/a/"; a trailing backslash stays in front of the added slash.
            return (path.RemoveTrailingAltDirectorySeparator()) + Path.AltDirectorySeparatorChar;
        }

        /// <summary>
        ///   Determines whether the path has any trailing directory separator.
        /// </summary>
        /// <param name="path"> The path to check for trailing directory separator. </param>
        /// <returns> <c>true</c> if path has any (ordinary or alt) trailing directory separator; otherwise, <c>false</c>. </returns>
        public static bool HasAnyTrailingDirectorySeparator(this string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(path);
            }
            // LastOrDefault returns '\0' for an empty string, which matches neither separator, so
            // empty yields false.
            var trailingChar = path.LastOrDefault();
            return trailingChar == Path.DirectorySeparatorChar || trailingChar == Path.AltDirectorySeparatorChar;
        }

        #endregion


        #region Utilities

        /// <summary>
        /// Normalizes the specified folder by replacing directory separators with alt separators and ensuring trailing alt dir separator.
        /// </summary>
        /// <param name="folder">The folder to normalize.</param>
        private static string NormalizeFolder(this string folder)
        {
            // Both separators become '/' with exactly one trailing '/', so "C:\a" and "C:/a/" both
            // give "C:/a/". An empty folder throws from the Replace result being passed on.
            return folder.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).AddTrailingAltDirectorySeparator();
        }

        /// <summary>
        /// Determines if this path specify item in the specified folder.
        /// </summary>
        /// <param name="self">Self.</param>
        /// <param name="folder">The folder.</param>
        public static bool IsInsideFolder(this String self, String folder)
        {
            if (self == null) 
            {
                throw new ArgumentNullException("self");
            }
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            // Both sides end in '/' before comparing, so "C:\ab" is not inside "C:\a" but "C:\a\b"
            // is; a path is also inside itself. Case is ignored.
            return self.NormalizeFolder().StartsWith(folder.NormalizeFolder(), StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
