/*
 * Abstract IState base that keeps the IStateSource passed at construction, so each concrete state
 * can reach its owner; Save, Remove and Supersede stay abstract.
 */
namespace Ellemex.Framework.MediaLibrary.FolderManagement.States
{
    internal abstract class StateBase : IState
    {
        protected StateBase(IStateSource source)
        {
            Source = source;
        }

        protected IStateSource Source { get; private set; }

        public abstract void Save(MediaLibrary mediaLibrary);

        public abstract bool Remove();

        public abstract bool Supersede();
    }
}
