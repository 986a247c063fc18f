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

    [EdmEntityType(NamespaceName="Model", Name="FileTag")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    [GeneratedCode("EdmxTool", "1.0.0.0")]
    public class FileTag : EntityBase
    {
        #region Factory Method
    
        /// <summary>
        /// Create a new FileTag object.
        /// </summary>
        /// <param name="pKFileTag">Initial value of the PKFileTag property.</param>
        /// <param name="fKFile">Initial value of the FKFile property.</param>
        /// <param name="fKTag">Initial value of the FKTag property.</param>
        public static FileTag CreateFileTag(long pKFileTag, long fKFile, long fKTag)
        {
            FileTag fileTag = new FileTag();
            fileTag.PKFileTag = pKFileTag;
            fileTag.FKFile = fKFile;
            fileTag.FKTag = fKTag;
            return fileTag;
        }

        #endregion

        #region Primitive Properties
    
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long PKFileTag
        {
            get
            {
                return this._PKFileTag;
            }
            set
            {
                if (this._PKFileTag != value)
                {
                    this.ReportPropertyChanging("PKFileTag");
                    this._PKFileTag = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKFileTag");
                }
            }
        }
        private long _PKFileTag;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long FKFile
        {
            get
            {
                return this._FKFile;
            }
            set
            {
                this.ReportPropertyChanging("FKFile");
                this._FKFile = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKFile");
            }
        }
        private long _FKFile;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long FKTag
        {
            get
            {
                return this._FKTag;
            }
            set
            {
                this.ReportPropertyChanging("FKTag");
                this._FKTag = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKTag");
            }
        }
        private long _FKTag;

        #endregion
    }
    
    [EdmEntityType(NamespaceName="Model", Name="FaceGroupPerson")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    [GeneratedCode("EdmxTool", "1.0.0.0")]
    public class FaceGroupPerson : EntityBase
    {
        #region Factory Method
    
        /// <summary>
        /// Create a new FaceGroupPerson object.
        /// </summary>
        /// <param name="pKGroupPerson">Initial value of the PKGroupPerson property.</param>
        /// <param name="fKGroup">Initial value of the FKGroup property.</param>
        /// <param name="fKPerson">Initial value of the FKPerson property.</param>
        public static FaceGroupPerson CreateFaceGroupPerson(long pKGroupPerson, long fKGroup, long fKPerson)
        {
            FaceGroupPerson faceGroupPerson = new FaceGroupPerson();
            faceGroupPerson.PKGroupPerson = pKGroupPerson;
            faceGroupPerson.FKGroup = fKGroup;
            faceGroupPerson.FKPerson = fKPerson;
            return faceGroupPerson;
        }

        #endregion

        #region Primitive Properties
    
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long PKGroupPerson
        {
            get
            {
                return this._PKGroupPerson;
            }
            set
            {
                if (this._PKGroupPerson != value)
                {
                    this.ReportPropertyChanging("PKGroupPerson");
                    this._PKGroupPerson = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKGroupPerson");
                }
            }
        }
        private long _PKGroupPerson;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long FKGroup
        {
            get
            {
                return this._FKGroup;
            }
            set
            {
                this.ReportPropertyChanging("FKGroup");
                this._FKGroup = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKGroup");
            }
        }
        private long _FKGroup;
    
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long FKPerson
        {
            get
            {
                return this._FKPerson;
            }
            set
            {
                this.ReportPropertyChanging("FKPerson");
                this._FKPerson = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKPerson");
            }
        }
        private long _FKPerson;

        #endregion
    }
}
