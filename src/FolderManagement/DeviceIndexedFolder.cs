/*
 * Describes an indexed folder that is identified by a drive rather than a path, with the drive
 * fixed when the folder is constructed.
 */
using System.Collections.Generic;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    internal class DeviceIndexedFolder : IIndexedFolder
    {
        internal DeviceIndexedFolder(Drive drive)
        {
            Drive = drive;
        }

        public Drive Drive { get; private set; }

        public IEnumerable<MediaKind> ScannedMediaKinds
        {
            // A new array is not built per folder, so every device folder reports the shared
            // default media kinds.
            get { return FolderConfiguration.DefaultMediaKinds; }
        }
    }
}
