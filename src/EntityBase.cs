/*
 * Serves as the base for the library's entity objects, each bound for life to the context that was
 * active when it was built. Access goes through Context, which checks access on every read, or
 * InternalContext, which skips that check. Setting IsDeleted to true on an attached, keyed entity
 * looks up its state entry and runs a two-step hook: the virtual OnRemoving check decides whether
 * the virtual OnRemove step that subclasses fill in is run. The static RemoveFromContext detaches
 * an entry and then marks its entity deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Diagnostics;

namespace Ellemex.Framework.MediaLibrary {
    public abstract class EntityBase : EntityObject, IReferentialIntegritySupport {
        private static readonly IDictionary<Type, PropertyInfo> primaryKeyProperties = new Dictionary<Type, PropertyInfo>();
        private readonly Entities context;
        private bool isDeleted;

        protected EntityBase() {
            // Captured once at construction, so an entity created while no context is active has
            // no context, and Context and InternalContext throw later.
            this.context = MediaLibrary.ActiveContext;
        }

        public Entities Context {
            get {
                if (this.context == null) {
                    throw new InvalidOperationException("Context not set.");
                }

                this.context.MediaLibrary.VerifyAccess();

                return this.context;
            }
        }

        public MediaLibrary MediaLibrary {
            get {
                return this.Context.MediaLibrary;
            }
        }

        public bool IsDeleted {
            get { return this.isDeleted; }
            set {
                // Work happens only on a change, so setting true twice runs dependent removal
                // once, and setting false just clears the flag.
                if (this.isDeleted != value) {
                    this.isDeleted = value;

                    // Entities that are detached or have no key have no state entry to look up, so
                    // only the flag changes for them.
                    if (value && this.EntityState != EntityState.Detached && this.EntityKey != null) {
                        ObjectStateEntry objectStateEntry;
                        if (this.Context.ObjectStateManager.TryGetObjectStateEntry(this.EntityKey, out objectStateEntry)) {
                            this.RemoveDependentEntitiesFromContext(objectStateEntry);
                        }
                    }
                }
            }
        }

        protected Entities InternalContext {
            get {
                if (this.context == null) throw new InvalidOperationException("Context not set.");
                return this.context;
            }
        }

        public void RemoveDependentEntitiesFromContext(ObjectStateEntry stateEntry) {
            // only children should follow with removal (among the objects with the same type)
            // the object with the same entity key is allowed and it is the removal target at the moment
            if (this.OnRemovingDependentEntitiesFromContext(stateEntry)) {
                this.OnRemoveDependentEntitiesFromContext(stateEntry);
            }
        }

        public static void RemoveFromContext(ObjectStateEntry stateEntry) {
            if (stateEntry != null && stateEntry.State != EntityState.Detached) {
                EntityBase entityBase = stateEntry.Entity as EntityBase;

                // Delete detaches an Added entry at once but only marks other entries Deleted, so
                // AcceptChanges finishes detaching those.
                stateEntry.Delete();
                if (stateEntry.State != EntityState.Detached) {
                    stateEntry.AcceptChanges();
                }

                if (entityBase != null) {
                    // The entity is detached by now, so the IsDeleted setter only sets the flag
                    // and runs no dependent removal.
                    entityBase.IsDeleted = true;
                }
            }
        }

        public void RemoveFromContext() {
            // An entity that was never attached has no key and nothing to remove.
            if (this.EntityKey == null) return;
            EntityBase.RemoveFromContext(this.Context.ObjectStateManager.GetObjectStateEntry(this.EntityKey));
        }

        protected override void OnPropertyChanging(string property) {
            base.OnPropertyChanging(property);
        }

        [Conditional("DEBUG")]
        public void VerifyAccess() {
            if (this.Context == null) {
                throw new InvalidOperationException("Context not set.");
            }
        }

        public bool IsObjectAlive {
            get {
                // Added, Unchanged and Modified entities count as alive; Detached or Deleted ones
                // do not.
                return this.EntityKey != null && (this.EntityState & (EntityState.Detached | EntityState.Deleted)) == 0;
            }
        }

        protected virtual bool OnRemovingDependentEntitiesFromContext(ObjectStateEntry stateEntry) {
            if (stateEntry == null) {
                throw new ArgumentNullException("stateEntry");
            }
            // By default removal proceeds only when the entry belongs to this entity itself.
            return this.EntityKey == stateEntry.EntityKey;
        }

        protected virtual void OnRemoveDependentEntitiesFromContext(ObjectStateEntry stateEntry) {
        }

        // Debugging utility
        internal static string StringOrNull(object o) {
            return o == null ? "(null)" : o.ToString();
        }

        private static PropertyInfo GetPrimaryKeyPropertyInfo(Type type) {
            // Results are cached per type; First throws InvalidOperationException when no property
            // is marked as an entity key, and only the first marked property is used.
            if (primaryKeyProperties.ContainsKey(type)) return primaryKeyProperties[type];

            PropertyInfo primaryKeyPropertyInfo = type.GetProperties()
                .Where(pi => pi.GetCustomAttributes(typeof(EdmScalarPropertyAttribute), true).Cast<EdmScalarPropertyAttribute>().Any(a => a.EntityKeyProperty))
                .First();

            primaryKeyProperties.Add(type, primaryKeyPropertyInfo);

            return primaryKeyPropertyInfo;
        }

        // Debugging utility
        public static string GetScopeOf(EntityBase obj) {
            if (obj == null) {
                throw new ArgumentNullException("obj");
            }

            Type type = obj.GetType();
            // For example, a File whose key property holds 42 gives "File:42".
            return type.Name + ":" + GetPrimaryKeyPropertyInfo(type).GetValue(obj, null);
        }
    }
}
