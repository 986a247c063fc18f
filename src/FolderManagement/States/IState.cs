/*
 * Declares a state that saves into a MediaLibrary and answers Remove and Supersede with bools.
 */
namespace Ellemex.Framework.MediaLibrary.FolderManagement.States
{
    internal interface IState
    {
        void Save(MediaLibrary mediaLibrary);

        bool Remove();

        bool Supersede();
    }
}
