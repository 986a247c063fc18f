using System;

namespace Ellemex.Framework.MediaLibrary {
    
    /// <summary>
    /// Unlike the other event args, Folder and ChangedType have public setters, so any handler can
    /// change them and later handlers will see the altered values.
    /// </summary>
    public class FolderChangedEventArgs : EventArgs
    {
        #region Constructors and destructors

        /// <summary>
        /// Initializes a new instance of the FolderChangedEventArgs class.
        /// </summary>
        /// <param name="entity">The folder this event is for.</param>
        /// <param name="changedType">State of folder on event.</param>
        public FolderChangedEventArgs(Folder entity, FolderChangedType changedType)
        {
            // The entity is stored without a null check.
            this.Folder = entity;
            this.ChangedType = changedType;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the folder.
        /// </summary>
        public Folder Folder { get; set; }

        /// <summary>
        /// Gets or sets the kind of change to the folder.
        /// </summary>
        public FolderChangedType ChangedType { get; set; }

        #endregion
    }
}
