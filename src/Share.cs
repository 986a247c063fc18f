/*
 * Defines a share record saved through the entity model. It holds a key, a required identifier, an
 * optional e-mail, link and description, and an integer kind. Each scalar setter wraps the field
 * write between ReportPropertyChanging and ReportPropertyChanged and passes the value through
 * StructuralObject.SetValidValue. The context-taking CreateShare builds the entity through the
 * plain factory, adds it to the context and calls Save on the context's MediaLibrary. Delete only
 * marks the share deleted in its context. AddFile and RemoveFile forward to ShareFile's static
 * helpers, which use this share's key and context.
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
    [ EdmEntityTypeAttribute(NamespaceName = "Model", Name = "Share") ]
    [ Serializable ]
    [ DataContractAttribute(IsReference = true) ]
    [ GeneratedCodeAttribute("EdmxTool", "1.0.0.0") ]
    public class Share : EntityBase
    {
        #region Primitive Properties
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = true, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public long PKShare
        {
            get
            {
                return _PKShare;
            }
            set
            {
                // The equality check means that assigning the current key again raises no change
                // notifications. The other setters below report on every assignment, even when the
                // value is unchanged.
                if (_PKShare != value)
                {
                    ReportPropertyChanging("PKShare");
                    _PKShare = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKShare");
                }
            }
        }
        private long _PKShare;
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public string ShareId
        {
            get
            {
                return _ShareId;
            }
            set
            {
                ReportPropertyChanging("ShareId");
                // Passing false makes SetValidValue reject null, so ShareId must always hold a
                // value. The nullable columns below pass true instead.
                _ShareId = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("ShareId");
            }
        }
        private string _ShareId;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true) ]
        [ DataMemberAttribute() ]
        public string EMail
        {
            get
            {
                return _EMail;
            }
            set
            {
                ReportPropertyChanging("EMail");
                _EMail = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("EMail");
            }
        }
        private string _EMail;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true) ]
        [ DataMemberAttribute() ]
        public string ShareLink
        {
            get
            {
                return _ShareLink;
            }
            set
            {
                ReportPropertyChanging("ShareLink");
                _ShareLink = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("ShareLink");
            }
        }
        private string _ShareLink;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true) ]
        [ DataMemberAttribute() ]
        public string ShareDescription
        {
            get
            {
                return _ShareDescription;
            }
            set
            {
                ReportPropertyChanging("ShareDescription");
                _ShareDescription = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("ShareDescription");
            }
        }
        private string _ShareDescription;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public int ShareKind
        {
            get
            {
                return _ShareKind;
            }
            set
            {
                ReportPropertyChanging("ShareKind");
                _ShareKind = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("ShareKind");
            }
        }
        private int _ShareKind;

        #endregion
        #region Factory Method
        /// <summary>
        /// Create a new Share object.
        /// </summary>
        /// <param name="pKShare">Initial value of the PKShare property.</param>
        /// <param name="shareId">Initial value of the ShareId property.</param>
        /// <param name="shareKind">Initial value of the ShareKind property.</param>
        public static Share CreateShare(long pKShare, string shareId, int shareKind)
        {
            // Values are assigned through the public setters, so they are validated and reported
            // like any later change. EMail, ShareLink and ShareDescription stay null.
            Share share = new Share();
            share.PKShare = pKShare;
            share.ShareId = shareId;
            share.ShareKind = shareKind;
            return share;
        }

        #endregion

        public Share()
        {
        }

        #region Public Methods

        /// <summary>
        /// When context is null, this returns null without doing anything rather than throwing. The
        /// mediaKind argument is stored as ShareKind, and PKShare is passed as 0, so the key is not
        /// chosen here.
        /// </summary>
        public static Share CreateShare(Entities context, string shareId, string eMail, string shareLink, string shareDescription, int mediaKind)
        {
            if (context != null)
            {
                Share share = CreateShare(0, shareId, mediaKind);
                share.EMail = eMail;
                share.ShareLink = shareLink;
                share.ShareDescription = shareDescription;
                // The share is added to the context before Save(true) is called on
                // context.MediaLibrary, so the new row is part of that save. Delete below issues
                // no save of its own.
                context.AddToShare(share);
                context.MediaLibrary.Save(true);
                return share;
            }
            return null;
        }

        public static void Delete(Share share)
        {
            if (share != null)
            {
                Entities entities = share.Context;
                try
                {
                    // Only a share whose IsObjectAlive is true is fetched again by its EntityKey
                    // and passed to DeleteObject. Otherwise nothing happens.
                    if (share.IsObjectAlive)
                    {
                        Object entity = entities.GetObjectByKey(share.EntityKey);
                        entities.DeleteObject(entity);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the lookup or the delete is handed to MHStackTrace and
                    // swallowed, so the caller gets no signal that the delete failed.
                    MHStackTrace.Instance.Trace(e);
                }

            }
        }

        /// <summary>
        /// Creates the link row through ShareFile.CreateNewShareFile. That method copies this
        /// share's current PKShare into FKShare and adds the row to this share's context without
        /// saving.
        /// </summary>
        public ShareFile AddFile(long fileKey, string fileId)
        {
            return ShareFile.CreateNewShareFile(this, fileKey, fileId);
        }

        /// <summary>
        /// Forwards to ShareFile.Delete, so a null argument is ignored and failures are traced
        /// rather than thrown.
        /// </summary>
        public static void RemoveFile(ShareFile shareFile)
        {
            ShareFile.Delete(shareFile);
        }

        #endregion
    }
}
