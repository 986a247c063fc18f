/*
 * Event data carrying the changed drive, which only the constructor sets.
 */
using System;

namespace Ellemex.Framework.MediaLibrary
{
    public class MediaLibraryDeviceChangedEventArgs : EventArgs
    {
        public MediaLibraryDeviceChangedEventArgs(Drive drive)
        {
            Drive = drive;
        }
        public Drive Drive { get; private set; }
    }
}
