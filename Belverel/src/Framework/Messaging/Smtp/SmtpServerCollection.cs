/*
 * Keeps an ordered, growable list of SmtpServer entries and exchanges raw bytes with a mail server
 * over one TCP socket. SmtpServerCollection stores entries in an array that grows by a fixed step.
 * Its static factories return wrapper subclasses that pass calls on to an inner collection while
 * adding a lock, refusing changes, or refusing size changes, and the wrappers keep no entries of
 * their own. Enumeration walks a collection through its indexer with a private enumerator.
 * SmtpTcpClient must hold a socket before Send or Receive, and Receive polls that socket until it
 * has one CR LF terminated line or the silence allowed by ReceiveTimeout runs out.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Belverel.Framework.Messaging.Smtp
{
	#region  Internal Class

	/// <summary>
	/// Entries live in items from 0 up to size; slots from size to the array's length are spare.
	/// capacity is both the starting array length and the step by which the array grows.
	/// </summary>
	[Serializable]
	internal class SmtpServerCollection : ICollection, IEnumerable, ICloneable
	{
		/// <summary>
		/// Backing array; only the first size slots hold entries.
		/// </summary>
		private SmtpServer[] items;
		/// <summary>
		/// Number of entries in use, which is also the slot the next Add writes to.
		/// </summary>
		private int size;
		/// <summary>
		/// Starting length and growth step, fixed at construction, so growth is linear rather than
		/// doubling.
		/// </summary>
		private int capacity;

		/// <summary>
		/// Starts with ten slots and grows ten at a time.
		/// </summary>
		public SmtpServerCollection() : this(10)
		{
		}
		/// <summary>
		/// Zero or a negative value is refused because Add would then grow a full array by nothing.
		/// </summary>
		public SmtpServerCollection(int capacity)
		{
			if (capacity <= 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			
			this.capacity = capacity;
			items = new SmtpServer[this.capacity];
			size = 0;
		}
		/// <summary>
		/// Copies the source entry by entry through Add, in enumeration order, and takes over the
		/// source's capacity field as its growth step.
		/// </summary>
		public SmtpServerCollection(SmtpServerCollection items) : this(items.capacity)
		{
			foreach (SmtpServer T in items)
			{
				Add(T);
			}
		}

		/// <summary>
		/// Only indices below Count are valid, even when the backing array has spare slots; setting
		/// replaces an entry and never appends.
		/// </summary>
		public virtual SmtpServer this[int index]
		{
			get
			{
				if (index < 0 || index >= size)
				{
					throw new ArgumentOutOfRangeException();
				}
				return items[index];
			}
			set
			{
				if (index < 0 || index >= size)
				{
					throw new ArgumentOutOfRangeException();
				}
				items[index] = value;
			}
		}

		/// <summary>
		/// Appends and returns the new entry's index. When the array is full, it is replaced by one
		/// that is capacity slots longer: with capacity 10, the eleventh Add copies 10 entries into
		/// a 20-slot array and stores at index 10.
		/// </summary>
		public virtual int			Add(SmtpServer item)
		{
			if (size == this.items.Length)
			{
				SmtpServer[] items = new SmtpServer[this.items.Length + capacity];
				Array.Copy(this.items, 0, items, 0, size);
				this.items = items;
			}
			this.items[size] = item;
			return size++;
		}
		/// <summary>
		/// Builds an SmtpServer with the matching constructor and appends it through
		/// Add(SmtpServer); the two overloads below work the same way with a port, or with a host
		/// name and a port.
		/// </summary>
		public virtual int			Add(string hostName)
		{
			return Add(new SmtpServer(hostName));
		}
		public virtual int			Add(int port)
		{
			return Add(new SmtpServer(port));
		}
		public virtual int			Add(string hostName, int port)
		{
			return Add(new SmtpServer(hostName, port));
		}
		/// <summary>
		/// Appends in array order, one Add per element, so a long input may grow the array several
		/// times.
		/// </summary>
		public virtual void			AddRange(SmtpServer[] items)
		{
			foreach (SmtpServer T in items)
			{
				Add(T);
			}
		}
		
		/// <summary>
		/// Removes the first matching entry and returns the index it had, or returns -1 and changes
		/// nothing when no entry matches.
		/// </summary>
		public virtual int			Remove(SmtpServer item)
		{
			int index = IndexOf(item);
			if (index != -1)
			{
				RemoveAt(index);
				return index;
			}
			return -1;
		}
		/// <summary>
		/// Shifts the following entries one slot left, then copies the remaining entries into a new
		/// array of exactly Count slots, so the next Add grows it again by capacity.
		/// </summary>
		public virtual void			RemoveAt(int index)
		{
			if (index < 0 || index >= size)
			{
				throw new ArgumentOutOfRangeException();
			}
			// Count drops by one before the comparison. With 3 entries, removing index 1 leaves
			// size 2 and moves the single entry at 2 down to 1; removing the last entry needs no
			// shift.
			if (index < (size = size - 1))
			{
				Array.Copy(items, index + 1, items, index, size - index);
			}
			SmtpServer[] newItems = new SmtpServer[size];
			Array.Copy(items, 0, newItems, 0, size);
			items = newItems;
		}
		
		/// <summary>
		/// index must name an existing entry, from 0 to Count - 1; adding at the end goes through
		/// Add. The entry at index and every entry after it move one slot right.
		/// </summary>
		public virtual void			Insert(int index, SmtpServer item)
		{
			if (index < 0 || index >= size)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (size == this.items.Length)
			{
				SmtpServer[] items = new SmtpServer[this.items.Length + capacity];
				Array.Copy(this.items, 0, items, 0, size);
				this.items = items;
			}
			if (index < size)
			{
				Array.Copy(items, index, items, index + 1, size - index);
			}
			items[index] = item;
			size++;
		}
		/// <summary>
		/// Inserts each element at the next index, so the array's order is kept: inserting a then b
		/// at 1 puts a at 1 and b at 2, each step checked against the Count the previous step
		/// raised.
		/// </summary>
		public virtual void			InsertRange(int index, SmtpServer[] items)
		{
			foreach (SmtpServer T in items)
			{
				Insert(index++, T);
			}
		}

		public virtual bool			Contains(SmtpServer item)
		{
			return (IndexOf(item) != -1);
		}
		/// <summary>
		/// Searches only the used slots and returns -1 when the item is absent.
		/// </summary>
		public virtual int			IndexOf(SmtpServer item)
		{
			return IndexOf(item, 0, size);
		}
		public virtual int			IndexOf(SmtpServer item, int startIndex)
		{
			return IndexOf(item, startIndex, size - startIndex);
		}
		/// <summary>
		/// Array.IndexOf compares with Equals, scanning count slots of the backing array from
		/// startIndex.
		/// </summary>
		public virtual int			IndexOf(SmtpServer item, int startIndex, int count)
		{
			return Array.IndexOf(items, item, startIndex, count);
		}
		public virtual int			LastIndexOf(SmtpServer item)
		{
			return (size == 0) ? -1 : LastIndexOf(item, size - 1, size);
		}
		public virtual int			LastIndexOf(SmtpServer item, int startIndex)
		{
			return LastIndexOf(item, startIndex, startIndex + 1);
		}
		public virtual int			LastIndexOf(SmtpServer item, int startIndex, int count)
		{
			return Array.LastIndexOf(items, item, startIndex, count);
		}

		/// <summary>
		/// Reverses only the used slots; spare slots stay where they are.
		/// </summary>
		public virtual void			Reverse()
		{
			Reverse(0, size);
		}
		public virtual void			Reverse(int index, int count)
		{
			Array.Reverse(items, index, count);
		}

		/// <summary>
		/// Comparer.Default orders the entries through their IComparable implementation.
		/// </summary>
		public virtual void			Sort()
		{
			Sort(Comparer.Default, 0, size);
		}
		public virtual void			Sort(IComparer comparer)
		{
			Sort(comparer, 0, size);
		}
		/// <summary>
		/// The range must start at an existing entry and fit inside Count. With Count 5, index 3
		/// and count 3 throws ArgumentException because only 2 entries follow. Because index must
		/// not pass Count, sorting an empty collection sorts nothing.
		/// </summary>
		public virtual void			Sort(IComparer comparer, int index, int count)
		{
			if (index < 0 || index > size || count < 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (size - index < count)
			{
				throw new ArgumentException();
			}
			Array.Sort(items, index, count, comparer);
		}

		/// <summary>
		/// Resets the used slots to their default value; the array keeps its length and capacity is
		/// unchanged.
		/// </summary>
		public virtual void			Clear()
		{
			Array.Clear(items, 0, size);
			size = 0;
		}

		public virtual void			CopyTo(Array array)
		{
			CopyTo(array, 0, 0, size);
		}
		public virtual void			CopyTo(Array array, int arrayIndex)
		{
			CopyTo(array, arrayIndex, 0, size);
		}
		/// <summary>
		/// Only checks that index plus count stays within Count; Array.Copy checks the
		/// destination's bounds and element type.
		/// </summary>
		public virtual void			CopyTo(Array array, int arrayIndex, int index, int count)
		{
			if (size - index < count)
			{
				throw new ArgumentException();
			}
			Array.Copy(items, index, array, arrayIndex, count);
		}

		/// <summary>
		/// The clone gets its own array, so adding or removing on one does not affect the other.
		/// Array.Clone is a shallow copy, though, so the element values are copied as they stand.
		/// </summary>
		public virtual object		Clone()
		{
			SmtpServerCollection clone = new SmtpServerCollection();
			clone.size = size;
			clone.capacity = capacity;
			clone.items = (SmtpServer[])items.Clone();
			return clone;
		}
		/// <summary>
		/// Returns a new array holding just the used slots.
		/// </summary>
		public virtual object[]		ToArray()
		{
			object[] array = new object[size];
			Array.Copy(items, 0, array, 0, size);
			return array;
		}
		/// <summary>
		/// Creates an array of the requested element type; Array.Copy throws if an entry cannot be
		/// stored as that type.
		/// </summary>
		public virtual Array		ToArray(Type type)
		{
			Array array = Array.CreateInstance(type, size);
			Array.Copy(items, 0, array, 0, size);
			return array;
		}

		/// <summary>
		/// The enumerator reads through this collection's indexer, so it sees later changes, and it
		/// throws ArgumentOutOfRangeException once its position is no longer below Count.
		/// </summary>
		public virtual IEnumerator	GetEnumerator()
		{
			return new SmtpServerCollectionEnumerator(this);
		}
		/// <summary>
		/// Covers count entries from index; the range is not checked here, only when Current reads
		/// an entry.
		/// </summary>
		public virtual IEnumerator	GetEnumerator(int index, int count)
		{
			return new SmtpServerCollectionEnumerator(this, index, count);
		}
		
		/// <summary>
		/// Wraps a new, empty ten-slot collection, so the caller only ever holds the synchronized
		/// view.
		/// </summary>
		public static SmtpServerCollection Synchronized()
		{
			return new SyncSmtpServerCollection(new SmtpServerCollection());
		}
		/// <summary>
		/// The wrapper refers to the given collection rather than copying it, so other references
		/// to that collection reach it without the lock.
		/// </summary>
		public static SmtpServerCollection Synchronized(SmtpServerCollection smtpServerCollection)
		{
			return new SyncSmtpServerCollection(smtpServerCollection);
		}
		/// <summary>
		/// Returns a view over the same collection, so later changes made through the original show
		/// through it.
		/// </summary>
		public static SmtpServerCollection ReadOnly(SmtpServerCollection smtpServerCollection)
		{
			return new ReadOnlySmtpServerCollection(smtpServerCollection);
		}
		/// <summary>
		/// A view like ReadOnly: entries can be replaced, but Count cannot change through it.
		/// </summary>
		public static SmtpServerCollection FixedSize(SmtpServerCollection smtpServerCollection)
		{
			return new FixedSizeSmtpServerCollection(smtpServerCollection);
		}

		public virtual int			Count
		{
			get
			{
				return size;
			}
		}
		/// <summary>
		/// The growth step given at construction, not the current array length.
		/// </summary>
		public virtual int			Capacity
		{
			get
			{
				return capacity;
			}
		}
		public virtual bool			IsReadOnly
		{
			get
			{
				return false;
			}
		}
		public virtual bool			IsFixedSize
		{
			get
			{
				return false;
			}
		}
		public virtual bool			IsSynchronized
		{
			get
			{
				return false;
			}
		}
		/// <summary>
		/// A plain collection locks on itself. Every wrapper returns its inner collection's
		/// SyncRoot, so any chain of wrappers shares one lock object.
		/// </summary>
		public virtual object		SyncRoot
		{
			get
			{
				return this;
			}
		}

		/// <summary>
		/// Runs each method, the indexer, Count and Capacity on the inner collection while holding
		/// its SyncRoot lock, so these calls are serialized with any other code that locks the same
		/// object.
		/// </summary>
		[Serializable]
		private sealed class SyncSmtpServerCollection : SmtpServerCollection
		{
			private SmtpServerCollection smtpServerCollection;

			private SyncSmtpServerCollection()
			{
			}
			/// <summary>
			/// The implicit base constructor gives this wrapper a ten-slot array of its own that it
			/// never uses; all state lives in the wrapped collection.
			/// </summary>
			internal SyncSmtpServerCollection(SmtpServerCollection smtpServerCollection)
			{
				this.smtpServerCollection = smtpServerCollection;
			}

			public override SmtpServer this[int index]
			{
				get
				{
					SmtpServer T;
					lock (smtpServerCollection.SyncRoot)
					{
						T = smtpServerCollection[index];
					}
					return T;
				}
				set
				{
					lock (smtpServerCollection.SyncRoot)
					{
						smtpServerCollection[index] = value;
					}
				}
			}

			public override int			Add(SmtpServer item)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.Add(item);
				}
				return index;
			}
			public override int			Add(string hostName)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.Add(hostName);
				}
				return index;
			}
			public override int			Add(int port)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.Add(port);
				}
				return index;
			}
			public override int			Add(string hostName, int port)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.Add(hostName, port);
				}
				return index;
			}
			public override void		AddRange(SmtpServer[] items)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.AddRange(items);
				}
			}

			public override int			Remove(SmtpServer item)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.Remove(item);
				}
				return index;
			}
			public override void		RemoveAt(int index)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.RemoveAt(index);
				}
			}

			public override void		Insert(int index, SmtpServer item)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.Insert(index, item);
				}
			}
			public override void		InsertRange(int index, SmtpServer[] items)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.InsertRange(index, items);
				}
			}

			public override bool		Contains(SmtpServer item)
			{
				bool found;
				lock (smtpServerCollection.SyncRoot)
				{
					found = smtpServerCollection.Contains(item);
				}
				return found;
			}
			public override int			IndexOf(SmtpServer item)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.IndexOf(item);
				}
				return index;
			}
			public override int			IndexOf(SmtpServer item, int startIndex)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.IndexOf(item, startIndex);
				}
				return index;
			}
			public override int			IndexOf(SmtpServer item, int startIndex, int count)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.IndexOf(item, startIndex, count);
				}
				return index;
			}
			public override int			LastIndexOf(SmtpServer item)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.LastIndexOf(item);
				}
				return index;
			}
			public override int			LastIndexOf(SmtpServer item, int startIndex)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.LastIndexOf(item, startIndex);
				}
				return index;
			}
			public override int			LastIndexOf(SmtpServer item, int startIndex, int count)
			{
				int index;
				lock (smtpServerCollection.SyncRoot)
				{
					index = smtpServerCollection.LastIndexOf(item, startIndex, count);
				}
				return index;
			}

			public override void		Reverse()
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.Reverse();
				}
			}
			public override void		Reverse(int index, int count)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.Reverse(index, count);
				}
			}

			public override void		Sort()
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.Sort();
				}
			}
			public override void		Sort(IComparer comparer)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.Sort(comparer);
				}
			}
			public override void		Sort(IComparer comparer, int index, int count)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.Sort(comparer, index, count);
				}
			}

			public override void		Clear()
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.Clear();
				}
			}

			public override void		CopyTo(Array array)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.CopyTo(array);
				}
			}
			public override void		CopyTo(Array array, int arrayIndex)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.CopyTo(array, arrayIndex);
				}
			}
			public override void		CopyTo(Array array, int arrayIndex, int index, int count)
			{
				lock (smtpServerCollection.SyncRoot)
				{
					smtpServerCollection.CopyTo(array, arrayIndex, index, count);
				}
			}

			/// <summary>
			/// Returns the inner collection's clone, which is not wrapped in a synchronized view.
			/// </summary>
			public override object		Clone()
			{
				object clone;
				lock (smtpServerCollection.SyncRoot)
				{
					clone = smtpServerCollection.Clone();
				}
				return clone;
			}
			public override object[]	ToArray()
			{
				object[] array;
				lock (smtpServerCollection.SyncRoot)
				{
					array = smtpServerCollection.ToArray();
				}
				return array;
			}
			public override Array		ToArray(Type type)
			{
				Array array;
				lock (smtpServerCollection.SyncRoot)
				{
					array = smtpServerCollection.ToArray(type);
				}
				return array;
			}

			/// <summary>
			/// The lock is held only while the enumerator is created; the MoveNext and Current
			/// calls that follow run without it.
			/// </summary>
			public override IEnumerator	GetEnumerator()
			{
				IEnumerator enumerator;
				lock (smtpServerCollection.SyncRoot)
				{
					enumerator = smtpServerCollection.GetEnumerator();
				}
				return enumerator;
			}
			public override IEnumerator	GetEnumerator(int index, int count)
			{
				IEnumerator enumerator;
				lock (smtpServerCollection.SyncRoot)
				{
					enumerator = smtpServerCollection.GetEnumerator(index, count);
				}
				return enumerator;
			}

			/// <summary>
			/// Count asks the inner collection, which may itself be a wrapper; Capacity reads its
			/// private field directly, which a nested class may do.
			/// </summary>
			public override int			Count
			{
				get
				{
					int count;
					lock (smtpServerCollection.SyncRoot)
					{
						count = smtpServerCollection.Count;
					}
					return count;
				}
			}
			public override int			Capacity
			{
				get
				{
					int capacity;
					lock (smtpServerCollection.SyncRoot)
					{
						capacity = smtpServerCollection.capacity;
					}
					return capacity;
				}
			}
			/// <summary>
			/// Read-only and fixed-size state come from the inner collection; this wrapper does not
			/// change them.
			/// </summary>
			public override bool		IsReadOnly
			{
				get
				{
					return smtpServerCollection.IsReadOnly;
				}
			}
			public override bool		IsFixedSize
			{
				get
				{
					return smtpServerCollection.IsFixedSize;
				}
			}
			public override bool		IsSynchronized
			{
				get
				{
					return true;
				}
			}
			public override object		SyncRoot
			{
				get
				{
					return smtpServerCollection.SyncRoot;
				}
			}
		}

		/// <summary>
		/// Passes reads through to the inner collection and throws NotSupportedException from each
		/// member that adds, removes, inserts, clears, sets or reorders an entry. It holds no copy, so it
		/// always shows the inner collection's current contents.
		/// </summary>
		[Serializable]
		private sealed class ReadOnlySmtpServerCollection : SmtpServerCollection
		{
			private SmtpServerCollection smtpServerCollection;

			private ReadOnlySmtpServerCollection()
			{
			}
			internal ReadOnlySmtpServerCollection(SmtpServerCollection smtpServerCollection)
			{
				this.smtpServerCollection = smtpServerCollection;
			}

			public override SmtpServer	this[int index]
			{
				get
				{
					return smtpServerCollection[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public override int			Add(SmtpServer item)
			{
				throw new NotSupportedException();
			}
			public override int			Add(string hostName)
			{
				throw new NotSupportedException();
			}
			public override int			Add(int port)
			{
				throw new NotSupportedException();
			}
			public override int			Add(string hostName, int port)
			{
				throw new NotSupportedException();
			}
			public override void		AddRange(SmtpServer[] items)
			{
				throw new NotSupportedException();
			}

			public override int			Remove(SmtpServer item)
			{
				throw new NotSupportedException();
			}
			public override void		RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public override void		Insert(int index, SmtpServer item)
			{
				throw new NotSupportedException();
			}
			public override void		InsertRange(int index, SmtpServer[] items)
			{
				throw new NotSupportedException();
			}

			public override bool		Contains(SmtpServer item)
			{
				return smtpServerCollection.Contains(item);
			}
			public override int			IndexOf(SmtpServer item)
			{
				return smtpServerCollection.IndexOf(item);
			}
			public override int			IndexOf(SmtpServer item, int startIndex)
			{
				return smtpServerCollection.IndexOf(item, startIndex);
			}
			public override int			IndexOf(SmtpServer item, int startIndex, int count)
			{
				return smtpServerCollection.IndexOf(item, startIndex, count);
			}
			public override int			LastIndexOf(SmtpServer item)
			{
				return smtpServerCollection.LastIndexOf(item);
			}
			public override int			LastIndexOf(SmtpServer item, int startIndex)
			{
				return smtpServerCollection.LastIndexOf(item, startIndex);
			}
			public override int			LastIndexOf(SmtpServer item, int startIndex, int count)
			{
				return smtpServerCollection.LastIndexOf(item, startIndex, count);
			}

			public override void		Reverse()
			{
				throw new NotSupportedException();
			}
			public override void		Reverse(int index, int count)
			{
				throw new NotSupportedException();
			}

			public override void		Sort()
			{
				throw new NotSupportedException();
			}
			public override void		Sort(IComparer comparer)
			{
				throw new NotSupportedException();
			}
			public override void		Sort(IComparer comparer, int index, int count)
			{
				throw new NotSupportedException();
			}

			public override void		Clear()
			{
				throw new NotSupportedException();
			}

			public override void		CopyTo(Array array)
			{
				smtpServerCollection.CopyTo(array);
			}
			public override void		CopyTo(Array array, int arrayIndex)
			{
				smtpServerCollection.CopyTo(array, arrayIndex);
			}
			public override void		CopyTo(Array array, int arrayIndex, int index, int count)
			{
				smtpServerCollection.CopyTo(array, arrayIndex, index, count);
			}

			/// <summary>
			/// Returns another view over the same inner collection, not a copy of its entries.
			/// </summary>
			public override object		Clone()
			{
				ReadOnlySmtpServerCollection collection = new ReadOnlySmtpServerCollection(smtpServerCollection);
				return collection;
			}
			public override object[]	ToArray()
			{
				return smtpServerCollection.ToArray();
			}
			public override Array		ToArray(Type type)
			{
				return smtpServerCollection.ToArray(type);
			}

			public override IEnumerator	GetEnumerator()
			{
				return smtpServerCollection.GetEnumerator();
			}
			public override IEnumerator	GetEnumerator(int index, int count)
			{
				return smtpServerCollection.GetEnumerator(index, count);
			}

			public override int			Count
			{
				get
				{
					return smtpServerCollection.Count;
				}
			}
			public override int			Capacity
			{
				get
				{
					return smtpServerCollection.capacity;
				}
			}
			/// <summary>
			/// Reports true whatever the inner collection says.
			/// </summary>
			public override bool		IsReadOnly
			{
				get
				{
					return true;
				}
			}
			public override bool		IsFixedSize
			{
				get
				{
					return smtpServerCollection.IsFixedSize;
				}
			}
			public override bool		IsSynchronized
			{
				get
				{
					return smtpServerCollection.IsSynchronized;
				}
			}
			public override object		SyncRoot
			{
				get
				{
					return smtpServerCollection.SyncRoot;
				}
			}
		}

		/// <summary>
		/// Allows reading and replacing entries by index, but throws NotSupportedException from
		/// every member that would change Count, including Clear.
		/// </summary>
		[Serializable]
		private sealed class FixedSizeSmtpServerCollection : SmtpServerCollection
		{
			private SmtpServerCollection smtpServerCollection;

			private FixedSizeSmtpServerCollection()
			{
			}
			internal FixedSizeSmtpServerCollection(SmtpServerCollection smtpServerCollection)
			{
				this.smtpServerCollection = smtpServerCollection;
			}

			public override SmtpServer this[int index]
			{
				get
				{
					return smtpServerCollection[index];
				}
				// Replacing an entry leaves Count unchanged, so the call is passed through.
				set
				{
					smtpServerCollection[index] = value;
				}
			}

			public override int			Add(SmtpServer item)
			{
				throw new NotSupportedException();
			}
			public override int			Add(string hostName)
			{
				throw new NotSupportedException();
			}
			public override int			Add(int port)
			{
				throw new NotSupportedException();
			}
			public override int			Add(string hostName, int port)
			{
				throw new NotSupportedException();
			}
			public override void		AddRange(SmtpServer[] items)
			{
				throw new NotSupportedException();
			}

			public override int			Remove(SmtpServer item)
			{
				throw new NotSupportedException();
			}
			public override void		RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public override void		Insert(int index, SmtpServer item)
			{
				throw new NotSupportedException();
			}
			public override void		InsertRange(int index, SmtpServer[] items)
			{
				throw new NotSupportedException();
			}

			public override bool		Contains(SmtpServer item)
			{
				return smtpServerCollection.Contains(item);
			}
			public override int			IndexOf(SmtpServer item)
			{
				return smtpServerCollection.IndexOf(item);
			}
			public override int			IndexOf(SmtpServer item, int startIndex)
			{
				return smtpServerCollection.IndexOf(item, startIndex);
			}
			public override int			IndexOf(SmtpServer item, int startIndex, int count)
			{
				return smtpServerCollection.IndexOf(item, startIndex, count);
			}
			public override int			LastIndexOf(SmtpServer item)
			{
				return smtpServerCollection.LastIndexOf(item);
			}
			public override int			LastIndexOf(SmtpServer item, int startIndex)
			{
				return smtpServerCollection.LastIndexOf(item, startIndex);
			}
			public override int			LastIndexOf(SmtpServer item, int startIndex, int count)
			{
				return smtpServerCollection.LastIndexOf(item, startIndex, count);
			}

			public override void		Reverse()
			{
				smtpServerCollection.Reverse();
			}
			public override void		Reverse(int index, int count)
			{
				smtpServerCollection.Reverse(index, count);
			}

			public override void		Sort()
			{
				smtpServerCollection.Sort();
			}
			public override void		Sort(IComparer comparer)
			{
				smtpServerCollection.Sort(comparer);
			}
			public override void		Sort(IComparer comparer, int index, int count)
			{
				smtpServerCollection.Sort(comparer, index, count);
			}

			public override void		Clear()
			{
				throw new NotSupportedException();
			}

			public override void		CopyTo(Array array)
			{
				smtpServerCollection.CopyTo(array);
			}
			public override void		CopyTo(Array array, int arrayIndex)
			{
				smtpServerCollection.CopyTo(array, arrayIndex);
			}
			public override void		CopyTo(Array array, int arrayIndex, int index, int count)
			{
				smtpServerCollection.CopyTo(array, arrayIndex, index, count);
			}

			/// <summary>
			/// As with the read-only view, cloning gives a second view over the same entries.
			/// </summary>
			public override object		Clone()
			{
				FixedSizeSmtpServerCollection collection = new FixedSizeSmtpServerCollection(smtpServerCollection);
				return collection;
			}
			public override object[]	ToArray()
			{
				return smtpServerCollection.ToArray();
			}
			public override Array		ToArray(Type type)
			{
				return smtpServerCollection.ToArray(type);
			}

			public override IEnumerator	GetEnumerator()
			{
				return smtpServerCollection.GetEnumerator();
			}
			public override IEnumerator	GetEnumerator(int index, int count)
			{
				return smtpServerCollection.GetEnumerator(index, count);
			}

			public override int			Count
			{
				get
				{
					return smtpServerCollection.Count;
				}
			}
			public override int			Capacity
			{
				get
				{
					return smtpServerCollection.capacity;
				}
			}
			public override bool		IsReadOnly
			{
				get
				{
					return smtpServerCollection.IsReadOnly;
				}
			}
			/// <summary>
			/// Always true. Read-only state still comes from the inner collection, so a fixed-size
			/// view of a read-only view stays read-only.
			/// </summary>
			public override bool		IsFixedSize
			{
				get
				{
					return true;
				}
			}
			public override bool		IsSynchronized
			{
				get
				{
					return smtpServerCollection.IsSynchronized;
				}
			}
			public override object		SyncRoot
			{
				get
				{
					return smtpServerCollection.SyncRoot;
				}
			}
		}

		/// <summary>
		/// Walks positions from startIndex up to endIndex, reading each entry through the
		/// collection's indexer. index runs one ahead of the entry that Current returns.
		/// </summary>
		[Serializable]
		private sealed class SmtpServerCollectionEnumerator : IEnumerator
		{
			private SmtpServerCollection smtpServerCollection;
			private int index;
			private int count;
			private int startIndex;
			private int endIndex;

			private SmtpServerCollectionEnumerator()
			{
			}
			/// <summary>
			/// Covers the entries present when the enumerator is made; entries added later lie
			/// beyond endIndex.
			/// </summary>
			internal SmtpServerCollectionEnumerator(SmtpServerCollection smtpServerCollection) : this(smtpServerCollection, 0, smtpServerCollection.size)
			{
			}
			internal SmtpServerCollectionEnumerator(SmtpServerCollection smtpServerCollection, int index, int count)
			{
				this.smtpServerCollection = smtpServerCollection;
				this.index = index;
				this.count = count;
				startIndex = this.index;
				endIndex = this.index + this.count;
			}

			/// <summary>
			/// Goes back to before the first entry, so the next MoveNext reaches it again.
			/// </summary>
			void			IEnumerator.Reset()
			{
				index = startIndex;
			}
			/// <summary>
			/// Compares first, then increments. With start 0 and count 2, the calls return true
			/// (index 1), then true (index 2), then false as index moves to 3, and false again on
			/// every later call.
			/// </summary>
			bool			IEnumerator.MoveNext()
			{
				if (index++ >= endIndex)
				{
					return false;
				}
				return true;
			}
			/// <summary>
			/// Reads entry index - 1, the one the last true MoveNext reached; before the first
			/// MoveNext on a range starting at 0 it asks for -1, and the indexer throws.
			/// </summary>
			object			IEnumerator.Current
			{
				get
				{
					return smtpServerCollection[index - 1];
				}
			}
		}
		
	}

	#endregion Internal Class

	#region Internal Class

	/// <summary>
	/// Wraps a TcpClient but talks to its Socket directly: Send writes raw bytes and Receive
	/// returns a single reply line without its CR LF. The parameterless constructor leaves socket
	/// unset until Connect is called.
	/// </summary>
	internal sealed class SmtpTcpClient
    {
		private TcpClient   tcpClient;
		private Socket		socket;
		/// <summary>
		/// Milliseconds of silence Receive allows before failing; starts at 0.
		/// </summary>
		private long		receiveTimeout;

		internal				SmtpTcpClient()
		{
			tcpClient				= new TcpClient();
		}
		internal				SmtpTcpClient(string hostName, int port)
		{
			tcpClient				= new TcpClient(hostName, port);
			// Reads TcpClient's Client property by reflection, with flags that find it whether it
			// is public or not, and keeps the Socket so Send and Receive can use it.
			socket					= tcpClient.GetType().GetProperty("Client", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty).GetValue(tcpClient, null) as Socket;
		}
		internal				SmtpTcpClient(IPEndPoint endPoint)
		{
			tcpClient				= new TcpClient(endPoint);
			socket					= tcpClient.GetType().GetProperty("Client", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty).GetValue(tcpClient, null) as Socket;
		}

		internal long			ReceiveTimeout
		{
			get
			{
				return receiveTimeout;
			}
			set
			{
				receiveTimeout			= value;
			}
		}

		internal void			Connect(string hostName, int port)
		{
			tcpClient.Connect(hostName, port);
			// The socket is fetched again after each Connect, so later calls use the connected
			// one.
			socket					= tcpClient.GetType().GetProperty("Client", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty).GetValue(tcpClient, null) as Socket;
		}
		internal void			Connect(IPEndPoint endPoint)
		{
			tcpClient.Connect(endPoint);
			socket					= tcpClient.GetType().GetProperty("Client", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty).GetValue(tcpClient, null) as Socket;
		}
		/// <summary>
		/// Closes the TcpClient, and with it the socket that Send and Receive use.
		/// </summary>
		internal void			Close()
		{
			tcpClient.Close();
		}

		/// <summary>
		/// Writes size bytes from buffer starting at offset, adding no framing; the caller supplies
		/// any CR LF.
		/// </summary>
		internal void			Send(byte[] buffer, int offset, int size)
		{
			socket.Send(buffer, offset, size, SocketFlags.None);
		}
		/// <summary>
		/// Polls the socket and returns the next line the server sends, decoded as ASCII and
		/// without its trailing CR LF. It throws SmtpClientException once ReceiveTimeout
		/// milliseconds pass with no bytes waiting, and the clock restarts after each batch of
		/// bytes is read.
		/// </summary>
		internal string         Receive()
		{
			bool						received;
			const byte					NEWLINE						= 0x0A;
			const byte					CARIAGERETURN				= 0x0D;
			// Polling interval in milliseconds while no data is waiting.
			const int					SLEEP_TIMEOUT				= 50;
			int							size;
			int							index;
			int							result;
			byte[]						buffer;
			long						lastDataTicks;
			long						position;
			string						data						= null;
			using (MemoryStream stream = new MemoryStream())
			{
				received				= false;
				// Reading one byte at a time lets the loop stop right after the LF, leaving any
				// later bytes in the socket for the next call.
				buffer					= new byte[1];
				lastDataTicks			= DateTime.Now.Ticks;
				while (true)
				{
					if (socket.Available > 0)
					{
						// Reads exactly as many bytes as were waiting at this moment; bytes that
						// arrive meanwhile are picked up on the next pass.
						size					= socket.Available;
						index					= -1;
						result					= -1;
						while (++index < size)
						{
							result					= socket.Receive(buffer, 0, 1, SocketFlags.None);
							if (result > 0)
							{
								// On LF, look back at the last stored byte. For 250 OK followed by
								// CR and LF, every byte through the CR is stored, the LF finds CR
								// last, the CR is cut off, and 250 OK is the result.
								if (buffer[buffer.GetLowerBound(0)] == NEWLINE)
								{
									// An LF that arrives first, or after anything other than CR,
									// is kept as ordinary data and reading goes on.
									if (stream.Length > 0)
									{
										position				= stream.Position;
										stream.Position			= stream.Length - 1;
										if (stream.ReadByte() == CARIAGERETURN)
										{
											stream.SetLength(stream.Length - 1);
											// The LF itself is never written to the stream.
											received				= true;
											break;
										}
										// Puts back the position the peek moved.
										stream.Seek(position, SeekOrigin.Begin);
									}
								}
								// Every byte is appended at the end, wherever the peek left the
								// position.
								stream.Seek(0, SeekOrigin.End);
								stream.Write(buffer, 0, result);
							}
						}
						if (received)
						{
							break;
						}
						// Any batch of data, even one without a line end, restarts the timeout.
						lastDataTicks			= DateTime.Now.Ticks;
					}
					else
					{
						// One tick is 100 ns, so milliseconds times 10000 gives ticks: a
						// ReceiveTimeout of 30000 allows 30 seconds of silence. With 0, the first
						// pass that finds no bytes waiting ends the loop.
						if (DateTime.Now.Ticks >= lastDataTicks + (receiveTimeout * 10000))
						{
							break;
						}
						Thread.Sleep(SLEEP_TIMEOUT);
					}
				}
				if (received == false)
				{
					// Any partial line read before the timeout is dropped along with the stream.
					throw new SmtpClientException("Receive timeout.");
				}
				// ASCII decoding turns any byte above 127 into a question mark.
				data					= Encoding.ASCII.GetString(stream.ToArray());
			}
			return data;
		}
	}

	#endregion Internal Class
}
