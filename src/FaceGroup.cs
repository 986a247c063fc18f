namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Linq;
    using System.Runtime.Serialization;
    
    [Serializable]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="Model", Name="FaceGroup")]
    [GeneratedCode("EdmxTool", "1.0.0.0")]
    public partial class FaceGroup : EntityBase
    {
        private static QueryAdapter1<Entities, long, FaceGroup> FaceGroupKeyQuery;

        static FaceGroup()
        {
            FaceGroupKeyQuery = new QueryAdapter1<Entities, long, FaceGroup>(
                (entities, key) => entities.FaceGroup.Where(item => item.PKGroup == key).FirstOrDefault());
        }

        public static FaceGroup GetFaceGroup(Entities entities, long primaryKey)
        {
            return FaceGroupKeyQuery.Invoke(entities, primaryKey);
        }

        public static FaceGroup CreateFaceGroup(long pKGroup, string groupName)
        {
            FaceGroup faceGroup = new FaceGroup();
            faceGroup.PKGroup = pKGroup;
            faceGroup.GroupName = groupName;
            return faceGroup;
        }

        #region Primitive Properties
        
        [DataMember, EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        public long PKGroup
        {
            get
            {
                return _PKGroup;
            }
            set
            {
                if (_PKGroup != value)
                {
                    this.ReportPropertyChanging("PKGroup");
                    _PKGroup = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKGroup");
                }
            }
        }
        private long _PKGroup;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        public string GroupName
        {
            get
            {
                return _GroupName;
            }
            set
            {
                this.ReportPropertyChanging("GroupName");
                _GroupName = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("GroupName");
            }
        }
        private string _GroupName;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        public int SortingMode
        {
            get
            {
                return _SortingMode;
            }
            set
            {
                this.ReportPropertyChanging("SortingMode");
                _SortingMode = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("SortingMode");
            }
        }
        private int _SortingMode;

        #endregion

    }
}
