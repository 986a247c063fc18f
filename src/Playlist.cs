using Ellemex.Framework.MediaLibrary.Helper;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using System.Runtime.Serialization;

namespace Ellemex.Framework.MediaLibrary
{
    [EdmEntityTypeAttribute(NamespaceName="Model", Name="Playlist")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    [GeneratedCode("EdmxTool", "1.0.0.0")]
    public class Playlist : EntityBase
    {
        #region Factory Method

        /// <summary>
        /// Create a new Playlist object.
        /// </summary>
        /// <param name="pKPlaylist">Initial value of the PKPlaylist property.</param>
        /// <param name="name">Initial value of the Name property.</param>
        /// <param name="typeAsNumber">Initial value of the TypeAsNumber property.</param>
        public static Playlist CreatePlaylist(long pKPlaylist, string name, int typeAsNumber)
        {
            return new Playlist
            {
                PKPlaylist = pKPlaylist, 
                Name = name, 
                TypeAsNumber = typeAsNumber 
            };
        }

        #endregion
        #region Primitive Properties
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long PKPlaylist
        {
            get
            {
                return _PKPlaylist;
            }
            set
            {
                if (_PKPlaylist != value)
                {
                    ReportPropertyChanging("PKPlaylist");
                    _PKPlaylist = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKPlaylist");
                }
            }
        }
        private long _PKPlaylist = default(long);
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                OnNameChanging(value);
                ReportPropertyChanging("Name");
                _Name = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("Name");
            }
        }
        private string _Name = default(string);

        private void OnNameChanging(string value)
        {
            SetTagName(value);
        }
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public int TypeAsNumber
        {
            get
            {
                return _TypeAsNumber;
            }
            set
            {
                ReportPropertyChanging("TypeAsNumber");
                _TypeAsNumber = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("TypeAsNumber");
            }
        }
        private int _TypeAsNumber = default(int);
    
        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public int SortingMode
        {
            get
            {
                return _SortingMode;
            }
            set
            {
                ReportPropertyChanging("SortingMode");
                _SortingMode = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("SortingMode");
            }
        }
        private int _SortingMode = default(int);
    
        #endregion
        #region Data Query Execution

        private static QueryAdapter3<Entities, string, int, int, IQueryable<Playlist>> PlaylistByNameQuery = new QueryAdapter3<Entities, string, int, int, IQueryable<Playlist>>(
            (entities, name, type, sortingMode) => from item in entities.Playlist
                                                   where item.Name == name
                                                         && item.TypeAsNumber == type
                                                         && item.SortingMode == sortingMode
                                                   select item
         );
        private static QueryAdapter1<Entities, long, IQueryable<PlaylistFile>> PlaylistFileByPlaylistKeyQuery = new QueryAdapter1<Entities, long, IQueryable<PlaylistFile>>(
            (entities, key) => from item in entities.PlaylistFile
                               where item.FKPlaylist == key
                               orderby item.Position
                               select item
         );

        #endregion
        #region Navigation Properties
        private int position = 1073741823;

        #endregion
        #region propertey Functions
        public PlaylistType PlaylistType
        {
            get { return (PlaylistType)TypeAsNumber; }
            private set { TypeAsNumber = (int)value; }
        }

        public AlbumSortingMode AlbumSortingMode
        {
            get { return (AlbumSortingMode)SortingMode; }
            private set { SortingMode = (int)value; }
        }
        #endregion
        #region Methods
        private static void UpdateAlbumTagsInTagsTable(MediaLibrary ml)
        {
            ml.Save(true);

            IQueryable<Tag> tagsToDelete = ml.Entities.Tag
                .Where(t => t.TagType == (int)TagTypeValue.UserAlbumTag)
                .Where(t => !ml.Entities.Playlist
                    .Where(pl => pl.TypeAsNumber == (int)PlaylistType.AlbumList || pl.TypeAsNumber == (int)PlaylistType.MultiRecordAlbumList)
                    .Where(pl => pl.Name == t.TagName)
                    .Any());

            Tag.DeleteTags(ml, tagsToDelete);

            IQueryable<Playlist> playlists = ml.Entities.Playlist.Where(pl => pl.TypeAsNumber == (int)PlaylistType.AlbumList || pl.TypeAsNumber == (int)PlaylistType.MultiRecordAlbumList);

            IEnumerable<string> existingTagsInAlbumLists = playlists.Where(pl => !ml.Entities.Tag.Where(t => t.TagType == (int)TagTypeValue.UserAlbumTag).Where(t => t.TagName == pl.Name).Any()).Select(pl => pl.Name);

            Tag.AddTagsToMediaLibrary(ml, existingTagsInAlbumLists, TagTypeValue.UserAlbumTag);

            ml.SaveAndStartWriteBack(StartWriteBack.HighPriority);
        }

        public static Playlist LoadPlaylist(Entities context, string name, int type, AlbumSortingMode sortMode)
        {
            return PlaylistByNameQuery.Invoke(context, name, type, (int)sortMode).FirstOrDefault();
        }

