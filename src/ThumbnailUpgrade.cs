/*
 * Tracks whether the thumbnail store matches the current format version by reading and writing a
 * version string in the library's configuration table. UpgradeThumbnailDatabase checks its
 * arguments and compares the stored version through IsThumbnailStoreLatest. Only when an old
 * provider exists and the version differs does it create and queue a ThumbnailUpgradeTask.
 * SaveVersion records currentVersion.
 */
using System;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.Toolkit;
using Ellemex.Framework.MediaLibrary.Helper;
using System.Globalization;

namespace Ellemex.Framework.MediaLibrary
{
    internal class ThumbnailUpgrade
    {
        private const Int32 currentVersion = 1;
        private const string versionKey = "ThumbnailProvider Version";

        internal static bool IsThumbnailStoreLatest(LibraryAdapter libraryAdapter)
        {
            return currentVersion == GetVersion(libraryAdapter);
        }

        private static Int32 GetVersion(LibraryAdapter libraryAdapter)
        {
            var configValue = libraryAdapter.Invoke(mediaLibrary =>
            {
                Configuration obj = Configuration.GetConfiguration(mediaLibrary.Entities, versionKey);
                return obj != null ? obj.Value : null;
            });
            var version = 0;
            // A missing key gives a null value and non-numeric text fails to parse; both yield -1,
            // which never equals currentVersion, so the store counts as outdated.
            if (!Int32.TryParse(configValue, out version))
            {
                version = -1;
            }
            return version;
        }

        internal static void SaveVersion(LibraryAdapter libraryAdapter)
        {
            libraryAdapter.Invoke(mediaLibrary =>
            {
                Configuration obj = Configuration.CreateConfiguration(
                                                                versionKey,
                                                                currentVersion.ToString(CultureInfo.InvariantCulture));
                // The row is added and then persisted by Save(true) within the same library call.
                mediaLibrary.Entities.AddToConfiguration(obj);
                mediaLibrary.Save(true);
            });
        }

        internal static Ellemex.Framework.SmmBasics.Task UpgradeThumbnailDatabase(
                                IGlobalStreamThumbnailProvider newProvider,
                                IGlobalThumbnailProvider oldProvider, LibraryAdapter adapter)
        {
            if (newProvider == null)
            {
                throw new ArgumentNullException("newProvider");
            }
            if (adapter == null)
            {
                throw new ArgumentNullException("adapter");
            }

            // With no old provider there is nothing to migrate, and a store already at
            // currentVersion needs no upgrade; null tells the caller that no task was scheduled.
            if (oldProvider == null || IsThumbnailStoreLatest(adapter))
            {
                return null;
            }

            ThumbnailUpgradeTask task = new ThumbnailUpgradeTask(newProvider, oldProvider, adapter);
            adapter.TaskScheduler.Add(task);
            return task;
        }
    }
}
