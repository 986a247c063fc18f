using System;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using System.Runtime.Serialization;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.Framework.MediaLibrary
{
    [EdmEntityTypeAttribute(NamespaceName = "Model", Name = "PlaylistFile")]
    [Serializable()]
    [DataContractAttribute(IsReference = true)]
    [System.CodeDom.Compiler.GeneratedCode("EdmxTool", "1.0.0.0")]
    public class PlaylistFile : EntityBase
    {

        private long _PKPlaylistFile;

        [EdmScalarPropertyAttribute(EntityKeyProperty = true, IsNullable = false)]
        [DataMemberAttribute()]
        public long PKPlaylistFile
        {
            get
            {
                return _PKPlaylistFile;
            }
            set
            {
                if (_PKPlaylistFile != value)
                {
                    ReportPropertyChanging("PKPlaylistFile");
                    _PKPlaylistFile = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKPlaylistFile");
                }
            }
        }

        private long _FKPlaylist;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public long FKPlaylist
        {
            get
            {
                return _FKPlaylist;
            }
            set
            {
                ReportPropertyChanging("FKPlaylist");
                _FKPlaylist = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKPlaylist");
            }
        }

        private long _FKFile;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public long FKFile
        {
            get
            {
                return _FKFile;
            }
            set
            {
                ReportPropertyChanging("FKFile");
                _FKFile = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKFile");
            }
        }

        private int _Position;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public int Position
        {
            get
            {
                return _Position;
            }
            set
            {
                ReportPropertyChanging("Position");
                _Position = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Position");
            }
        }

        public PlaylistFile()
        {
            FKFile = -1;
        }

        private File file;
        public File File
        {
            get
            {
                if (file == null)
                {
                    file = LoadFile();
                }
                return file;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "File entity required.");
                }

                if (value.PKFile == 0)
                {
                    throw new ArgumentNullException("value", "File entity must be stored to database first.");
                }

                if (file == value)
                {
                    return;
                }
                FKFile = value.PKFile;
                file = value;

                OnPropertyChanged("File");
            }
        }

        private Playlist playlist;
        public Playlist Playlist
        {
            get
            {
                if (playlist == null)
                {
                    playlist = LoadPlaylist();
                }
                return playlist;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Playlist entity required.");
                }

                if (value.PKPlaylist == 0)
                {
                    throw new ArgumentNullException("value", "Playlist entity must be stored to database first.");
                }

                if (playlist == value)
                {
                    return;
                }
                FKPlaylist = value.PKPlaylist;
                playlist = value;

                OnPropertyChanged("Playlist");
            }
        }

        static QueryAdapter1<Entities, long, IQueryable<PlaylistFileEntry>> PlaylistFileEntryByPlaylistKeyQuery = new QueryAdapter1<Entities, long, IQueryable<PlaylistFileEntry>>((Entities context, long pkPlaylist) =>
            from pairs in context.PlaylistFileEntry
            where pairs.PlaylistFile.FKPlaylist == pkPlaylist
            select pairs);
        static QueryAdapter1<Entities, long, IQueryable<Playlist>> PlaylistByKeyQuery = new QueryAdapter1<Entities, long, IQueryable<Playlist>>((Entities context, long pkPlaylist) =>
            from playlists in context.Playlist
            where playlists.PKPlaylist == pkPlaylist
            select playlists);

        public void SetPosition(int pos, bool upSyncRequired=true)
        {
            if (Position != pos)
            {
                Position = pos;
            }
        }

        public static PlaylistFile CreateNewPlaylistFile(Entities context, Playlist playlist, long fileKey, int position)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }
            PlaylistFile playlistFile = CreatePlaylistFile(0, playlist.PKPlaylist, fileKey, position);
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            context.AddToPlaylistFile(playlistFile);

            // in case of albums the auto tag mechanisms CAN'T apply on context.SaveChanges 
            // execution of UserAlbumTag CREATION and ASSIGNMENT must be done manually
            if (playlist.PlaylistType == PlaylistType.AlbumList)
            {
                var fileList = context.File.Where((f) => f.PKFile == playlistFile.FKFile).ToList();
                var tagNameList = context.Tag.Where(tag => tag.TagName == playlist.Name && tag.TagType == (int)TagTypeValue.UserAlbumTag).Select(tag => tag.TagName).ToList();
                Tag.AddTagsToFiles(context.MediaLibrary, fileList, tagNameList, TagTypeValue.UserAlbumTag);
            }
            return playlistFile;
        }
        /// <summary>
        /// Warning : dont use it except for internal queries on db 
        /// - CreateNewPlaylistFile will change all data from the album (user tag creation)
        /// </summary>
        internal static PlaylistFile CreateNewPlaylistFileSimple(Entities context, Playlist playlist, long fileKey, int position)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }
            PlaylistFile playlistFile = CreatePlaylistFile(0, playlist.PKPlaylist, fileKey, position);
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            context.AddToPlaylistFile(playlistFile);
            return playlistFile;
        }

        public static void Delete(PlaylistFile playlistFile)
        {
            if (playlistFile == null)
            {
                throw new ArgumentNullException("playlistFile");
            }

            var context = playlistFile.Context;
            try
            {
                if (playlistFile.IsObjectAlive)
                {
                    var entity = context.GetObjectByKey(playlistFile.EntityKey);
                    context.DeleteObject(entity);
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
        }

        public static PlaylistFile CreatePlaylistFile(long pKPlaylistFile, long fKPlaylist, long fKFile, int position)
        {
            return new PlaylistFile { PKPlaylistFile = pKPlaylistFile, FKPlaylist = fKPlaylist, FKFile = fKFile, Position = position };
        }

        internal static System.Collections.Generic.IEnumerable<PlaylistFile> LoadAndInitWithFile(Playlist playlist)
        {
            return (from row in PlaylistFileEntryByPlaylistKeyQuery.Invoke(playlist.Context, playlist.PKPlaylist)
                    select row.PlaylistFile).AsEnumerable();
        }

        private File LoadFile()
        {
            if (Context == null)
            {
                throw new InvalidOperationException("Context not set.");
            }
            return Ellemex.Framework.MediaLibrary.File.GetFile(Context, FKFile);
        }

        private Playlist LoadPlaylist()
        {
            if (Context == null)
            {
                throw new InvalidOperationException("Context not set.");
            }
            return PlaylistByKeyQuery.Invoke(Context, FKPlaylist).First();
        }
    }
}
