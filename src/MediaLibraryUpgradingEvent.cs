using System;

namespace Ellemex.Framework.MediaLibrary {

    /// <summary>
    /// Upgrade of MediaLibrary from <see cref="OldVersion"/> to <see cref="NewVersion"/> initiated.
    /// </summary>
    public class MediaLibraryUpgradingEvent {

        /// <summary>
        /// Only code in this assembly can raise the event; the version pair is stored as given,
        /// with no check that the new version is later than the old one.
        /// </summary>
        internal MediaLibraryUpgradingEvent(Version oldVersion, Version newVersion) {
            this.OldVersion = oldVersion;
            this.NewVersion = newVersion;
        }

        /// <summary>
        /// Get the media library's version before upgrading.
        /// </summary>
        /// <value>The <see cref="System.Version"/>.</value>
        public Version OldVersion {
            // Setters stay internal so handlers outside the library can read the versions but not
            // alter them.
            get;
            internal set;
        }

        /// <summary>
        /// Gets the the media library's version after upgrading.
        /// </summary>
        /// <value>The <see cref="System.Version"/>.</value>
        public Version NewVersion {
            get;
            internal set;
        }
    }
}
