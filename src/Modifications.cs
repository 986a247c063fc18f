/*
 * Sorts the Entity Framework state entries of one entity type into sets of added, modified and
 * deleted entities and hands them to a callback. The lookup-based constructors take the entries
 * for T and group them by EntityState, either as plain entities or as EntityWithModifications
 * wrappers, as chosen by the ModificationType flags. Modified entries go to ModifiedWModifications
 * when WithModifications is set and to Modified otherwise. Remove lets callers drop single
 * entities before ReportChanges, which calls the stored callback only when some set is non-empty.
 * FileModifications passes its sets to FileChangeCompressor instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmBasics.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace Ellemex.Framework.MediaLibrary {
    public class Modifications<T> : IModifications where T : class
    {
	    public HashSet<T> Added { get; private set; }
	    public HashSet<T> Modified { get; private set; }

		public HashSet<T> Deleted { get; private set; }
	    public HashSet<EntityWithModifications<T>> ModifiedWModifications { get; private set; }

	    /// <summary>
	    /// True as soon as one set has an entry; for example, no added or modified entities and one
	    /// deleted entity gives true.
	    /// </summary>
	    public bool Any
	    {
		    get { return Added.Count > 0 || Modified.Count > 0 || Deleted.Count > 0 || ModifiedWModifications.Count > 0; }
	    }

		/// <summary>
		/// Flags used to build the sets; Remove checks them again to decide which set holds an
		/// entity.
		/// </summary>
		ModificationType modification;

	    /// <summary>
	    /// Each public constructor sets only one of the two callbacks, so ReportChanges calls at
	    /// most one.
	    /// </summary>
	    protected Action<Modifications<T>> ReportAction { get; set; }
	    /// reports changes and specifies the setTime as parameter, not the current time
		protected Action<Modifications<T>, DateTime> ReportActionWithTime { get; set; }

		[SuppressMessage("Microsoft.Design","CA1026:DefaultParametersShouldNotBeUsed")]
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "modi")]
		public Modifications(ILookup<System.Type, ObjectStateEntry> stateEntriesByType, Action<Modifications<T>, DateTime> reportAction, ModificationType modi = ModificationType.All)
		{
			this.ReportActionWithTime = reportAction;
			Init(stateEntriesByType, modi);
		}
		[SuppressMessage("Microsoft.Design","CA1026:DefaultParametersShouldNotBeUsed")]
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "modi")]
		public Modifications(ILookup<System.Type, ObjectStateEntry> stateEntriesByType, Action<Modifications<T>> reportAction, ModificationType modi = ModificationType.All)
	    {
		    this.ReportAction = reportAction;
			Init(stateEntriesByType, modi);
	    }
	    /// <summary>
	    /// Stores the given sets as they are and records no flags, unlike the lookup-based
	    /// constructors.
	    /// </summary>
	    public Modifications(HashSet<T> added, HashSet<T> modified, HashSet<T> deleted, HashSet<EntityWithModifications<T>> modifiedWModifications, Action<Modifications<T>, DateTime> reportAction)
	    {
			this.ReportActionWithTime = reportAction;
			this.Added = added;
			this.Modified = modified;
			this.Deleted = deleted;
			this.ModifiedWModifications = modifiedWModifications;
	    }

	    /*
		 * explicitly given entries for testing
		 */
	    private Modifications(ILookup<EntityState, T> entries, ModificationType modi = ModificationType.All)
		{
			Init(entries, modi);
	    }
		/// <summary>
		/// ReportAction takes precedence when set; otherwise ReportActionWithTime receives
		/// lastUpdateOfMediaLibrary rather than the current time.
		/// </summary>
		public virtual void ReportChanges(DateTime lastUpdateOfMediaLibrary)
		{
			if(!this.Any) {
				return;
			}

			if (ReportAction != null) {
				ReportAction(this);
				return;
			}

			if (ReportActionWithTime != null) {
				ReportActionWithTime(this, lastUpdateOfMediaLibrary);
			}
		}
		private void Init(ILookup<System.Type, ObjectStateEntry> stateEntriesByType, ModificationType modi = ModificationType.All) 
		{
			// Both modified sets start empty, so whichever one the chosen Init overload does not
			// fill is still an empty set rather than null.
			ModifiedWModifications = new HashSet<EntityWithModifications<T>>();
			Modified = new HashSet<T>();

			// Only entries grouped under typeof(T) are taken from the lookup.
			var entities = stateEntriesByType.TryGetValues(typeof(T));

			// With WithModifications, each entry is wrapped by GetEntityWithModifications and
			// keyed by its State; otherwise the entry's Entity is cast to T.
			if(modi.HasFlag(ModificationType.WithModifications)) {
				ILookup<EntityState, EntityWithModifications<T>> lookup =  entities.ToLookup(
					stateEntry => stateEntry.State,
					stateEntry => stateEntry.GetEntityWithModifications<T>()
				);
				this.Init(lookup, modi);
			} else {
				var lookup = entities.ToLookup(
					stateEntry => stateEntry.State,
					stateEntry => (T)stateEntry.Entity
				);
				this.Init(lookup, modi);
			}
		}
		/// <summary>
		/// Added and Deleted are unwrapped to their entities, while modified entries stay wrapped;
		/// a cleared Added or Deleted flag yields an empty set, and a cleared Modified flag leaves
		/// the empty set from the caller.
		/// </summary>
		private void Init(ILookup<EntityState, EntityWithModifications<T>> elementsOfTypeLookupableByState, ModificationType modi) 
		{
			if(modi.HasFlag(ModificationType.Added)) {
				this.Added = new HashSet<T>(elementsOfTypeLookupableByState.TryGetValues(EntityState.Added).Select(x=>x.Entity));
			} else {
				this.Added = new HashSet<T>();
			}
			if(modi.HasFlag(ModificationType.Modified)) {
				this.ModifiedWModifications = new HashSet<EntityWithModifications<T>>(elementsOfTypeLookupableByState.TryGetValues(EntityState.Modified));
			}
			if (modi.HasFlag(ModificationType.Deleted)) {
				this.Deleted = new HashSet<T>(elementsOfTypeLookupableByState.TryGetValues(EntityState.Deleted).Select(x => x.Entity));
			} else {
				this.Deleted = new HashSet<T>();
			}
			this.modification = modi;
	    }
		/// <summary>
		/// Plain-entity counterpart of the overload above; modified entries go to Modified, and
		/// ModifiedWModifications keeps whatever it held before.
		/// </summary>
		private void Init(ILookup<EntityState, T> elementsOfTypeLookupableByState, ModificationType modi)
		{
			if (modi.HasFlag(ModificationType.Added)) {
				Added = new HashSet<T>(elementsOfTypeLookupableByState.TryGetValues(EntityState.Added));
			} else {
				Added = new HashSet<T>();
			}
			if (modi.HasFlag(ModificationType.Modified)) {
				Modified = new HashSet<T>(elementsOfTypeLookupableByState.TryGetValues(EntityState.Modified));
			}
			if (modi.HasFlag(ModificationType.Deleted)) {
				Deleted = new HashSet<T>(elementsOfTypeLookupableByState.TryGetValues(EntityState.Deleted));
			} else {
				Deleted = new HashSet<T>();
			}
			this.modification = modi;
		}

		public System.Type UnderlyingType { get { return typeof(T); } }

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public void Remove(object o, EntityState state)
		{
			T entity = null;
			try {
				// The as cast yields null for objects that are not T, so such objects and null are
				// ignored.
				entity = o as T;
			} catch (Exception ex) {
				MHStackTrace.Instance.Trace(ex);
			}
			if (entity != null) {
				this.Remove(entity, state);
			}
		}
		public void Remove(T entity, EntityState state)
		{
			if (entity == null) { return; }
			// Only Added and Modified are handled; any other state, Deleted included, leaves every
			// set unchanged.
			switch (state) {
				case EntityState.Added:
					if (modification.HasFlag(ModificationType.Added)) {
						this.Added.Remove(entity);
					}
					return;
				case EntityState.Modified:
					if (modification.HasFlag(ModificationType.Modified)) {
						if (modification.HasFlag(ModificationType.WithModifications)) {
							// Matches the wrapper by reference equality on Entity; First throws if
							// no wrapper holds the entity.
							this.ModifiedWModifications.Remove(this.ModifiedWModifications.Where(x => x.Entity == entity).First());
						} else {
							this.Modified.Remove(entity);
						}
					}
					return;
			}

		}
    }

    public class FileModifications : Modifications< File> 
	{
		/// <summary>
		/// Passed unchanged to FileChangeCompressor on every report.
		/// </summary>
		private bool reportImmediately;
		
		[SuppressMessage("Microsoft.Design","CA1026:DefaultParametersShouldNotBeUsed")]
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "modi")]
		public FileModifications(ILookup<Type, ObjectStateEntry> stateEntriesByType, Action<Modifications< File>, DateTime> reportAction, bool reportImmediately, ModificationType modi = ModificationType.All) : base(stateEntriesByType, reportAction, modi) {
			this.reportImmediately = reportImmediately;
		}

		/// <summary>
		/// Skips the Any check and the ReportAction path, and passes DateTime.Now to the compressor
		/// instead of lastUpdateOfMediaLibrary.
		/// </summary>
		public override void ReportChanges(DateTime lastUpdateOfMediaLibrary)
		{
			FileChangeCompressor.Instance.ReportChanges(this.Added, this.Modified, this.Deleted, this.ModifiedWModifications, reportImmediately, this.ReportActionWithTime, DateTime.Now);
		}
    }
}
