/*
 * Event data for a folder rename, holding the folder along with its old and new names.
 */
using System;

namespace Ellemex.Framework.MediaLibrary
{
    public class FolderRenameEventArgs : EventArgs
    {
        public FolderRenameEventArgs(Folder entity, string oldName, string newName)
        {
            Entity = entity;
            OldName = oldName;
            NewName = newName;
        }

        /// <summary>
        /// The setters are private, so these values come only from the constructor.
        /// </summary>
        public Folder Entity { get; private set; }

        public string OldName { get; private set; }

        public string NewName { get; private set; }
    }
}
