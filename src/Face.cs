namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Linq;
    using System.Runtime.Serialization;
    
    [Serializable]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="Model", Name="Face")]
    [GeneratedCode("EdmxTool", "1.0.0.0")]
    public class Face : EntityBase
    {
        private static QueryAdapter1<Entities, long, Face> FaceKeyQuery;

        private static QueryAdapter1<Entities, long, IQueryable<Face>> FileKeyQuery;

        static Face()
        {
            FaceKeyQuery = new QueryAdapter1<Entities, long, Face>(
                (entities, key) => entities.Face.Where(item => item.PKFace == key).FirstOrDefault());
            FileKeyQuery = new QueryAdapter1<Entities, long, IQueryable<Face>>(
                (entities, fileKey) => entities.Face.Where(item => item.FKFile == fileKey));
        }

        #region Factory Method
        public static Face CreateNewFace(Entities context, long fileKey, string guid, string faceLocation) 
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            Face newFace = CreateFace(0, fileKey, -1, guid, faceLocation, -1, 0.0);
            context.AddToFace(newFace);
            return newFace;
        }

        public static Face GetFace(Entities entities, long primaryKey)
        {
            return FaceKeyQuery.Invoke(entities, primaryKey);
        }

        public static IQueryable<Face> GetPhotoFaces(Entities entities, long fileKey)
        {
            return FileKeyQuery.Invoke(entities, fileKey);
        }

        public static Face CreateFace(long pKFace, long fKFile, long fKPerson, string guid, string location, long fKMatchingFace, double matchingScore)
        {
            Face face = new Face();
            face.PKFace = pKFace;
            face.FKFile = fKFile;
            face.FKPerson = fKPerson;
            face.Guid = guid;
            face.Location = location;
            face.FKMatchingFace = fKMatchingFace;
            face.MatchingScore = matchingScore;
            return face;
        }

        #endregion
        #region Primitive Properties
        
        [DataMember, EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        public long PKFace
        {
            get
            {
                return _PKFace;
            }
            set
            {
                if (_PKFace != value)
                {
                    this.ReportPropertyChanging("PKFace");
                    _PKFace = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKFace");
                }
            }
        }
        private long _PKFace;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        public long FKFile
        {
            get
            {
                return _FKFile;
            }
            set
            {
                this.ReportPropertyChanging("FKFile");
                _FKFile = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKFile");
            }
        }
        private long _FKFile;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        public long FKPerson
        {
            get
            {
                return _FKPerson;
            }
            set
            {
                this.ReportPropertyChanging("FKPerson");
                _FKPerson = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKPerson");
            }
        }
        private long _FKPerson;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        public string Guid
        {
            get
            {
                return _Guid;
            }
            set
            {
                this.ReportPropertyChanging("Guid");
                _Guid = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("Guid");
            }
        }
        private string _Guid;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        public int StateInternal
        {
            get
            {
                return _StateInternal;
            }
            internal set
            {
                this.ReportPropertyChanging("StateInternal");
                _StateInternal = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("StateInternal");
            }
        }
        private int _StateInternal;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        public string Location
        {
            get
            {
                return _Location;
            }
            set
            {
                this.ReportPropertyChanging("Location");
                _Location = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("Location");
            }
        }
        private string _Location;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        public Nullable<bool> IsManual
        {
            get
            {
                return _IsManual;
            }
            set
            {
                this.ReportPropertyChanging("IsManual");
                _IsManual = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("IsManual");
            }
        }
        private Nullable<bool> _IsManual = false;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        public long FKMatchingFace
        {
            get
            {
                return _FKMatchingFace;
            }
            set
            {
                this.ReportPropertyChanging("FKMatchingFace");
                _FKMatchingFace = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKMatchingFace");
            }
        }
        private long _FKMatchingFace;
    
        [DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        public double MatchingScore
        {
            get
            {
                return _MatchingScore;
            }
            set
            {
                this.ReportPropertyChanging("MatchingScore");
                _MatchingScore = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("MatchingScore");
            }
        }
        private double _MatchingScore;

        #endregion

        public FaceState State
        {
            get
            {
                return (FaceState)StateInternal;
            }

            set
            {
                StateInternal = (int)value;
            }
        }
    }
}
