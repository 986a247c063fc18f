using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;


namespace Ellemex.Framework.MediaLibrary
{
    [EdmEntityTypeAttribute(NamespaceName="Model", Name="Drive")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    [System.CodeDom.Compiler.GeneratedCode("EdmxTool", "1.0.0.0")]
    public class Drive : EntityBase
    {

        public Drive()
        {
        }

        public static Drive CreateDrive(long pKDrive, string driveName, bool isConnected, bool isSlowDevice)
        {
            return new Drive() { PKDrive = pKDrive, DriveName = driveName, IsConnected = isConnected, IsSlowDevice = isSlowDevice };
        }

        #region Primitive Properties
    
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long PKDrive
        {
            get
            {
                return _PKDrive;
            }
            set
            {
                if (_PKDrive != value)
                {
                    ReportPropertyChanging("PKDrive");
                    _PKDrive = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKDrive");
                }
            }
        }
        private long _PKDrive;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string DriveName
        {
            get
            {
                return _DriveName;
            }
            set
            {
                OnDriveNameChanging(value);
                this.ReportPropertyChanging("DriveName");
                this._DriveName = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("DriveName");
            }
        }
        private string _DriveName;

        internal string OldName { get; set; }

        private void OnDriveNameChanging(string value)
        {
            if (OldName == null && DriveName != null)
                OldName = DriveName;

            var drvent = DriveRenaming;
            if (drvent != null && DriveName != null)
                drvent(this, new DriveRenameEventArgs(this, DriveName, value));
        }
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public bool IsConnected
        {
            get
            {
                return _IsConnected;
            }
            set
            {
                ReportPropertyChanging("IsConnected");
                _IsConnected = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsConnected");
            }
        }
        private bool _IsConnected;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public string VolumeId
        {
            get
            {
                return _VolumeId;
            }
            set
            {
                ReportPropertyChanging("VolumeId");
                _VolumeId = StructuralObject.SetValidValue(value, true);
                volume = null;
                ReportPropertyChanged("VolumeId");
            }
        }
        private string _VolumeId;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public bool IsSlowDevice
        {
            get
            {
                return _IsSlowDevice;
            }
            set
            {
                ReportPropertyChanging("IsSlowDevice");
                _IsSlowDevice = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsSlowDevice");
            }
        }
        private bool _IsSlowDevice;

        Ellemex.Framework.SmmBasics.VolumeDescriptor volume;

        public bool IsLocalDrive
        {
            get
            {
                return !string.IsNullOrEmpty(DriveName) && DriveName.Length == 2 && Char.IsLetter(DriveName[0]) && DriveName[1] == ':';
            }
        }

        public Ellemex.Framework.SmmBasics.VolumeDescriptor Volume
        {
            get
            {
                return volume ?? (volume = VolumeId != null ? Ellemex.Framework.SmmBasics.VolumeDescriptor.Deserialize(VolumeId) : null);
            }
        }

        protected override void OnRemoveDependentEntitiesFromContext(ObjectStateEntry stateEntry)
        {
            base.OnRemoveDependentEntitiesFromContext(stateEntry);
            RemoveFolders();
            RemoveFolderConfigurations();
        }

        #endregion      
        #region extends
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static Drive()
        {
            DriveByKeyQuery = new QueryAdapter1<Entities, long, Drive>(
                (entities, key) => entities.Drive.Where(item => item.PKDrive == key).FirstOrDefault());

            FoldersByDriveKeyQuery = new QueryAdapter1<Entities, long, System.Linq.IQueryable<Folder>>(
                (entities, key) => entities.Folder.Where(item => item.FKDrive == key));

            FolderByDriveKeyAndNameQuery = new QueryAdapter2<Entities, long, string, Folder>(
                (entities, driveKey, folderName) => entities.Folder.Where(item => item.FKDrive == driveKey).Where(item => item.FolderName == folderName).FirstOrDefault());

            FolderAndSubfoldersByDriveKeyAndNameQuery = new QueryAdapter2<Entities, long, string, System.Linq.IQueryable<Folder>>(
                (entities, driveKey, folderName) => entities.Folder.Where(item => item.FKDrive == driveKey).Where(item => item.FolderName.StartsWith(folderName)));
        }


        private static QueryAdapter1<Entities, long, Drive> DriveByKeyQuery;
        private static QueryAdapter1<Entities, long, System.Linq.IQueryable<Folder>> FoldersByDriveKeyQuery;
        private static QueryAdapter2<Entities, long, string, Folder> FolderByDriveKeyAndNameQuery;
        private static QueryAdapter2<Entities, long, string, System.Linq.IQueryable<Folder>> FolderAndSubfoldersByDriveKeyAndNameQuery;

        public static Drive GetDrive(Entities entities, long primaryKey)
        {
            return DriveByKeyQuery.Invoke(entities, primaryKey);
        }
        
        public IQueryable<Folder> Folders
        {
            get { return FoldersByDriveKeyQuery.Invoke(Context, PKDrive); }
        }
      
        public Folder GetFolder(string folderName)
        {
            if (folderName == null) throw new ArgumentNullException("folderName");
            var result = FolderByDriveKeyAndNameQuery.Invoke(Context, PKDrive, folderName);
            if (result != null) result.Drive = this;
            return result;
        }

        public IQueryable<Folder> GetFoldersRecursive(string folderName)
        {
            if (folderName == null) throw new ArgumentNullException("folderName");
            return FolderAndSubfoldersByDriveKeyAndNameQuery.Invoke(Context, PKDrive, folderName);
        }

        void RemoveFolderConfigurations()
        {
            //delete FolderConfiguration that refer to this Drive
            foreach (var item in FolderConfiguration.CompiledFolderConfigurationByDriveKeyQuery.Invoke(Context, PKDrive))
            {
                item.RemoveFromContext();
            }
        }

        void RemoveFolders()
        {
            foreach (var fld in FoldersByDriveKeyQuery.Invoke(Context, PKDrive))
            {
                fld.Drive = this;
                fld.RemoveFromContext();
            }
        }

        #endregion
        /// <summary>
        /// Select the drive that best matches the volume
        /// </summary>
        public static Drive BestMatch(IEnumerable<Drive> drives, IVolumeDescriptor volumeDescriptor)
        {
            return drives.Where(item => item.VolumeId != null).Select(item => new { drive = item, score = volumeDescriptor.CompareTo(VolumeDescriptor.Deserialize(item.VolumeId)) }).Where(item => item.score > default(MatchingScore)).OrderByDescending(item => item.score).Select(item => item.drive).FirstOrDefault();
        }

        public static string GetFolderMediaKinds(Entities entities, Drive drive, string folderName)
        {
            return Ellemex.Framework.MediaLibrary.FolderConfiguration.GetFolderMediaKinds(entities, drive, folderName);
        }

        public static event EventHandler<DriveRenameEventArgs> DriveRenaming;
    }

    public class DriveRenameEventArgs : EventArgs
    {
        public DriveRenameEventArgs(Drive entity, string oldName, string newName)
        {
            Entity = entity;
            OldName = oldName;
            NewName = newName;
        }

        public Drive Entity { get; private set; }
        public string OldName { get; private set; }
        public string NewName { get; private set; }
    }
}
