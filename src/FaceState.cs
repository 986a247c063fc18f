using System.Linq;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Face state defines the state of the detected face.
    /// </summary>
    public enum FaceState
    {
        /// <summary>
        /// The face is deleted
        /// </summary>
        Deleted = -1,

        /// <summary>
        /// No state
        /// </summary>
        Undefined = 0,
        
        /// <summary>
        /// Face was hidden. server thinks that this is a face, user thinks that its not a face.
        /// </summary>
        Hidden = 1,

        /// <summary>
        /// Server thinks that this is a face. User didn't define the name.
        /// </summary>
        Unnamed = 2,

        /// <summary>
        /// Server didn't detect the face. User has marked the area as a face.
        /// </summary>
        Ignored = 3,

        /// <summary>
        /// Server thinks that it knows the person which belongs to this face.
        /// The Confirmed flag only indicates that the user confirmed the suggested person.
        /// The flag MediaLibraryFace.ClusterID has to be set to -1, otherwise the suggestion wasn't confirmed by the user.
        /// </summary>
        Suggested = 4,


        /// <summary>
        /// Determines if physical faces should be searched by searching suggested state. This do not require state update to Suggested any more (without correct person)
        /// </summary>
        ConfirmSuggested = 5,

        /// <summary>
        /// User confirmed that suggested person is correct. This can be retrieved 
        /// from MediaLibraryFace once ClusterID is the same as the id of the confirmed person, -1 otherwise
        /// </summary>
        Confirmed = 6,
    }
}
