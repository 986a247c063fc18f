/*
 * Carries the added, modified and deleted Person entities of one change to event handlers. The
 * constructor stores each sequence reference as passed, without copying or enumerating it.
 */
using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
	public class PersonChangedEventArgs : EventArgs
	{
		public IEnumerable<Person> Added
		{
			get;
			private set;
		}

		public IEnumerable<EntityWithModifications<Person>> Modified
		{
			get;
			private set;
		}

		public IEnumerable<Person> Deleted
		{
			get;
			private set;
		}

		/// <summary>
		/// A null argument leaves that property null. Private setters keep all three values fixed
		/// after construction.
		/// </summary>
		public PersonChangedEventArgs(IEnumerable<Person> addedPersons, IEnumerable<EntityWithModifications<Person>> modifiedPersons, IEnumerable<Person> deletedPersons)
		{
			this.Added = addedPersons;
			this.Modified = modifiedPersons;
			this.Deleted = deletedPersons;
		}
	}
}
