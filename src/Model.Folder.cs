using System;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.CodeDom.Compiler;
using Ellemex.Framework.SmmContracts;
using System.Globalization;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Extender class for entity framework model class.
    /// </summary>
    [EdmEntityType(NamespaceName="Model", Name="Folder")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    [GeneratedCode("EdmxTool", "1.0.0.0")]
    public class Folder : EntityBase
    {
        private Drive drive;

        private static QueryAdapter1<Entities, long, Folder> FolderByKeyQuery =
            new QueryAdapter1<Entities, long, Folder>(
                (entities, key) => entities.Folder.Where(item => item.PKFolder == key).FirstOrDefault());

        private static QueryAdapter1<Entities, long, IQueryable<File>> FilesByFolderKeyQuery =
            new QueryAdapter1<Entities, long, IQueryable<File>>(
                (entities, key) => entities.File.Where(item => item.FKFolder == key));

        private static QueryAdapter3<Entities, long, string, string, File> FileByFolderKeyQuery =
            new QueryAdapter3<Entities, long, string, string, File>(
                (entities, key, name, extension) => entities.File
                    .Where(item => item.FKFolder == key)
                    .Where(item => item.FileName == name)
                    .Where(item => item.Extension == extension)
                    .FirstOrDefault());

        #region Factory Method
    
        /// <summary>
        /// Create a new Folder object.
        /// </summary>
        /// <param name="pKFolder">Initial value of the PKFolder property.</param>
        /// <param name="fKDrive">Initial value of the FKDrive property.</param>
        /// <param name="folderName">Initial value of the FolderName property.</param>
        /// <param name="mediaObjectFolderId">Initial value of the MediaObjectFolderId property.</param>
        public static Folder CreateFolder(long pKFolder, long fKDrive, string folderName, long mediaObjectFolderId)
        {
            Folder folder = new Folder();
            folder.PKFolder = pKFolder;
            folder.FKDrive = fKDrive;
            folder.FolderName = folderName;
            folder.MediaObjectFolderId = mediaObjectFolderId;
            return folder;
        }

        #endregion

        #region Primitive Properties
    
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long PKFolder
        {
            get
            {
                return this._PKFolder;
            }
            set
            {
                if (this._PKFolder != value)
                {
                    this.ReportPropertyChanging("PKFolder");
                    this._PKFolder = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKFolder");
                }
            }
        }
        private long _PKFolder;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long FKDrive
        {
            get
            {
                return this._FKDrive;
            }
            set
            {
                this.ReportPropertyChanging("FKDrive");
                this._FKDrive = StructuralObject.SetValidValue(value);
                if (this.drive != null && this.drive.PKDrive != value)
                    this.drive = null;
                this.ReportPropertyChanged("FKDrive");
            }
        }
        private long _FKDrive;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string FolderName
        {
            get
            {
                return this._FolderName;
            }
            set
            {
                OnFolderNameChanging(value);
                this.ReportPropertyChanging("FolderName");
                this._FolderName = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("FolderName");
            }
        }
        private string _FolderName;

        private void OnFolderNameChanging(string value)
        {
            // in case that the FolderName property has been set before, raise the FolderRenaming event
            if (this.FolderName != null)
            {
                if (this.OldName == null)
                    this.OldName = this.FolderName;
                var renaming = FolderRenaming;
                if (renaming != null)
                    renaming(this, new FolderRenameEventArgs(this, this.FolderName, value));
            }
        }
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long MediaObjectFolderId
        {
            get
            {
                return this._MediaObjectFolderId;
            }
            set
            {
                this.ReportPropertyChanging("MediaObjectFolderId");
                this._MediaObjectFolderId = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("MediaObjectFolderId");
            }
        }
        private long _MediaObjectFolderId;

        #endregion

        /// <summary>
        /// Get a folder by primary key.
        /// </summary>
        /// <param name="entities">The entities context.</param>
        /// <param name="primaryKey">The value of primary key.</param>
        /// <returns>The requested item or <c>null</c>.</returns>
        public static Folder GetFolder(Entities entities, long primaryKey)
        {
            if (entities == null)
                throw new ArgumentNullException("entities");
            return FolderByKeyQuery.Invoke(entities, primaryKey);
        }

        /// <summary>
        /// Gets the file in this folder that has the given name. 
        /// </summary>
        /// <param name="fileName">The name of the file to get; cannot be <c>null</c>.</param>
        /// <returns>The file with the requested name; if this file does not exist, the return value is <c>null</c>.</returns>
        public File GetFile(Uri fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException("fileName");

            return FileByFolderKeyQuery.Invoke(this.Context, this.PKFolder, LibraryPathHelper.GetFileNamePart(fileName),
                LibraryPathHelper.GetExtensionPart(fileName));
        }

        /// <summary>
        /// Gets all files in this folder.
        /// </summary>
        /// <value>The files in this folder.</value>
        public IQueryable<File> Files
        {
            get
            {
                return FilesByFolderKeyQuery.Invoke(this.Context, this.PKFolder);
            }
        }

        /// <summary>
        /// Deletes the given folder from the media library.
        /// </summary>
        /// <param name="library">The library.</param>
        /// <param name="folder">The folder to delete.</param>
        /// <returns>The number of rows affected.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="library"/> or <paramref name="folder"/> is <c>null</c>.</exception>
        public static int DeleteFolder(MediaLibrary library, Folder folder)
        {
            if (library == null)
                throw new ArgumentNullException("library");
            if (folder == null)
                throw new ArgumentNullException("folder");

            return library.FileEraser.DeleteFolder(folder, true);
        }

        /// <summary>
        /// Gets or sets the current Drive object.
        /// </summary>
        /// <remarks>
        /// <para>A drive can only be loaded when the context is set.</para>
        /// </remarks>
        public Drive Drive
        {
            get
            {
                if (drive == null)
                    drive = LoadDrive();
                return drive;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value", "Drive entity required.");

                if (value.PKDrive == 0)
                    throw new ArgumentNullException("value", "Drive entity must be stored to database first.");

                if (drive == value)
                    return;

                if (FKDrive != value.PKDrive)
                    FKDrive = value.PKDrive;

                drive = value;
                this.OnPropertyChanged("Drive");
            }
        }

        /// <summary>
        /// Gets the <see cref="MediaObjectId"/> for this folder.
        /// <para>You cannot set the MediaObjectId through this property; use the property <see cref="MediaObjectFolderId"/> instead.</para>
        /// </summary>
        public MediaObjectId MediaObjectId
        {
            get
            {
                MediaObjectId oid = null;
                if (this.MediaObjectFolderId != 0L)
                    oid = Ellemex.Framework.MediaLibrary.MediaLibrary.ObjectIdPathMapper.GetObjectIdFromBaseName(
                        this.MediaObjectFolderId, "", false);
                return oid;
            }
        }

        /// <summary>
        /// Occurs when the name of a folder changes.
        /// </summary>
        /// <remarks>This is a static event, so it applies on all folders.</remarks>
        public static event EventHandler<FolderRenameEventArgs> FolderRenaming;

        /// <summary>
        /// Gets or sets the old name of a folder before it was changed.
        /// </summary>
        /// <value>The old name.</value>
        internal string OldName
        {
            get;
            set;
        }

        private Drive LoadDrive()
        {
            if (this.Context == null)
                throw new InvalidOperationException("Context not set.");
            return Drive.GetDrive(this.Context, this.FKDrive);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} MOFolID:{1} FKDrive:{2}",
                StringOrNull(this.FolderName), StringOrNull(this.MediaObjectFolderId), StringOrNull(this.FKDrive));
        }
    }
}
