using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// MediaLibraryFilesChangedEventArgs for MediaLibrary events associated 
    /// with additions, modifications, and deletions of File entities.
    /// </summary>
    public class MediaLibraryFilesChangedEventArgs : EventArgs
    {
        #region Constructors and destructors

        /// <summary>
        /// Initializes a new instance of the MediaLibraryFilesChangedEventArgs class.
        /// </summary>
        /// <param name="newFiles">Newly added File entries.</param>
        /// <param name="modifiedFiles">Modified File entries.</param>
        /// <param name="deletedFiles">Deleted File entries.</param>
        /// <param name="timestamp">Time stamp of event.</param>
        internal MediaLibraryFilesChangedEventArgs(IEnumerable<File> newFiles, IEnumerable<File> modifiedFiles, IEnumerable<File> deletedFiles, DateTime timestamp)
        {
            // Null arguments are stored as they are, so handlers may see a null sequence rather
            // than an empty one.
            Added = newFiles;
            Modified = modifiedFiles;
            Deleted = deletedFiles;
            Timestamp = timestamp;
        }
        
        /// <summary>
        /// Timestamp is taken here at construction in UTC, not passed in, so it marks when the
        /// event args were built rather than when the changes happened.
        /// </summary>
        internal MediaLibraryFilesChangedEventArgs(Modifications<File> mods)
        {
            // The three sequences are stored as given, not copied; later changes to the source
            // collections show through to handlers.
            Added = mods.Added;
            Modified = mods.Modified;
            Deleted = mods.Deleted;
            Timestamp = DateTime.UtcNow;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the newly added File entries.
        /// </summary>
        public IEnumerable<File> Added { get; private set; }
        /// <summary>
        /// Gets the modified File entries.
        /// </summary>
        public IEnumerable<File> Modified { get; private set; }

        /// <summary>
        /// Gets the deleted File entries.
        /// </summary>
        public IEnumerable<File> Deleted { get; private set; }

        /// <summary>
        /// Gets the time stamp of the event.
        /// </summary>
        public DateTime Timestamp { get; private set; }

        #endregion
    }
}
