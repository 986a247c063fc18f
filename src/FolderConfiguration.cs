/*
 * Maps a folder configuration entity that ties a folder name to a drive key and stores the media
 * kinds to scan as one comma-separated string. ScannedMediaKinds parses that string on first read
 * into a cached list. SetMediaKindScanned edits the cached list, and Save writes it back as
 * lowercase names only when the text differs ignoring case. Assigning MediaKindString or calling
 * Initialize drops the cache, so the next read parses again. The Drive property loads lazily
 * through the entity context and keeps FKDrive in step with an assigned drive.
 */
namespace Ellemex.Framework.MediaLibrary
{
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Linq;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract(IsReference = true)]
    [EdmEntityType(NamespaceName = "Model", Name = "FolderConfiguration")]
    internal class FolderConfiguration : EntityBase
    {
        /// <summary>
        /// Compiled query that yields every configuration whose FKDrive equals the given drive key.
        /// </summary>
        public static QueryAdapter1<Entities, long, IQueryable<FolderConfiguration>> CompiledFolderConfigurationByDriveKeyQuery = new QueryAdapter1<Entities, long, IQueryable<FolderConfiguration>>((entities, key) => entities.FolderConfiguration.Where(item => item.FKDrive == key));

        /// <summary>
        /// Defaults used by both factory methods; ToDatabaseString turns them into
        /// "music,pictures,movies".
        /// </summary>
        public static readonly MediaKind[] DefaultMediaKinds = new MediaKind[]
                                                               {
                                                                   MediaKind.Music,
                                                                   MediaKind.Pictures,
                                                                   MediaKind.Movies
                                                               };

        /// <summary>
        /// Used both to join and to split; Split takes it as a character array, so each character
        /// in it acts as a separator.
        /// </summary>
        private const string mediaKindStringSplitter = ",";

        public FolderConfiguration()
        {

        }

        /// <summary>
        /// IsHidden is not set here, so it keeps its field default of false.
        /// </summary>
        public static FolderConfiguration CreateFolderConfiguration(long pKFolderConfiguration, string folderName, long fKDrive, string mediaKindString)
        {
            var folderConfiguration = new FolderConfiguration
                                          {
                                              PKFolderConfiguration = pKFolderConfiguration,
                                              FolderName = folderName,
                                              FKDrive = fKDrive, 
                                              MediaKindString = mediaKindString
                                          };
            return folderConfiguration;
        }
        [EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
        [DataMember]
        public long PKFolderConfiguration
        {
            get
            {
                return _PKFolderConfiguration;
            }
            set
            {
                // Unlike the other setters, this one reports a change only when the value actually
                // differs.
                if (_PKFolderConfiguration != value)
                {
                    ReportPropertyChanging("PKFolderConfiguration");
                    _PKFolderConfiguration = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKFolderConfiguration");
                }
            }
        }
        private long _PKFolderConfiguration;

        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        [DataMember]
        public string FolderName
        {
            get
            {
                return _FolderName;
            }
            set
            {
                ReportPropertyChanging("FolderName");
                // Passing false marks the value as non-nullable, so StructuralObject rejects a
                // null name.
                _FolderName = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("FolderName");
            }
        }
        private string _FolderName;

        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        [DataMember]
        public long FKDrive
        {
            get
            {
                return _FKDrive;
            }
            set
            {
                ReportPropertyChanging("FKDrive");
                _FKDrive = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKDrive");
            }
        }
        private long _FKDrive;

        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public Nullable<bool> IsHidden
        {
            get
            {
                return _IsHidden;
            }
            set
            {
                ReportPropertyChanging("IsHidden");
                _IsHidden = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsHidden");
            }
        }
        
        /// <summary>
        /// Starts as false rather than null, so a new instance reads as not hidden.
        /// </summary>
        private Nullable<bool> _IsHidden = false;

        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        [DataMember]
        public string MediaKindString
        {
            get
            {
                return _MediaKindString;
            }
            set
            {
                ReportPropertyChanging("MediaKindString");
                _MediaKindString = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("MediaKindString");
                // Clears the parsed cache after the change is reported, so any unsaved edits from
                // SetMediaKindScanned are discarded.
                OnMediaKindStringChanged();
            }
        }

        private void OnMediaKindStringChanged()
        {
            scannedMediaKinds = null;
        }

        private string _MediaKindString;

        public IEnumerable<MediaKind> ScannedMediaKinds
        {
            get
            {
                if (scannedMediaKinds == null)
                {
                    // Tokens that do not parse are skipped, matching ignores case, and an empty
                    // string gives an empty list; for example "Music,foo,PICTURES" gives Music and
                    // Pictures.
                    string[] splitted = MediaKindString.Split(mediaKindStringSplitter.ToCharArray());
                    var mediaKinds = new List<MediaKind>();
                    foreach (var s in splitted)
                    {
                        MediaKind mediaKind;
                        if (Enum.TryParse(s, true, out mediaKind))
                        {
                            mediaKinds.Add(mediaKind);
                        }
                    }

                    // The cached list is the one SetMediaKindScanned mutates and Save serializes.
                    scannedMediaKinds = mediaKinds;
                }
                return scannedMediaKinds;
            }
        }

        private List<MediaKind> scannedMediaKinds = null;
        #region Navigation Properties
    
        public Drive Drive
        {
            get
            {
                // Loads on first access through LoadDrive, which throws if the entity has no
                // Context.
                if (drive == null)
                {
                    drive = LoadDrive();
                }
                return drive;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Drive entity required.");
                }
                // A key of zero marks a drive that has not been stored, so it is rejected.
                if (value.PKDrive == 0)
                {
                    throw new ArgumentNullException("value", "Drive entity must be stored to database first.");
                }

                if (ReferenceEquals(drive, value)) {
                    return;
                }
                // Setting FKDrive only when it differs avoids a redundant property-change report.
                if (FKDrive != value.PKDrive) {
                    FKDrive = value.PKDrive;
                }
                drive = value;
                OnPropertyChanged("Drive");
            }
        }
        private Drive drive;

        public string Path
        {
            get
            {
                // The two parts are joined with no separator added, so "C:\" and "Music" give
                // "C:\Music". Reading this can trigger a lazy drive load.
                return Drive.DriveName + FolderName;
            }
        }

        #endregion

        /// <summary>
        /// Returns true only when a parsed list exists and its lowercase form differs from the
        /// stored string ignoring case. For example, a cache of Music against a stored "Music"
        /// gives "music", which compares equal, so nothing changes. Assigning MediaKindString here
        /// also clears the cache.
        /// </summary>
        public bool Save()
        {
            bool isChanged = false;
            if (scannedMediaKinds != null)
            {
                string mediaKindString = ToDatabaseString(scannedMediaKinds);
                if (!mediaKindString.Equals(MediaKindString, StringComparison.OrdinalIgnoreCase))
                {
                    MediaKindString = mediaKindString;
                    isChanged = true;
                }
            }
            return isChanged;
        }

        /// <summary>
        /// Drops the parsed list, so any edits not yet saved are lost and the next read parses the
        /// stored string again.
        /// </summary>
        public void Initialize()
        {
            scannedMediaKinds = null;
        }

        public void SetMediaKindScanned(MediaKind mediaKind, bool isScanned)
        {
            // ScannedMediaKinds is read before scannedMediaKinds is touched, so the cache is
            // always filled before Add or Remove is called on it.
            if (isScanned && !ScannedMediaKinds.Contains(mediaKind))
            {
                scannedMediaKinds.Add(mediaKind);
            }
            else if (!isScanned && ScannedMediaKinds.Contains(mediaKind))
            {
                scannedMediaKinds.Remove(mediaKind);
            }
        }

        /// <summary>
        /// Returns null when no drive is given. Otherwise it creates an unsaved configuration (key
        /// 0) that scans the default media kinds.
        /// </summary>
        public static FolderConfiguration CreateFolderConfiguration(Drive drive, string folderName)
        {
            if (drive != null)
            {
                return CreateFolderConfiguration(0, folderName, drive.PKDrive,
                    ToDatabaseString(DefaultMediaKinds));
            }

            return null;
        }
        
        /// <summary>
        /// Uses zero for both keys, so the result is tied to no stored drive.
        /// </summary>
        public static FolderConfiguration CreateDummyFolderConfiguration(string folderName)
        {
            return CreateFolderConfiguration(0, folderName, 0, ToDatabaseString(DefaultMediaKinds));
        }

        /// <summary>
        /// Returns string.Empty when drive is null. When no row matches, FirstOrDefault yields
        /// null, not an empty string.
        /// </summary>
        public static string GetFolderMediaKinds(Entities context, Drive drive, string folderName)
        {
            if (drive != null)
            {
                return context.FolderConfiguration.
                    Where(config => config.FKDrive == drive.PKDrive && config.FolderName == folderName).
                    Select(config => config.MediaKindString).FirstOrDefault();
            }
            return string.Empty;
        }

        #region Private methods

        private Drive LoadDrive()
        {
            // Context comes from the base entity; without it the drive cannot be looked up.
            if (Context == null)
            {
                throw new InvalidOperationException("Context not set.");
            }

            return Drive.GetDrive(Context, FKDrive);
        }

        private static string ToDatabaseString(IEnumerable<MediaKind> mediaKinds)
        {
            // Names are lowercased for storage. This parses back through the case-insensitive
            // TryParse in ScannedMediaKinds.
            var values = mediaKinds.Select(k => k.ToString().ToLowerInvariant());
            return string.Join(mediaKindStringSplitter, values);
        }

        #endregion

    }
}
