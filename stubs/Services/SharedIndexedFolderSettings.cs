// Stand-in for the host's shared indexer settings (ISharedIndexedFolderSettings, an
// ISharedDataStoreObject): the real ones live in a data store shared by every installation, which
// cannot be had here. Each instance is one installation's view of a store: it writes straight to
// the store, reads it again on Retrieve, and hears of the other views' writes through DataChanged.
using System;
using System.Collections.Generic;
using System.Linq;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Stubs.Services
{
    public class SharedIndexedFolderSettings : ISharedIndexedFolderSettings, ISharedDataStoreObject
    {
        readonly Store store;
        List<IMediaObjectId> folderIds;
        bool includeWindowsLibrary;
        int dataVersion;

        /// <summary>A view of a new, never written store, or of the store another view shows.</summary>
        public SharedIndexedFolderSettings(SharedIndexedFolderSettings sharedWith = null)
        {
            store = sharedWith == null ? new Store() : sharedWith.store;
            lock (store)
            {
                store.Views.Add(this);
            }
            Retrieve();
        }

        public event EventHandler DataChanged;

        /// <summary>The folders as last retrieved.</summary>
        public IEnumerable<IMediaObjectId> FolderIds
        {
            get { lock (store) return folderIds.ToList(); }
        }

        public bool IncludeWindowsLibrary
        {
            get { lock (store) return includeWindowsLibrary; }
            set
            {
                Write(s =>
                {
                    var changed = s.IncludeWindowsLibrary != value;
                    s.IncludeWindowsLibrary = value;
                    return changed;
                });
            }
        }

        public int DataVersion
        {
            get { lock (store) return dataVersion; }
        }

        public int FreshDataVersion
        {
            get { return 0; }
        }

        public void AddFolders(IEnumerable<MediaObjectId> folderIds)
        {
            var given = folderIds.Where(id => id != null).Distinct().ToList();
            Write(s =>
            {
                var added = given.Where(id => !s.FolderIds.Contains(id)).ToList();
                s.FolderIds.AddRange(added);
                return added.Count > 0;
            });
        }

        public void RemoveFolder(MediaObjectId folderId)
        {
            Write(s => s.FolderIds.Remove(folderId));
        }

        public void Retrieve()
        {
            lock (store)
            {
                folderIds = store.FolderIds.Cast<IMediaObjectId>().ToList();
                includeWindowsLibrary = store.IncludeWindowsLibrary;
                dataVersion = store.Version;
            }
        }

        /// <summary>Applies a change to the store; one that changed something raises the version and tells the other views.</summary>
        void Write(Func<Store, bool> change)
        {
            SharedIndexedFolderSettings[] others;
            lock (store)
            {
                if (!change(store))
                {
                    return;
                }
                store.Version++;
                others = store.Views.Where(v => v != this).ToArray();
            }
            Retrieve();
            foreach (var other in others)
            {
                var handler = other.DataChanged;
                if (handler != null)
                {
                    handler(other, EventArgs.Empty);
                }
            }
        }

        sealed class Store
        {
            public readonly List<MediaObjectId> FolderIds = new List<MediaObjectId>();
            public readonly List<SharedIndexedFolderSettings> Views = new List<SharedIndexedFolderSettings>();
            public bool IncludeWindowsLibrary;
            public int Version;
        }
    }
}
