using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using System.Runtime.Serialization;
using System.CodeDom.Compiler;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// A media file of the library: its name in its folder, the file facts and the metadata the
    /// library keeps. State and ThumbnailState are kept as numbers (StateInternal and
    /// ThumbnailStateInternal).
    /// </summary>
    [EdmEntityType(NamespaceName="Model", Name="File")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    [GeneratedCode("EdmxTool", "1.0.0.0")]
    public class File : EntityBase
    {
        private Folder folder;

        private readonly List<string> lastChangedProperties = new List<string>();

        private static QueryAdapter1<Entities, long, File> FileByKeyQuery =
            new QueryAdapter1<Entities, long, File>(
                (entities, key) => entities.File.Where(item => item.PKFile == key).FirstOrDefault());

        #region Factory Method

        /// <summary>
        /// Create a new File object.
        /// </summary>
        public static File CreateFile(long pKFile, long fKFolder, string fileName, string extension, long fileSize, DateTime fileModificationTime, DateTime fileCreationTime, string mediaKindString, string eventName, string guid, DateTime addedTime)
        {
            File file = new File();
            file.PKFile = pKFile;
            file.FKFolder = fKFolder;
            file.FileName = fileName;
            file.Extension = extension;
            file.FileSize = fileSize;
            file.FileModificationTime = fileModificationTime;
            file.FileCreationTime = fileCreationTime;
            file.MediaKindString = mediaKindString;
            file.EventName = eventName;
            file.Guid = guid;
            file.AddedTime = addedTime;
            return file;
        }

        #endregion

        #region Primitive Properties

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long PKFile
        {
            get
            {
                return this._PKFile;
            }
            set
            {
                if (this._PKFile != value)
                {
                    this.ReportPropertyChanging("PKFile");
                    this._PKFile = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKFile");
                }
            }
        }
        private long _PKFile;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long FKFolder
        {
            get
            {
                return this._FKFolder;
            }
            set
            {
                this.ReportPropertyChanging("FKFolder");
                this._FKFolder = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKFolder");
            }
        }
        private long _FKFolder;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string FileName
        {
            get
            {
                return this._FileName;
            }
            set
            {
                OnFileNameChanging(value);
                this.ReportPropertyChanging("FileName");
                this._FileName = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("FileName");
            }
        }
        private string _FileName;

        private void OnFileNameChanging(string value)
        {
            // The first name given is no rename; after that the name before the first change is
            // kept until the rename is reported.
            if (this.FileName != null && this.OldName == null)
                this.OldName = this.FileName;
        }

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string Extension
        {
            get
            {
                return this._Extension;
            }
            set
            {
                this.ReportPropertyChanging("Extension");
                this._Extension = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("Extension");
            }
        }
        private string _Extension;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long FileSize
        {
            get
            {
                return this._FileSize;
            }
            set
            {
                this.ReportPropertyChanging("FileSize");
                this._FileSize = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FileSize");
            }
        }
        private long _FileSize;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public DateTime FileModificationTime
        {
            get
            {
                return this._FileModificationTime;
            }
            set
            {
                this.ReportPropertyChanging("FileModificationTime");
                this._FileModificationTime = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FileModificationTime");
            }
        }
        private DateTime _FileModificationTime;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public DateTime FileCreationTime
        {
            get
            {
                return this._FileCreationTime;
            }
            set
            {
                this.ReportPropertyChanging("FileCreationTime");
                this._FileCreationTime = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FileCreationTime");
            }
        }
        private DateTime _FileCreationTime;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string MediaKindString
        {
            get
            {
                return this._MediaKindString;
            }
            set
            {
                this.ReportPropertyChanging("MediaKindString");
                this._MediaKindString = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("MediaKindString");
            }
        }
        private string _MediaKindString;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string EventName
        {
            get
            {
                return this._EventName;
            }
            set
            {
                this.ReportPropertyChanging("EventName");
                this._EventName = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("EventName");
            }
        }
        private string _EventName;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string Guid
        {
            get
            {
                return this._Guid;
            }
            set
            {
                this.ReportPropertyChanging("Guid");
                this._Guid = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("Guid");
            }
        }
        private string _Guid;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public DateTime AddedTime
        {
            get
            {
                return this._AddedTime;
            }
            set
            {
                this.ReportPropertyChanging("AddedTime");
                this._AddedTime = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("AddedTime");
            }
        }
        private DateTime _AddedTime;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public int StateInternal
        {
            get
            {
                return this._StateInternal;
            }
            internal set
            {
                this.ReportPropertyChanging("StateInternal");
                this._StateInternal = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("StateInternal");
            }
        }
        private int _StateInternal;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public int ThumbnailStateInternal
        {
            get
            {
                return this._ThumbnailStateInternal;
            }
            internal set
            {
                this.ReportPropertyChanging("ThumbnailStateInternal");
                this._ThumbnailStateInternal = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("ThumbnailStateInternal");
            }
        }
        private int _ThumbnailStateInternal;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public byte ItemCreationTimeSource
        {
            get
            {
                return this._ItemCreationTimeSource;
            }
            set
            {
                this.ReportPropertyChanging("ItemCreationTimeSource");
                this._ItemCreationTimeSource = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("ItemCreationTimeSource");
            }
        }
        private byte _ItemCreationTimeSource;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public int Rating
        {
            get
            {
                return this._Rating;
            }
            set
            {
                this.ReportPropertyChanging("Rating");
                this._Rating = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("Rating");
            }
        }
        private int _Rating;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public string Title
        {
            get
            {
                return this._Title;
            }
            set
            {
                this.ReportPropertyChanging("Title");
                this._Title = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("Title");
            }
        }
        private string _Title;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<bool> IsHidden
        {
            get
            {
                return this._IsHidden;
            }
            set
            {
                this.ReportPropertyChanging("IsHidden");
                this._IsHidden = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("IsHidden");
            }
        }
        private Nullable<bool> _IsHidden = false;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<double> Latitude
        {
            get
            {
                return this._Latitude;
            }
            set
            {
                this.ReportPropertyChanging("Latitude");
                this._Latitude = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("Latitude");
            }
        }
        private Nullable<double> _Latitude;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<double> Longitude
        {
            get
            {
                return this._Longitude;
            }
            set
            {
                this.ReportPropertyChanging("Longitude");
                this._Longitude = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("Longitude");
            }
        }
        private Nullable<double> _Longitude;

        #endregion

        public FileStates State
        {
            get
            {
                return (FileStates)StateInternal;
            }

            set
            {
                StateInternal = (int)value;
            }
        }

        public ThumbnailState ThumbnailState
        {
            get
            {
                return (ThumbnailState)ThumbnailStateInternal;
            }

            set
            {
                ThumbnailStateInternal = (int)value;
            }
        }

        public bool IsRemoved
        {
            get { return (this.State & FileStates.IsRemoved) != 0; }
            set { this.SetState(FileStates.IsRemoved, value); }
        }

        public bool IsFileBackedUp
        {
            get { return (this.State & FileStates.IsFileBackedUp) != 0; }
            set { this.SetState(FileStates.IsFileBackedUp, value); }
        }

        public bool IsMetadataNeededWriteBack
        {
            get { return (this.State & FileStates.MetadataNeedWriteBack) != 0; }
            set { this.SetState(FileStates.MetadataNeedWriteBack, value); }
        }

        public bool IsMetadataWritingBack
        {
            get { return (this.State & FileStates.MetadataWritingBack) != 0; }
            set { this.SetState(FileStates.MetadataWritingBack, value); }
        }

        private void SetState(FileStates flag, bool value)
        {
            this.State = value ? (this.State | flag) : (this.State & ~flag);
        }

        /// <summary>
        /// The media kind named by MediaKindString; UndefinedMedia when it names none.
        /// </summary>
        public MediaKind MediaKind
        {
            get
            {
                MediaKind mediaKind;
                return Enum.TryParse(this.MediaKindString, true, out mediaKind) ? mediaKind : MediaKind.UndefinedMedia;
            }
        }

        /// <summary>
        /// Gets the location of the file from its drive, folder, name and extension.
        /// </summary>
        public Uri Uri
        {
            get
            {
                string path = this.Folder.FolderName + this.FileName + this.Extension;
                if (!LibraryAdapter.IsNamePlainInDatabase(this.MediaLibrary.SupportedFeatures))
                    path = Uri.UnescapeDataString(path);
                return new Uri(this.Folder.Drive.DriveName + path);
            }
        }

        /// <summary>
        /// Gets or sets the folder of this file.
        /// </summary>
        /// <remarks>
        /// <para>A folder can only be loaded when the context is set.</para>
        /// </remarks>
        public Folder Folder
        {
            get
            {
                if (folder == null)
                    folder = Folder.GetFolder(this.Context, this.FKFolder);
                return folder;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value", "Folder entity required.");

                if (value.PKFolder == 0)
                    throw new ArgumentNullException("value", "Folder entity must be stored to database first.");

                if (folder == value)
                    return;

                if (FKFolder != value.PKFolder)
                    FKFolder = value.PKFolder;

                folder = value;
                this.OnPropertyChanged("Folder");
            }
        }

        /// <summary>
        /// Gets or sets the old name of a file before it was changed; cleared once the rename has
        /// been reported.
        /// </summary>
        internal string OldName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the names of the properties changed since the file's changes were last reported.
        /// </summary>
        public IEnumerable<string> LastChangedProperties
        {
            get { return this.lastChangedProperties; }
        }

        public void ClearLastChangedPropertiesList()
        {
            this.lastChangedProperties.Clear();
        }

        protected override void OnPropertyChanged(string property)
        {
            // Values set while the file is detached (building or loading it) are no changes.
            if (this.EntityState != EntityState.Detached && !this.lastChangedProperties.Contains(property))
                this.lastChangedProperties.Add(property);
            base.OnPropertyChanged(property);
        }

        /// <summary>
        /// Reads the metadata of the item's file and copies what the library keeps of it.
        /// </summary>
        public void UpdateMetadataFrom(IMediaItem item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            this.UpdateMetadataFrom(MetadataProvider.Create(item.Uri));
        }

        /// <summary>
        /// Copies the metadata the library keeps; no title gives the file name as AddFile does, a
        /// location not read (NaN) clears the file's one, a file time not read keeps the file's one.
        /// </summary>
        public void UpdateMetadataFrom(MetadataProvider provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            this.Title = string.IsNullOrEmpty(provider.Title) ? this.FileName : provider.Title;
            this.Rating = provider.Rating;
            this.ItemCreationTimeSource = (byte)provider.ItemCreateTimeSource;
            this.Latitude = double.IsNaN(provider.Latitude) ? (double?)null : provider.Latitude;
            this.Longitude = double.IsNaN(provider.Longitude) ? (double?)null : provider.Longitude;
            if (provider.FileModificationTime != DateTime.MinValue)
                this.FileModificationTime = provider.FileModificationTime;
            if (provider.FileCreationTime != DateTime.MinValue)
                this.FileCreationTime = provider.FileCreationTime;
        }

        /// <summary>
        /// Get a file by primary key.
        /// </summary>
        /// <returns>The requested item or <c>null</c>.</returns>
        public static File GetFile(Entities entities, long primaryKey)
        {
            if (entities == null)
                throw new ArgumentNullException("entities");
            return FileByKeyQuery.Invoke(entities, primaryKey);
        }

        /// <summary>
        /// Gets the media object id of a file in the folder with the given media object folder id.
        /// </summary>
        /// <param name="isNamePlainInDatabase">Whether the file's names are stored unescaped.</param>
        public static MediaObjectId GetMediaObjectId(File file, long mediaObjectFolderId, bool isNamePlainInDatabase)
        {
            if (file == null)
                throw new ArgumentNullException("file");

            // The path mapper takes base names escaped, as the database holds them unless they
            // are stored plain.
            string baseName = file.FileName + file.Extension;
            if (isNamePlainInDatabase)
                baseName = MediaPath.EscapePath(baseName);
            return Ellemex.Framework.MediaLibrary.MediaLibrary.ObjectIdPathMapper.GetObjectIdFromBaseName(mediaObjectFolderId, baseName, false);
        }
    }
}
