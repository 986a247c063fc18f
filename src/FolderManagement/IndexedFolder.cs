namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Ellemex.Framework.MediaLibrary.Extensions;
    using Ellemex.Framework.MediaLibrary.FolderManagement.States;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;

    /// <summary>Represents a folder inside the media library.</summary>
    public class IndexedFolder
        : IComparable,
          IIndexedFolder,
          IComparable<IndexedFolder>,
          IEquatable<IndexedFolder>,
          IStateSource,
          INotifyPropertyChanged
    {
        /// <summary>
        /// The path to the folder.
        /// </summary>
        private string folderPath = string.Empty;

        /// <summary>Flag whether the folder is hidden from view.</summary>
        private bool isHidden;

        /// <summary>The NMDS volume descriptor to the media.</summary>
        private readonly IVolumeDescriptor volumeDescriptor;

        /// <summary>The media object id of the folder path.</summary>
        private MediaObjectId objectId;

        /// <summary>The media path of the folder.</summary>
        private IMediaPath mediaPathOfFolder;

        /// <summary>Initializes a new instance.</summary>
        /// <param name="folderPath">The path of the directory.</param>
        /// <exception cref="System.ArgumentException">
        /// folderPath
        /// <para>Path is null or empty.</para>
        /// <para>- or -</para>
        /// <para>folderPath</para>
        /// <para>Relative paths not allowed.</para>
        /// </exception>
        public IndexedFolder(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentException("Path is null or empty.", "folderPath");
            }

            if (!Path.IsPathRooted(folderPath))
            {
                throw new ArgumentException("Relative paths not allowed.", "folderPath");
            }

            // TryFromDriveName may give null, for example for an unknown root. The folder is then
            // built anyway, and IsValid reports false.
            this.volumeDescriptor = VolumeDescriptor.TryFromDriveName(Path.GetPathRoot(folderPath));

            this.FolderPath = folderPath;

            this.InitialState = new AddToDbState(this);
            this.CurrentState = this.InitialState;

            // This runs after FolderPath is set, because the dummy configuration is built from
            // that path. The configuration has no drive yet, so IsNew stays true until the folder
            // is saved.
            this.CreateDummyFolderConfiguration();
        }

        /// <summary>Initializes an instance of the IndexedFolder.FolderPath class with the given media path.</summary>
        /// <param name="mediaPath">The MediaPath of the indexed folder.</param>
        /// <param name="drive">The Drive object where the indexed folder is stored.</param>
        public IndexedFolder(IMediaPath mediaPath, Drive drive)
        {
            if (mediaPath == null)
            {
                throw new System.ArgumentNullException("mediaPath");
            }

            this.volumeDescriptor = mediaPath.Volume;

            this.InitialState = new AddToDbState(this);
            this.CurrentState = this.InitialState;

            // find the drive name first
            string driveName = null;

            // Since we do not always have the mapped drive letter here, we try to get it from the drive parameter if available,
            // or we fall back to just getting the absolute filename from the volume descriptor (currently only works for NMFS volumes,
            // hence this only works for removable media that we're currently able to locate, which means these ones are mounted at the time we
            // call this).
            Uri uriWithRealFileName = mediaPath.FindUriRealFileName();

            // drive != null means drive already known, e.g. a parent too.
            if (drive != null)
            {
                driveName = drive.DriveName;
            }
            else if (uriWithRealFileName != null)
            {
                driveName = LibraryPathHelper.GetDriveNamePart(uriWithRealFileName);
            }

            // if still no driveName (e.g. not connected local drive), than at least try to get the root path!
            if (string.IsNullOrEmpty(driveName))
            {
                string rootPath = this.volumeDescriptor.GetPropertyValue("NMDS.Vid.RootPath");

                if (string.IsNullOrEmpty(rootPath) == false)
                {
                    driveName = LibraryPathHelper.GetLocalDriveNamePart(rootPath.ToUpper(CultureInfo.InvariantCulture));
                }
            }

            // An empty but non-null drive name gets past this check and fails later when the Uri
            // is built.
            if (driveName == null)
            {
                throw new SmmException("Could not find drive name for volume descriptor");
            }

            if (uriWithRealFileName == null)
            {
                // The path on the volume is stored escaped, so it is unescaped before being
                // appended to the drive name.
                uriWithRealFileName = new Uri(driveName + Uri.UnescapeDataString(mediaPath.PathOnVolume));
            }

            this.FolderPath = uriWithRealFileName.LocalPath;

            // The dummy configuration is built from FolderPath, so FolderPath must already be set
            // here.
            this.CreateFolderConfiguration(drive);
        }

        /// <summary>
        /// Initializes an instance of the IndexedFolder.FolderPath class with the fiven configuration.
        /// library is already added to the library in a query database!
        /// </summary>
        /// <param name="mediaLibrary">The MediaLibrary object.</param>
        /// <param name="configuration">The folder configuration entry.</param>
        internal IndexedFolder(MediaLibrary mediaLibrary, FolderConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new System.ArgumentNullException("configuration");
            }

            // This assumes the configuration already has its Drive loaded. A null Drive throws
            // here.
            this.volumeDescriptor = VolumeDescriptor.Deserialize(configuration.Drive.VolumeId);
            this.FolderConfiguration = configuration;

            this.FolderPath = configuration.Path;

            this.IsHidden = configuration.IsHidden.GetValueOrDefault();

            this.InitialState = new LoadedFromDbState(this);
            this.CurrentState = this.InitialState;

            // The folder entry is ensured in the library for a configuration that was loaded from
            // the database.
            mediaLibrary.ForceFolder(configuration.Drive, configuration.FolderName);
        }

        /// <summary>Gets the unique volume name or an empty string if the volume name cannot be determined.</summary>
        public string VolumeLabel
        {
            get
            {
                return this.volumeDescriptor != null ? this.volumeDescriptor.VolumeLabel : string.Empty;
            }
        }

        /// <summary>Gets a value indicating whether the specified IndexedFolder instance points to a valid media path.</summary>
        public bool IsValid
        {
            get
            {
                return this.volumeDescriptor != null;
            }
        }

        /// <summary>Gets a value indicating whether the folder's physical drive is connected to the system.</summary>
        public bool IsConnected
        {
            get
            {
                // A folder that has no drive entity yet counts as connected when its directory
                // exists. Otherwise the stored drive decides.
                return this.FolderConfiguration.Drive == null
                           ? Directory.Exists(this.FolderPath)
                           : this.FolderConfiguration.Drive.IsConnected;
            }
        }

        /// <summary>
        /// Gets the path of the folder with a trailing directory separator.
        /// </summary>
        public string FolderPath
        {
            get
            {
                // The separator is added on every read, so the stored field may lack it. For
                // example, a stored value of "D:\Music" is returned as "D:\Music\".
                return this.folderPath.AddTrailingDirectorySeparator();
            }

            private set
            {
                this.folderPath = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs("FolderPath"));
            }
        }

        /// <summary>
        /// Gets the media object id of the folder.
        /// </summary>
        /// <remarks>We need to make sure that the FolderPath isn't changed afterwards!</remarks>
        public MediaObjectId MediaObjectId
        {
            get
            {
                if (this.objectId == null)
                {
                    // The id is computed once from MediaPath and cached. A later change to
                    // FolderPath, as Rename makes, does not refresh it.
                    this.objectId = MediaLibrary.ObjectIdPathMapper.GetObjectId(this.MediaPath);
                }

                return this.objectId;
            }
        }

        /// <summary>
        /// Gets the media path of the folder.
        /// </summary>
        /// <remarks>We need to make sure that the FolderPath isn't changed afterwards!</remarks>
        private IMediaPath MediaPath
        {
            get
            {
                if (this.mediaPathOfFolder == null)
                {
                    var mediaPathFactory = new MediaPathFactory();

                    if (this.volumeDescriptor != null)
                    {
                        // The result is cached in mediaPathOfFolder and never rebuilt. With a
                        // volume descriptor, only the folder part of the path is mapped onto that
                        // volume. Without one, the full path is used.
                        this.mediaPathOfFolder = mediaPathFactory
                            .CreateFromWindowsPath(this.volumeDescriptor, LibraryPathHelper.GetLocalFolderNamePart(this.folderPath), true);
                    }
                    else
                    {
                        this.mediaPathOfFolder = mediaPathFactory.CreateFromFullPath(this.folderPath, true);
                    }
                }

                return this.mediaPathOfFolder;
            }
        }

        /// <summary>Gets or sets a value indicating whether the folder is supposed to be hidden.</summary>
        public bool IsHidden
        {
            get
            {
                return this.isHidden;
            }

            set
            {
                if (value != this.isHidden)
                {
                    this.isHidden = value;
                    this.RaisePropertyChanged(new PropertyChangedEventArgs("IsHidden"));
                }
            }
        }

        /// <summary>
        /// The media kinds to scan for.
        /// </summary>
        public IEnumerable<MediaKind> ScannedMediaKinds
        {
            get
            {
                if (this.FolderConfiguration == null)
                {
                    return FolderConfiguration.DefaultMediaKinds;
                }

                return this.FolderConfiguration.ScannedMediaKinds;
            }
        }

        /// <summary>Gets or sets the folder configuration stored in the database.</summary>
        internal FolderConfiguration FolderConfiguration { get; set; }

        /// <summary>
        /// Gets the information whether the configuration is new and not part of the media library entities object context.
        /// </summary>
        internal bool IsNew
        {
            get
            {
                // A configuration without a drive entity has not yet been attached to a stored
                // drive.
                return this.Drive == null;
            }
        }

        /// <summary>Gets or sets a value indicating whether it is added to the music library from shard indexed folders.</summary>
        public bool IsFromShardIndexedFolders { get; set; }

        /// <summary>Gets or sets the current state the folder is in.</summary>
        private IState CurrentState { get; set; }

        /// <summary>Gets or sets the initial state the folder is in.</summary>
        private IState InitialState { get; set; }

        /// <summary> Gets the drive of the folder. </summary>
        public Drive Drive
        {
            get
            {
                return this.FolderConfiguration == null ? null : this.FolderConfiguration.Drive;
            }
        }

        /// <summary> Gets the the FolderConfiguration entity id. </summary>
        public long PKFolderConfiguration
        {
            get
            {
                // -1 marks that there is no configuration.
                return this.FolderConfiguration == null ? -1L : this.FolderConfiguration.PKFolderConfiguration;
            }
        }

        /// <summary> Gets the folder name of the configuration. </summary>
        public string FolderName
        {
            get { return this.FolderConfiguration == null ? "" : this.FolderConfiguration.FolderName; }
        }

        /// <summary> Gets or sets the PKDrive of the entity. </summary>
        public long FKDrive
        {
            // -1 means there is no configuration. The setter does nothing in that case.
            get { return this.FolderConfiguration == null ? -1L : this.FolderConfiguration.FKDrive; }
            set
            {
                if (this.FolderConfiguration != null)
                {
                    this.FolderConfiguration.FKDrive = value;
                }
            }
        }

        /// <summary>
        /// Gets the current folder statistics for this indexed folder.
        /// </summary>
        /// <param name="mediaLibrary">The MediaLibrary object.</param>
        /// <returns>The current folder statistics for this indexed folder.</returns>
        public IReadOnlyFolderStatistics GetFolderStatistics(MediaLibrary mediaLibrary)
        {
            var result = new FolderStatistics(mediaLibrary);

            // Without a configuration, the empty statistics are returned and mediaLibrary is not
            // checked for null.
            if (this.FolderConfiguration == null)
            {
                return result;
            }

            // Query the data.
            FolderConfiguration folderConfiguration = this.FolderConfiguration;
            if (mediaLibrary == null)
            {
                throw new ArgumentNullException("mediaLibrary");
            }

            // The view is re-read from the store so that the counts reflect files indexed since
            // the last query.
            mediaLibrary.Entities.Refresh(System.Data.Entity.Core.Objects.RefreshMode.StoreWins, mediaLibrary.Entities.FileGroupedByMediaKindView);

            // Matching by prefix includes all subfolders, so a folder name needs its trailing
            // separator to avoid matching sibling names with the same start.
            var mediaKindsInFolder =
                mediaLibrary.Entities.FileGroupedByMediaKindView.Where(
                    folderInfo =>
                    folderInfo.PKDrive == folderConfiguration.FKDrive
                    && folderInfo.FolderName.StartsWith(folderConfiguration.FolderName)).ToList();

            result.Evaluate(mediaKindsInFolder);

            // use result directly without enumerating twice
            return result;
        }

        /// <summary>
        /// Changes the folder name and triggers an event if the collection is given.
        /// </summary>
        /// <param name="indexedFolders">The indexed folders to trigger the event.</param>
        /// <param name="newFolderNameWithLeadingAndTrailingSeparators">The new folder name with leading and trailing separators.</param>
        public void Rename(IndexedFolderCollection indexedFolders, string newFolderNameWithLeadingAndTrailingSeparators)
        {
            if (this.FolderConfiguration == null)
            {
                return;
            }

            // The name must carry leading and trailing separators, because the stored Path is
            // derived from it and then copied back into FolderPath.
            this.FolderConfiguration.FolderName = newFolderNameWithLeadingAndTrailingSeparators;

            // update local folder path too
            this.FolderPath = this.FolderConfiguration.Path;

            if (indexedFolders != null)
            {
                // A reset notification is raised, since the sort order of the collection may
                // change with the new name.
                indexedFolders.ReportCollectionReset();
            }
        }

        /// <summary>Sets the media kind scanned.</summary>
        /// <param name="mediaKind">The media kind.</param>
        /// <param name="isScanned">The if if scanned.</param>
        public void SetMediaKindScanned(MediaKind mediaKind, bool isScanned)
        {
            if (this.FolderConfiguration != null)
            {
                this.FolderConfiguration.SetMediaKindScanned(mediaKind, isScanned);
            }
        }

        /// <summary>Updates the local folder path from the configuration. Internally used when the configuration is updated.</summary>
        public void UpdateFolderPathFromConfiguration()
        {
            if (this.FolderConfiguration == null)
            {
                return;
            }

            this.FolderPath = this.FolderConfiguration.Path;
        }

        /// <summary>Determines whether a folder is a subfolder of this one.</summary>
        /// <param name="folder">The folder for which to test.</param>
        /// <returns>
        ///     <c>true</c> if given folder is a sub folder of this one.
        /// </returns>
        public bool IsSubfolderOf(IndexedFolder folder)
        {
            if (folder == null)
            {
                throw new System.ArgumentNullException("folder");
            }

            // Do not check folder configuration since the remove service doesn't provide it.
            // Instead, we need to enforce that all folders are valid media paths.
            if (this.volumeDescriptor.CompareTo(folder.volumeDescriptor) <= 0)
            {
                return false;
            }

            IMediaPath otherMediaPath = folder.MediaPath;

            // A folder counts as a subfolder of one with the same path on the volume, so a folder
            // is reported as a subfolder of itself. Supersede relies on this check and throws when
            // it fails.
            bool result = otherMediaPath.PathOnVolume.Equals(this.MediaPath.PathOnVolume)
                          || otherMediaPath.IsAncestorOf(this.MediaPath);

            return result;
        }

        /// <summary>Supersedes the queued folders for removal.</summary>
        /// <param name="subfolder">The folder to check.</param>
        /// <returns>
        ///     <c>true</c> if successful.
        /// </returns>
        public bool Supersede(IndexedFolder subfolder)
        {
            if (subfolder == null)
            {
                throw new ArgumentNullException("subfolder");
            }

            if (!subfolder.IsSubfolderOf(this))
            {
                throw new ArgumentException("Given indexed folder is not a subfolder of this indexed folder.", "subfolder");
            }

            // The state object decides whether the subfolder can be superseded and performs the
            // transition.
            return subfolder.CurrentState.Supersede();
        }

        /// <summary>Compares the folder to a drive and decides if they belong together.</summary>
        /// <param name="drive">The drive to check.</param>
        /// <returns>
        ///     <c>true</c> if the drives match.
        /// </returns>
        public bool EqualsDrive(Drive drive)
        {
            if (drive == null)
            {
                throw new ArgumentNullException("drive");
            }

            if (this.FolderConfiguration == null || this.FolderConfiguration.Drive == null)
            {
                return false;
            }

            return this.FolderConfiguration.Drive.PKDrive == drive.PKDrive;
        }

        /// <summary>Executes the remove action when the state supports it.</summary>
        /// <returns>
        ///     <c>true</c> if successful.
        /// </returns>
        public bool Remove()
        {
            // The state decides whether removal applies. Reset returns the folder to its initial
            // state.
            return this.CurrentState.Remove();
        }

        /// <summary>Resets the folder to its initial state.</summary>
        public void Reset()
        {
            this.CurrentState = this.InitialState;
        }

        /// <summary>Saves the current state.</summary>
        /// <param name="mediaLibrary">The MediaLibrary object.</param>
        /// <returns>
        ///     <c>true</c> if some changed were made which need to be persisted.
        /// </returns>
        public bool SaveChanges(MediaLibrary mediaLibrary)
        {
            bool shouldSave = false;
            if (this.FolderConfiguration != null)
            {
                // FolderConfiguration is always passed from SMM.Wpf directly into a IndexedFolder
                // instance, so we might only need to save that.
                shouldSave = this.FolderConfiguration.Save();
                shouldSave |= this.FolderConfiguration.IsHidden.GetValueOrDefault() != this.IsHidden;
            }

            // The state's Save runs even when there is no configuration or when nothing needed
            // saving. Only the configuration's result, or a changed hidden flag, is returned.
            this.CurrentState.Save(mediaLibrary);
            return shouldSave;
        }

        /// <summary>Compares the given object to the folder.</summary>
        /// <param name="obj">The object to compare to.</param>
        /// <returns>
        /// The equality ranking.
        /// </returns>
        public int CompareTo(object obj)
        {
            // When obj is not an IndexedFolder, the cast gives null, so the result is 1 and such
            // objects never count as equal.
            return this.CompareTo(obj as IndexedFolder);
        }

        /// <summary>Compares the given folder to the folder.</summary>
        /// <param name="other">The folder to compare to.</param>
        /// <returns>
        /// The equality ranking.
        /// </returns>
        public int CompareTo(IndexedFolder other)
        {
            // Null sorts before any folder.
            if (other == null)
            {
                return 1;
            }

            // Equal media object ids end the comparison with 0 before the volume or path is read.
            // Reading MediaObjectId builds and caches the media path, so both folders must already
            // have their final FolderPath.
            if (this.MediaObjectId.Equals(other.MediaObjectId))
            {
                return 0;
            }

            // Folders on different volumes are ordered by the serialized volume descriptor alone,
            // so the path is compared only when this comparison is positive. A null volume
            // descriptor, which IsValid allows, throws here.
            if (this.volumeDescriptor.CompareTo(other.volumeDescriptor) <= 0)
            {
                return string.CompareOrdinal(this.volumeDescriptor.Serialize(), other.volumeDescriptor.Serialize());
            }

            if (this.FolderPath == other.FolderPath)
            {
                return 0;
            }

            if (this.FolderPath == null)
            {
                return -1;
            }

            if (other.FolderPath == null)
            {
                return 1;
            }

            // Paths are compared without regard to case, after a separator is ensured on both.
            // FolderPath already ends with one.
            return string.Compare(
                this.FolderPath.AddTrailingDirectorySeparator(),
                other.FolderPath.AddTrailingDirectorySeparator(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Compares the given folder to this folder.</summary>
        /// <param name="other">The other folder.</param>
        /// <returns>
        /// A value indicating whether given folder equals this folder.
        /// </returns>
        public bool Equals(IndexedFolder other)
        {
            return this.CompareTo(other) == 0;
        }

        /// <summary>Compares the given object to this folder.</summary>
        /// <param name="obj">The other object.</param>
        /// <returns>
        /// A value indicating whether given object equals this folder.
        /// </returns>
        public override bool Equals(object obj)
        {
            return this.CompareTo(obj) == 0;
        }

        /// <summary>Gets the hashcode of the folder.</summary>
        /// <returns>
        /// The hashcode of the folder.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash combines the serialized volume with the upper-cased path, to match the
            // case-insensitive path comparison in CompareTo. Two folders that CompareTo treats as
            // equal only through a matching MediaObjectId may still hash differently. A null
            // volume descriptor throws here.
            return (this.volumeDescriptor.Serialize() + this.FolderPath.ToUpperInvariant()).GetHashCode();
        }

        /// <summary>General tostring method.</summary>
        /// <returns>The media path.</returns>
        public override string ToString()
        {
            return this.FolderPath;
        }

        /// <summary>Compares two indexed folders.</summary>
        /// <param name="left">
        /// The left.
        /// </param>
        /// <param name="right">
        /// The right.
        /// </param>
        /// <returns>
        /// A value indicating whether the folders are equal.
        /// </returns>
        public static bool operator ==(IndexedFolder left, IndexedFolder right)
        {
            // If both are null, return true.
            if (((object)left == null) && ((object)right == null))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)left == null) || ((object)right == null))
            {
                return false;
            }

            // Null checks use object casts to avoid recursing into this operator.
            return left.CompareTo(right) == 0;
        }

        /// <summary>Compares two indexed folders.</summary>
        /// <param name="left">
        /// The left.
        /// </param>
        /// <param name="right">
        /// The right.
        /// </param>
        /// <returns>
        /// A value indicating whether the folders are not equal.
        /// </returns>
        public static bool operator !=(IndexedFolder left, IndexedFolder right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Compares the left to the right folder.
        /// </summary>
        /// <param name="left">
        /// The left indexed folder.
        /// </param>
        /// <param name="right">
        /// The right indexed folder.
        /// </param>
        /// <returns>
        /// A value indicating whether indexed folders are less.
        /// </returns>
        public static bool operator <(IndexedFolder left, IndexedFolder right)
        {
            // The left operand must be non-null, while a null right operand compares as smaller.
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }
            else
            {
                return left.CompareTo(right) < 0;
            }
        }

        /// <summary>
        /// Compares the left to the right folder.
        /// </summary>
        /// <param name="left">
        /// The left indexed folder.
        /// </param>
        /// <param name="right">
        /// The right indexed folder.
        /// </param>
        /// <returns>
        /// A value indicating whether indexed folders are greater.
        /// </returns>
        public static bool operator >(IndexedFolder left, IndexedFolder right)
        {
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }
            else
            {
                return left.CompareTo(right) > 0;
            }
        }

        #region IStateSource Members

        /// <summary>Gets  the current state of the implementing entity.</summary>
        IState IStateSource.CurrentState
        {
            get
            {
                return this.CurrentState;
            }

            set
            {
                this.CurrentState = value;
            }
        }

        #endregion

        /// <summary>
        /// Creates a dummy folder configuration from the current folderpath if there isn't already a folder configuration.
        /// </summary>
        /// <remarks>After calling this method, FolderConfiguration will not be null.</remarks>
        private void CreateDummyFolderConfiguration()
        {
            if (this.FolderConfiguration == null)
            {
                // FolderPath must be absolute, because it is parsed as a Uri. Only the folder-name
                // part is kept in the dummy configuration.
                var mediaUri = new Uri(this.FolderPath);
                string driveNamePart = LibraryPathHelper.GetDriveNamePart(mediaUri);
                string folderNamePart = LibraryPathHelper.GetFolderNamePart(mediaUri);

                this.FolderConfiguration = FolderConfiguration.CreateDummyFolderConfiguration(folderNamePart);
            }
        }

        /// <summary>
        /// Creates a folder configuration with the given drive and folder path.
        /// </summary>
        /// <param name="drive">The drive we are using to create the configuration.</param>
        private void CreateFolderConfiguration(Drive drive)
        {
            this.CreateDummyFolderConfiguration();

            if (drive != null)
            {
                this.FolderConfiguration.Drive = drive;
            }
        }

        /// <summary>
        /// Adds the configuration to the context if not already present.
        /// </summary>
        /// <param name="mediaLibrary">The MediaLibrary object.</param>
        private void AddFolderConfiguration(MediaLibrary mediaLibrary)
        {
            mediaLibrary.VerifyAccess();
            // The check by key prevents attaching the same configuration twice to the context.
            if (!mediaLibrary.Entities.FolderConfiguration.Any(fc => fc.PKFolderConfiguration == this.FolderConfiguration.PKFolderConfiguration))
            {
                mediaLibrary.Entities.AddToFolderConfiguration(this.FolderConfiguration);
            }
        }

        #region IStateSource Members

        /// <summary>
        /// Persistes the entity to the context of the media library.
        /// </summary>
        /// <param name="mediaLibrary">The MediaLibrary object.</param>
        void IStateSource.Save(MediaLibrary mediaLibrary)
        {
            // A foreign key of 0 means the configuration has no stored drive yet. In that case,
            // the drive and folder are created or found first, and the configuration is attached
            // only if a drive results.
            if (this.FolderConfiguration.FKDrive == 0)
            {
                var mediaUri = new Uri(this.FolderPath);
                string driveNamePart = LibraryPathHelper.GetDriveNamePart(mediaUri);
                string folderNamePart = LibraryPathHelper.GetFolderNamePart(mediaUri);

                Drive drive = mediaLibrary.ForceDrive(driveNamePart, this.volumeDescriptor);
                if (drive != null)
                {
                    mediaLibrary.ForceFolder(drive, folderNamePart);
                    this.FolderConfiguration.Drive = drive;
                    this.AddFolderConfiguration(mediaLibrary);
                }
            }
            else
            {
                this.AddFolderConfiguration(mediaLibrary);
            }

            // The hidden flag is copied last, so it is stored even when no drive could be created.
            this.FolderConfiguration.IsHidden = this.IsHidden;
        }

        /// <summary>
        /// Removes the entity from the target context.
        /// </summary>
        /// <param name="mediaLibrary">The MediaLibrary object.</param>
        /// <returns>A value indicating whether there is a change in the context.</returns>
        bool IStateSource.Remove(MediaLibrary mediaLibrary)
        {
            if (this.FolderConfiguration == null)
            {
                throw new InvalidOperationException("No folder configuration to remove.");
            }

            // Delete failures are traced and not rethrown, and the method still reports a change.
            try
            {
                mediaLibrary.Entities.DeleteObject(this.FolderConfiguration);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return true;
        }

        #endregion


        /// <summary> Indicates that a property has changed on the indexed folder. </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary> Raises the property changed event. </summary>
        /// <param name="args"> The PropertyChangedEventArgs. </param>
        private void RaisePropertyChanged(PropertyChangedEventArgs args)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, args);
            }
        }
    }
}
