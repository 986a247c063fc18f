/*
 * Declares an owner of a settable current IState, which it saves to or removes from a
 * MediaLibrary.
 */
namespace Ellemex.Framework.MediaLibrary.FolderManagement.States
{
    internal interface IStateSource
    {
        IState CurrentState { get; set; }

        void Save(MediaLibrary mediaLibrary);

        bool Remove(MediaLibrary mediaLibrary);
    }


}
