/*
 * Maps the Model's FileGroupedByMediaKindView to an entity whose rows each carry a drive, folder,
 * connection flag, media kind string and edited value together with an item count and optional
 * volume, drive and folder names. The static factory fills every non-nullable member, and each
 * property setter wraps the store in ReportPropertyChanging and ReportPropertyChanged so the base
 * entity can track the change. Members marked as key compare the incoming value first and do
 * nothing when it is unchanged, while the non-key members raise both notifications on every
 * assignment.
 */
namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.Data.Common;
    using System.Data.Entity.Core.EntityClient;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Xml.Serialization;
    using System.Runtime.Serialization;
    using System.CodeDom.Compiler;

    /// <summary>
    /// The entity key is composite: PKDrive, PKFolder, IsConnected, MediaKindString and IsEdited
    /// together identify one row, so none of them alone is unique, and ItemCount and the three
    /// nullable names are plain data that do not take part in identity.
    /// </summary>
    [EdmEntityType(NamespaceName="Model", Name="FileGroupedByMediaKindView")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    internal class FileGroupedByMediaKindView : EntityBase
    {
        #region Factory Method
    
        /// <summary>
        /// Create a new FileGroupedByMediaKindView object.
        /// </summary>
        /// <param name="pKDrive">Initial value of the PKDrive property.</param>
        /// <param name="pKFolder">Initial value of the PKFolder property.</param>
        /// <param name="isConnected">Initial value of the IsConnected property.</param>
        /// <param name="mediaKindString">Initial value of the MediaKindString property.</param>
        /// <param name="isEdited">Initial value of the IsEdited property.</param>
        /// <param name="itemCount">Initial value of the ItemCount property.</param>
        public static FileGroupedByMediaKindView CreateFileGroupedByMediaKindView(long pKDrive, long pKFolder, bool isConnected, string mediaKindString, long isEdited, int itemCount)
        {
            // Only members without a nullable mapping are parameters; VolumeId, DriveName and
            // FolderName are left null, which their IsNullable=true mapping permits.
            FileGroupedByMediaKindView fileGroupedByMediaKindView = new FileGroupedByMediaKindView();
            fileGroupedByMediaKindView.PKDrive = pKDrive;
            fileGroupedByMediaKindView.PKFolder = pKFolder;
            fileGroupedByMediaKindView.IsConnected = isConnected;
            // Runs through the MediaKindString setter, so passing null here makes SetValidValue
            // with isNullable false throw instead of returning a half-built object.
            fileGroupedByMediaKindView.MediaKindString = mediaKindString;
            fileGroupedByMediaKindView.IsEdited = isEdited;
            fileGroupedByMediaKindView.ItemCount = itemCount;
            return fileGroupedByMediaKindView;
        }

        #endregion

        #region Primitive Properties
    
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long PKDrive
        {
            get
            {
                return this._PKDrive;
            }
            set
            {
                // Guarded so that assigning the current key value raises no notifications; every
                // key member in this class uses the same guard.
                if (this._PKDrive != value)
                {
                    this.ReportPropertyChanging("PKDrive");
                    this._PKDrive = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKDrive");
                }
            }
        }
        private long _PKDrive;
    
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
    
        /// <summary>
        /// Because the connection flag is part of the key, one drive and folder can appear as two
        /// distinct entities, one with IsConnected true and one with false, each with its own
        /// ItemCount.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public bool IsConnected
        {
            get
            {
                return this._IsConnected;
            }
            set
            {
                if (this._IsConnected != value)
                {
                    this.ReportPropertyChanging("IsConnected");
                    this._IsConnected = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("IsConnected");
                }
            }
        }
        private bool _IsConnected;
    
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public string MediaKindString
        {
            get
            {
                return this._MediaKindString;
            }
            set
            {
                // For strings this is value comparison, so assigning equal text, even from a
                // different string instance, raises no notifications.
                if (this._MediaKindString != value)
                {
                    this.ReportPropertyChanging("MediaKindString");
                    // The false argument declares the value non-nullable, so null is rejected by
                    // SetValidValue rather than stored.
                    this._MediaKindString = StructuralObject.SetValidValue(value, false);
                    this.ReportPropertyChanged("MediaKindString");
                }
            }
        }
        private string _MediaKindString;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public string VolumeId
        {
            get
            {
                return this._VolumeId;
            }
            set
            {
                this.ReportPropertyChanging("VolumeId");
                // The true argument lets null through, matching the IsNullable=true mapping on
                // VolumeId; DriveName and FolderName follow the same rule.
                this._VolumeId = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("VolumeId");
            }
        }
        private string _VolumeId;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public string DriveName
        {
            get
            {
                return this._DriveName;
            }
            set
            {
                this.ReportPropertyChanging("DriveName");
                this._DriveName = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("DriveName");
            }
        }
        private string _DriveName;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public string FolderName
        {
            get
            {
                return this._FolderName;
            }
            set
            {
                this.ReportPropertyChanging("FolderName");
                this._FolderName = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("FolderName");
            }
        }
        private string _FolderName;
    
        /// <summary>
        /// IsEdited is typed long rather than bool yet is a key member, so rows that agree on every
        /// other key member but hold IsEdited 0 and 1 are separate entities.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long IsEdited
        {
            get
            {
                return this._IsEdited;
            }
            set
            {
                if (this._IsEdited != value)
                {
                    this.ReportPropertyChanging("IsEdited");
                    this._IsEdited = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("IsEdited");
                }
            }
        }
        private long _IsEdited;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public int ItemCount
        {
            get
            {
                return this._ItemCount;
            }
            set
            {
                // Unlike the key setters, there is no equality check here, so assigning the same
                // count, for example 5 over 5, still raises both notifications.
                this.ReportPropertyChanging("ItemCount");
                this._ItemCount = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("ItemCount");
            }
        }
        private int _ItemCount;

        #endregion
    }
}
