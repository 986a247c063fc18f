/*
 * Defines the entity that links a share to a file. It holds its own key, the share key in FKShare,
 * the file key in FKFile and a required FileId string. CreateNewShareFile is the entry point used
 * by Share.AddFile. It builds the row through the plain CreateShareFile factory and adds it to the
 * share's context, leaving the save to the caller. Delete works like Share.Delete: it fetches the
 * row again by EntityKey before calling DeleteObject, and it traces failures instead of throwing.
 */
namespace Ellemex.Framework.MediaLibrary
{
    #region Using Directives

    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    using Ellemex.Framework.MediaLibrary.Helper;

    #endregion

    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [ EdmEntityTypeAttribute(NamespaceName = "Model", Name = "ShareFile") ]
    [ Serializable ]
    [ DataContractAttribute(IsReference = true) ]
    [ GeneratedCodeAttribute("EdmxTool", "1.0.0.0") ]
    public class ShareFile : EntityBase
    {
        #region Primitive Properties

        /// <summary>
        /// The share argument must not be null, because its PKShare and Context are read directly.
        /// The new row's key is passed as 0, and FKShare takes the share's key as it stands at the
        /// time of the call.
        /// </summary>
        public static ShareFile CreateNewShareFile(Share share, long fileKey, string fileId)
        {
            ShareFile result = CreateShareFile(0, share.PKShare, fileKey, fileId);

            // This only attaches the row to the share's context. Unlike Share.CreateShare, no Save
            // call follows, so the row is stored only when the caller saves.
            share.Context.AddToShareFile(result);

            return result;
        }

        public static void Delete(ShareFile shareFile)
        {
            if (shareFile != null)
            {
                try
                {
                    // A null shareFile is ignored by the outer check, and rows whose IsObjectAlive
                    // is false are skipped silently.
                    if (shareFile.IsObjectAlive)
                    {
                        var entity = shareFile.Context.GetObjectByKey(shareFile.EntityKey);
                        shareFile.Context.DeleteObject(entity);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are passed to MHStackTrace and swallowed, so callers such as
                    // Share.RemoveFile see no failure.
                    MHStackTrace.Instance.Trace(e);
                }
            }
        }

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = true, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public long PKShareFile
        {
            get
            {
                return _PKShareFile;
            }
            set
            {
                // Notifications are skipped when the key is assigned its current value. FKShare,
                // FKFile and FileId report on every assignment.
                if (_PKShareFile != value)
                {
                    ReportPropertyChanging("PKShareFile");
                    _PKShareFile = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKShareFile");
                }
            }
        }
        private long _PKShareFile;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public long FKShare
        {
            get
            {
                return _FKShare;
            }
            set
            {
                ReportPropertyChanging("FKShare");
                _FKShare = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKShare");
            }
        }
        private long _FKShare;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false) ]
        [ DataMemberAttribute() ]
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
        private long _FKFile;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public string FileId
        {
            get
            {
                return _FileId;
            }
            set
            {
                ReportPropertyChanging("FileId");
                // Passing false makes SetValidValue reject a null FileId, so CreateNewShareFile
                // fails when it is given a null fileId.
                _FileId = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("FileId");
            }
        }
        private string _FileId;

        #endregion

        #region Factory Method

        /// <summary>
        /// Create a new ShareFile object.
        /// </summary>
        /// <param name="pKShareFile">Initial value of the PKShareFile property.</param>
        /// <param name="fKShare">Initial value of the FKShare property.</param>
        /// <param name="fKFile">Initial value of the FKFile property.</param>
        /// <param name="fileId">Initial value of the FileId property.</param>
        public static ShareFile CreateShareFile(long pKShareFile, long fKShare, long fKFile, string fileId)
        {
            // Values go through the property setters, so they are validated and reported the same
            // way as later edits.
            ShareFile shareFile = new ShareFile();
            shareFile.PKShareFile = pKShareFile;
            shareFile.FKShare = fKShare;
            shareFile.FKFile = fKFile;
            shareFile.FileId = fileId;
            return shareFile;
        }

        #endregion

        public ShareFile()
        {
        }
    }
}
