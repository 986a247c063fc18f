using System;
using System.Globalization;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Settings of the file scanner, kept in the Configuration rows. A small-file size of 0 means
    /// that small files of that kind are not excluded.
    /// </summary>
    public class FileScannerSettings
    {
        public FileScannerSettings(int smallImageSize, int smallMusicSize, int smallVideoSize, bool includeWindowsLibrary)
        {
            SmallImageSize = smallImageSize;
            SmallMusicSize = smallMusicSize;
            SmallVideoSize = smallVideoSize;
            IncludeWindowsLibrary = includeWindowsLibrary;
        }

        /// <summary>
        /// Gets the size up to which image files are considered small and excluded.
        /// </summary>
        public int SmallImageSize { get; private set; }

        /// <summary>
        /// Gets the size up to which music files are considered small and excluded.
        /// </summary>
        public int SmallMusicSize { get; private set; }

        /// <summary>
        /// Gets the size up to which video files are considered small and excluded.
        /// </summary>
        public int SmallVideoSize { get; private set; }

        /// <summary>
        /// Gets whether Windows libraries are scanned.
        /// </summary>
        public bool IncludeWindowsLibrary { get; private set; }

        /// <summary>
        /// Reads the settings of the library; a missing or unreadable row counts as not excluded.
        /// </summary>
        public static FileScannerSettings Load(MediaLibrary mediaLibrary)
        {
            if (mediaLibrary == null)
            {
                throw new ArgumentNullException("mediaLibrary");
            }

            var entities = mediaLibrary.Entities;
            var windowsLibraries = Configuration.GetConfiguration(entities, Configuration.IncludeWindowsLibrariesKey);
            return new FileScannerSettings(
                LoadSize(entities, Configuration.ExcludeSmallImageFilesKey, Configuration.SmallImageSizeKey),
                LoadSize(entities, Configuration.ExcludeSmallMusicFilesKey, Configuration.SmallMusicSizeKey),
                LoadSize(entities, Configuration.ExcludeSmallVideoFilesKey, Configuration.SmallVideoSizeKey),
                windowsLibraries != null && windowsLibraries.ToBoolean());
        }

        /// <summary>
        /// Writes the settings into the library's Configuration rows and saves them.
        /// </summary>
        public void SaveConfiguration(MediaLibrary mediaLibrary)
        {
            if (mediaLibrary == null)
            {
                throw new ArgumentNullException("mediaLibrary");
            }

            var entities = mediaLibrary.Entities;
            SaveSize(entities, Configuration.ExcludeSmallImageFilesKey, Configuration.SmallImageSizeKey, SmallImageSize);
            SaveSize(entities, Configuration.ExcludeSmallMusicFilesKey, Configuration.SmallMusicSizeKey, SmallMusicSize);
            SaveSize(entities, Configuration.ExcludeSmallVideoFilesKey, Configuration.SmallVideoSizeKey, SmallVideoSize);
            SaveValue(entities, Configuration.IncludeWindowsLibrariesKey, IncludeWindowsLibrary ? "true" : "false");
            mediaLibrary.Save();
        }

        private static int LoadSize(Entities entities, string excludeKey, string sizeKey)
        {
            var exclude = Configuration.GetConfiguration(entities, excludeKey);
            var size = Configuration.GetConfiguration(entities, sizeKey);
            int result;
            if (exclude == null || !exclude.ToBoolean() || size == null || !int.TryParse(size.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return 0;
            }

            return result;
        }

        private static void SaveSize(Entities entities, string excludeKey, string sizeKey, int size)
        {
            SaveValue(entities, excludeKey, size > 0 ? "true" : "false");
            SaveValue(entities, sizeKey, size.ToString(CultureInfo.InvariantCulture));
        }

        private static void SaveValue(Entities entities, string key, string value)
        {
            var configuration = Configuration.GetConfiguration(entities, key);
            if (configuration == null)
            {
                entities.AddToConfiguration(Configuration.CreateConfiguration(key, value));
            }
            else if (configuration.Value != value)
            {
                configuration.Value = value;
            }
        }
    }
}
