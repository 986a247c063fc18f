/*
 * Implements the persistence lifecycle of a data object as a state pattern: each state keeps its
 * IStateSource and moves it on by assigning Source.CurrentState. Save performs the pending
 * database work, while Remove and Supersede return true when the object is already stored and a
 * later Save must delete it, and false when it never reached the database. For example, a loaded
 * object goes through Remove to RemoveFromDbState and Save to RemovedFromDbState, while an unsaved
 * one goes through Remove straight to DeleteState.
 */
namespace Ellemex.Framework.MediaLibrary.FolderManagement.States
{
    using System;

    /// <summary>
    /// Data object was just loaded from DB.
    /// </summary>
    internal class LoadedFromDbState : StateBase
    {
        public LoadedFromDbState(IStateSource source) : base(source)
        {
        }

        /// <summary>
        /// Writes the object back through the source and keeps this state, so each later Save
        /// updates it again.
        /// </summary>
        public override void Save(MediaLibrary mediaLibrary)
        {
            this.Source.Save(mediaLibrary);
        }

        public override bool Remove()
        {
            // The object is stored, so the caller gets true: the row is deleted only on the next
            // Save.
            this.Source.CurrentState = new RemoveFromDbState(this.Source);
            return true;
        }

        public override bool Supersede()
        {
            // Uses a separate removal state so that, once saved, the object ends where a further
            // Save does nothing.
            this.Source.CurrentState = new RemoveSupercededFromDbState(this.Source);
            return true;
        }
    }

    /// <summary>
    /// Data object was added to library collection and could be added to DB.
    /// </summary>
    internal class AddToDbState : StateBase
    {
        public AddToDbState(IStateSource source) : base(source)
        {
        }

        public override void Save(MediaLibrary mediaLibrary)
        {
            this.Source.Save(mediaLibrary);
            // The object now exists in the database, so it switches to behaving like one loaded
            // from it.
            this.Source.CurrentState = new AddedToDbState(this.Source);
        }

        public override bool Remove()
        {
            // Never saved, so there is nothing to delete; false signals no pending database work,
            // and any further call throws.
            this.Source.CurrentState = new DeleteState(this.Source);
            return false;
        }

        public override bool Supersede()
        {
            this.Source.CurrentState = new DeleteState(this.Source);
            return false;
        }
    }

    /// <summary>
    /// Data object was already added to DB.
    /// </summary>
    internal class AddedToDbState : LoadedFromDbState
    {
        /// <summary>
        /// Inherits every operation from LoadedFromDbState: Save updates, Remove and Supersede
        /// schedule deletion.
        /// </summary>
        public AddedToDbState(IStateSource source) : base(source)
        {
        }
    }

    /// <summary>
    /// Data object was removed from library collection and could be removed from DB.
    /// </summary>
    internal class RemoveFromDbState : StateBase
    {
        public RemoveFromDbState(IStateSource source) : base(source)
        {
        }

        public override void Save(MediaLibrary mediaLibrary)
        {
            // Deletes through the source and then moves to a state in which every call throws.
            this.Source.Remove(mediaLibrary);
            this.Source.CurrentState = new RemovedFromDbState(this.Source);
        }

        public override bool Remove()
        {
            // Removal is already pending, so a second Remove or Supersede is rejected instead of
            // being ignored.
            throw new InvalidOperationException("Object is already being removed.");
        }

        public override bool Supersede()
        {
            throw new InvalidOperationException("Object is already being removed.");
        }
    }

    /// <summary>
    /// Data object was removed from library collection because it was superseded, but supersede is changing some DB data.
    /// </summary>
    internal class RemoveSupercededFromDbState : StateBase
    {
        public RemoveSupercededFromDbState(IStateSource source) : base(source)
        {
        }

        public override void Save(MediaLibrary mediaLibrary)
        {
            // Deletes like RemoveFromDbState, but the resulting state tolerates a later Save.
            this.Source.Remove(mediaLibrary);
            this.Source.CurrentState = new RemovedSupercededFromDbState(this.Source);
        }

        public override bool Remove()
        {
            throw new InvalidOperationException("Object is already being removed.");
        }

        public override bool Supersede()
        {
            throw new InvalidOperationException("Object is already being removed.");
        }
    }

    /// <summary>
    /// Data object was already removed from DB.
    /// </summary>
    internal class RemovedFromDbState : StateBase
    {
        public RemovedFromDbState(IStateSource source) : base(source)
        {
        }

        public override void Save(MediaLibrary mediaLibrary)
        {
            throw new InvalidOperationException("Object in this state already removed from DB.");
        }

        public override bool Remove()
        {
            throw new InvalidOperationException("Object in this state already removed from DB.");
        }

        public override bool Supersede()
        {
            throw new InvalidOperationException("Object in this state already removed from DB.");
        }
    }

    /// <summary>
    /// Data object was already removed from DB because supersede.
    /// </summary>
    internal class RemovedSupercededFromDbState : StateBase
    {
        public RemovedSupercededFromDbState(IStateSource source) : base(source)
        {
        }

        /// <summary>
        /// Left empty: saving a superseded object again is allowed and does nothing, unlike
        /// RemovedFromDbState.
        /// </summary>
        public override void Save(MediaLibrary mediaLibrary)
        {
        }

        public override bool Remove()
        {
            throw new InvalidOperationException("Object in this state already removed from DB.");
        }

        public override bool Supersede()
        {
            throw new InvalidOperationException("Object in this state already removed from DB.");
        }
    }

    /// <summary>
    /// Data object is going to be deleted.
    /// </summary>
    internal class DeleteState : StateBase
    {
        public DeleteState(IStateSource source) : base(source)
        {
        }

        public override void Save(MediaLibrary mediaLibrary)
        {
            // Terminal state for an object dropped before it was ever saved; every operation
            // throws.
            throw new InvalidOperationException("Object in this state is going to be deleted.");
        }

        public override bool Remove()
        {
            throw new InvalidOperationException("Object in this state is going to be deleted.");
        }

        public override bool Supersede()
        {
            throw new InvalidOperationException("Object in this state is going to be deleted.");
        }
    }
}