        public static void Delete(Playlist playlist)
        {
            // check param
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }

            Entities entitiesContainer = playlist.Context;

            try
            {
                if (playlist.IsObjectAlive == false)
                    return;

                object obj = entitiesContainer.GetObjectByKey(playlist.EntityKey);
                entitiesContainer.DeleteObject(obj);

                if (playlist.TypeAsNumber == (int)PlaylistType.AlbumList || playlist.TypeAsNumber == (int)PlaylistType.MultiRecordAlbumList)
                {
                    // delete the album list's tags from the tag table
                    Tag.DeleteTags(entitiesContainer.MediaLibrary, Tag.GetAllTags(entitiesContainer.MediaLibrary).Where(tag => tag.TagName.Equals(playlist.Name, StringComparison.CurrentCultureIgnoreCase) && tag.TagType == (int)TagTypeValue.UserAlbumTag));
                }

            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }

        public static Playlist CreateNewPlaylist(Entities context, string playlistName, PlaylistType type, AlbumSortingMode sortMode)
        {
            Playlist playlistNew = Playlist.CreatePlaylist(0, playlistName, (int)type);
            playlistNew.AlbumSortingMode = sortMode;

            // check param
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            context.AddToPlaylist(playlistNew);
            context.MediaLibrary.Save(true);

            if (type == PlaylistType.AlbumList || type == PlaylistType.MultiRecordAlbumList)
            {
                List<string> data = new List<string>();
                data.Add(playlistName);
                Tag.AddTagsToMediaLibrary(context.MediaLibrary, data.AsEnumerable(), TagTypeValue.UserAlbumTag);
            }

            return playlistNew;
        }

        public PlaylistFile AddFile(long fileKey)
        {
            return PlaylistFile.CreateNewPlaylistFile(this.Context, this, fileKey, (position++));
        }

        public IEnumerable<PlaylistFile> AddFiles(IEnumerable<long> fileKeys)
        {
            var newItems = fileKeys.Select(item => this.AddFileSimple(item)).ToList();
            if (this.PlaylistType == PlaylistType.AlbumList || this.PlaylistType == PlaylistType.MultiRecordAlbumList)
            {
                List<File> filesOfAlbumList = Context.File.Where(file => fileKeys.Contains(file.PKFile)).ToList();
                List<string> playListTags = Context.Tag.Where(tag => tag.TagName == Name && tag.TagType == (int)TagTypeValue.UserAlbumTag).Select(tag => tag.TagName).ToList();

                Tag.AddTagsToFiles(Context.MediaLibrary, filesOfAlbumList, playListTags, TagTypeValue.UserAlbumTag);
            }

            return newItems;
        }

        public static void RemoveFile(PlaylistFile playlistFile)
        {
            PlaylistFile.Delete(playlistFile);
        }

        /// <summary>
        /// Only the tag name should be changed when playlist name is changed buz play list must be saved after tag name changes
        /// 1. Rename the list name by directly changing the database values 
        /// 2. In DB the tag name values will not be changed.
        /// So from the tag list the name values must be changed 
        /// </summary>
        /// <param name="strName">Modified play list name</param>
        private void SetTagName(string strName)
        {
            if ((this.TypeAsNumber == (int)PlaylistType.AlbumList || this.TypeAsNumber == (int)PlaylistType.MultiRecordAlbumList) && !string.IsNullOrEmpty(this.Name) && !string.IsNullOrEmpty(strName) && this.Name != strName)
            {
                Tag tag = Context.Tag.Where(t => t.TagType == (int)TagTypeValue.UserAlbumTag && t.TagName == this.Name).FirstOrDefault();
                if (tag != null)
                {
                    tag.TagName = strName;
                }
            }
        }

        public void SetType(PlaylistType type, bool upSyncRequired = true)
        {
            if (this.PlaylistType != type)
            {
                this.PlaylistType = type;
                UpdateAlbumTagsInTagsTable(this.MediaLibrary);
            }
        }

        public void SetSortingMode(AlbumSortingMode mode, bool upSyncRequired = true)
        {
            if (this.AlbumSortingMode != mode)
            {
                this.AlbumSortingMode = mode;
            }
        }

        #endregion
        #region Dependent Entity Handling
        protected override void OnRemoveDependentEntitiesFromContext(ObjectStateEntry stateEntry)
        {
            base.OnRemoveDependentEntitiesFromContext(stateEntry);
            RemovePlaylistFiles();
        }

        private void RemovePlaylistFiles()
        {
            foreach (var item in PlaylistFileByPlaylistKeyQuery.Invoke(Context, this.PKPlaylist))
            {
                item.RemoveFromContext();
            }
        }

        #endregion
        #region Helper
        private PlaylistFile AddFileSimple(long pkFile)
        {
            return PlaylistFile.CreateNewPlaylistFileSimple(this.Context, this, pkFile, position++);
        }
        #endregion
    }
}
