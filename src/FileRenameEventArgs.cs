/*
 * Event data for a renamed library File: the entity plus its name before and after the rename. The
 * constructor sets all three values, and nothing can change them afterwards.
 */
using System;

namespace Ellemex.Framework.MediaLibrary
{
    public class FileRenameEventArgs : EventArgs
    {
        public FileRenameEventArgs(File entity, string oldName, string newName)
        {
            Entity = entity;
            OldName = oldName;
            NewName = newName;
        }

        public File Entity { get; private set; }

        public string OldName { get; private set; }

        public string NewName { get; private set; }
    }
}
