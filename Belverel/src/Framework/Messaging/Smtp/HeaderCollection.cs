#region Using Directives

using System;
using System.Collections;

#endregion

namespace Belverel.Framework.Messaging.Smtp
{
	///<summary>
	///	A collection that stores <see cref='Belverel.Framework.Messaging.Smtp.Header'/> objects.
	///</summary>
	///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>
	[Serializable]
	internal class HeaderCollection : ICollection, ICloneable
	{
		#region InnerClasses
		
		/// <summary>
		/// This wrapper holds the wrapped collection's SyncRoot around each call. For a plain
		/// HeaderCollection that root is the instance itself, so code that locks SyncRoot directly
		/// shares the same lock. The wrapper's own inherited array and fields are never used; every
		/// member forwards.
		/// </summary>
		[Serializable]
		private sealed class SyncHeaderCollection : HeaderCollection 
		{
            private HeaderCollection headerCollection;
            
			private SyncHeaderCollection() {}

			internal SyncHeaderCollection(HeaderCollection headerCollection)
			{
				this.headerCollection = headerCollection;
			}

			public override Header this[int index]
			{
				get
				{
					Header value;

					lock (headerCollection.SyncRoot)
					{
						value = headerCollection[index];
					}

					return value;
				}
				set
				{
					lock (headerCollection.SyncRoot)
					{
						headerCollection[index] = value;
					}
				}
			}

			public override int Add(Header item)
			{
				int rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.Add(item);
				}

				return rv;
			}

			public override int Add(string name, string value)
			{
				int rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.Add(name, value);
				}

				return rv;
			}

			public override void AddRange(Header[] items)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.AddRange(items);
				}
			}

			public override int Remove(Header item)
			{
				int rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.Remove(item);
				}

				return rv;
			}

			public override void RemoveAt(int index)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.RemoveAt(index);
				}
			}

			public override void Insert(int index, Header item)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.Insert(index, item);
				}
			}

			public override void InsertRange(int index, Header[] items)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.InsertRange(index, items);
				}
			}

			public override bool Contains(Header item)
			{
				bool rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.Contains(item);
				}

				return rv;
			}

			public override int IndexOf(Header item)
			{
				int rv;

				lock (headerCollection.SyncRoot)
				{
                    rv = headerCollection.IndexOf(item);
				}

				return rv;
			}

			public override int IndexOf(Header item, int startIndex)
			{
				int rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.IndexOf(item, startIndex);
				}

				return rv;
			}

			public override int IndexOf(Header item, int startIndex, int count)
			{
				int rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.IndexOf(item, startIndex, count);
				}

				return rv;
			}

			public override int LastIndexOf(Header item)
			{
				int rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.LastIndexOf(item);
				}

				return rv;
			}

			public override int LastIndexOf(Header item, int startIndex)
			{
				int rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.LastIndexOf(item, startIndex);
				}

				return rv;
			}

			public override int LastIndexOf(Header item, int startIndex, int count)
			{
				int rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.LastIndexOf(item, startIndex, count);
				}

				return rv;
			}

			public override void Reverse()
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.Reverse();
				}
			}

			public override void Reverse(int index, int count)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.Reverse(index, count);
				}
			}

			public override void Sort()
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.Sort();
				}
			}

			public override void Sort(IComparer comparer)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.Sort(comparer);
				}
			}

			public override void Sort(IComparer comparer, int index, int count)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.Sort(comparer, index, count);
				}
			}

			public override void Clear()
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.Clear();
				}
			}

			public override void CopyTo(Array array)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.CopyTo(array);
				}
			}

			public override void CopyTo(Array array, int arrayIndex)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.CopyTo(array, arrayIndex);
				}
			}

			public override void CopyTo(Array array, int arrayIndex, int index, int count)
			{
				lock (headerCollection.SyncRoot)
				{
					headerCollection.CopyTo(array, arrayIndex, index, count);
				}
			}

			public override object Clone()
			{
				object rv;

				lock (headerCollection.SyncRoot)
				{
					// This returns the wrapped collection's Clone, which is a plain,
					// unsynchronized copy.
					rv = headerCollection.Clone();
				}

				return rv;
			}

			public override object[] ToArray()
			{
				object[] rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.ToArray();
				}

				return rv;
			}

			public override Array ToArray(Type type)
			{
				Array rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.ToArray(type);
				}

				return rv;
			}

			public override IEnumerator GetEnumerator()
			{
				IEnumerator rv;

				lock (headerCollection.SyncRoot)
				{
					// The lock covers only creating the enumerator, and iteration then reads the
					// collection unlocked. Callers that need a consistent walk must hold SyncRoot
					// for the whole loop.
					rv = headerCollection.GetEnumerator();
				}

				return rv;
			}

			public override IEnumerator GetEnumerator(int index, int count)
			{
				IEnumerator rv;

				lock (headerCollection.SyncRoot)
				{
					rv = headerCollection.GetEnumerator(index, count);
				}

				return rv;
			}

			public override int Count
			{
				get
				{
					int rv;

					lock (headerCollection.SyncRoot)
					{
						rv = headerCollection.Count;
					}

					return rv;
				}
			}

			public override int Capacity
			{
				get
				{
					int rv;

					lock (headerCollection.SyncRoot)
					{
						rv = headerCollection.capacity;
					}

					return rv;
				}
			}

			public override bool IsReadOnly
			{
				get
				{
					return headerCollection.IsReadOnly;
				}
			}

			public override bool IsFixedSize
			{
				get
				{
					return headerCollection.IsFixedSize;
				}
			}

			public override bool IsSynchronized
			{
				get
				{
					// This reports true whatever the wrapped collection reports, since data access
					// through this wrapper takes the lock. IsReadOnly and IsFixedSize above only
					// forward flags and are not locked.
					return true;
				}
			}

			public override object SyncRoot
			{
				get
				{
					return headerCollection.SyncRoot;
				}
			}
		}

		/// <summary>
		/// Calls that add, remove, clear, replace by index, reverse or sort throw
		/// NotSupportedException. Changes made through the original reference stay visible here.
		/// </summary>
		[Serializable]
		private sealed class ReadOnlyHeaderCollection : HeaderCollection 
		{
            private HeaderCollection headerCollection;

			private ReadOnlyHeaderCollection() {}

			internal ReadOnlyHeaderCollection(HeaderCollection headerCollection)
			{
				this.headerCollection = headerCollection;
			}

			public override Header this[int index]
			{
				get
				{
					return headerCollection[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public override int Add(Header item)
			{
				throw new NotSupportedException();
			}

			public override int Add(string name, string value)
			{
				throw new NotSupportedException();
			}

			public override void AddRange(Header[] items)
			{
				throw new NotSupportedException();
			}

			public override int Remove(Header item)
			{
				throw new NotSupportedException();
			}

			public override void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public override void Insert(int index, Header item)
			{
				throw new NotSupportedException();
			}

			public override void InsertRange(int index, Header[] items)
			{
				throw new NotSupportedException();
			}

			public override bool Contains(Header item)
			{
				return headerCollection.Contains(item);
			}

			public override int IndexOf(Header item)
			{
				return headerCollection.IndexOf(item);
			}

			public override int IndexOf(Header item, int startIndex)
			{
				return headerCollection.IndexOf(item, startIndex);
			}

			public override int IndexOf(Header item, int startIndex, int count)
			{
				return headerCollection.IndexOf(item, startIndex, count);
			}

			public override int LastIndexOf(Header item)
			{
				return headerCollection.LastIndexOf(item);
			}

			public override int LastIndexOf(Header item, int startIndex)
			{
				return headerCollection.LastIndexOf(item, startIndex);
			}

			public override int LastIndexOf(Header item, int startIndex, int count)
			{
				return headerCollection.LastIndexOf(item, startIndex, count);
			}

			public override void Reverse()
			{
				throw new NotSupportedException();
			}

			public override void Reverse(int index, int count)
			{
				throw new NotSupportedException();
			}

			public override void Sort()
			{
				throw new NotSupportedException();
			}

			public override void Sort(IComparer comparer)
			{
				throw new NotSupportedException();
			}

			public override void Sort(IComparer comparer, int index, int count)
			{
				throw new NotSupportedException();
			}

			public override void Clear()
			{
				throw new NotSupportedException();
			}

			public override void CopyTo(Array array)
			{
				headerCollection.CopyTo(array);
			}

			public override void CopyTo(Array array, int arrayIndex)
			{
				headerCollection.CopyTo(array, arrayIndex);
			}

			public override void CopyTo(Array array, int arrayIndex, int index, int count)
			{
                headerCollection.CopyTo(array, arrayIndex, index, count);
			}

			public override object Clone()
			{
                // This returns another wrapper over the same collection, not a copy of its
                // elements.
                ReadOnlyHeaderCollection rv = new ReadOnlyHeaderCollection(headerCollection);

				return rv;
			}

			public override object[] ToArray()
			{
				return headerCollection.ToArray();
			}

			public override Array ToArray(Type type)
			{
                return headerCollection.ToArray(type);
			}

			public override IEnumerator GetEnumerator()
			{
				return headerCollection.GetEnumerator();
			}

			public override IEnumerator GetEnumerator(int index, int count)
			{
                return headerCollection.GetEnumerator(index, count);
			}

			public override int Count
			{
				get
				{
					return headerCollection.Count;
				}
			}

			public override int Capacity
			{
				get
				{
                    return headerCollection.capacity;
				}
			}

			public override bool IsReadOnly
			{
				get
				{
					return true;
				}
			}

			public override bool IsFixedSize
			{
				get
				{
					return headerCollection.IsFixedSize;
				}
			}

			public override bool IsSynchronized
			{
				get
				{
					// No locking is added here; the wrapper reports the wrapped collection's flag.
					return headerCollection.IsSynchronized;
				}
			}

			public override object SyncRoot
			{
				get
				{
					return headerCollection.SyncRoot;
				}
			}
		}

		/// <summary>
		/// Count cannot change through this wrapper, because add, insert, remove and clear throw.
		/// Elements may still be replaced by index and reordered.
		/// </summary>
		[Serializable]
		private sealed class FixedSizeHeaderCollection : HeaderCollection 
		{
            private HeaderCollection headerCollection;

			private FixedSizeHeaderCollection() {}

			internal FixedSizeHeaderCollection(HeaderCollection headerCollection)
			{
				this.headerCollection = headerCollection;
			}

			public override Header this[int index]
			{
				get
				{
					return headerCollection[index];
				}
				set
				{
                    // Replacement by index is allowed because it leaves Count unchanged.
                    headerCollection[index] = value;
				}
			}

			public override int Add(Header item)
			{
				throw new NotSupportedException();
			}

			public override int Add(string name, string value)
			{
				throw new NotSupportedException();
			}

			public override void AddRange(Header[] items)
			{
				throw new NotSupportedException();
			}

			public override int Remove(Header item)
			{
				throw new NotSupportedException();
			}

			public override void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public override void Insert(int index, Header item)
			{
				throw new NotSupportedException();
			}

			public override void InsertRange(int index, Header[] items)
			{
				throw new NotSupportedException();
			}

			public override bool Contains(Header item)
			{
				return headerCollection.Contains(item);
			}

			public override int IndexOf(Header item)
			{
				return headerCollection.IndexOf(item);
			}

			public override int IndexOf(Header item, int startIndex)
			{
				return headerCollection.IndexOf(item, startIndex);
			}

			public override int IndexOf(Header item, int startIndex, int count)
			{
				return headerCollection.IndexOf(item, startIndex, count);
			}

			public override int LastIndexOf(Header item)
			{
				return headerCollection.LastIndexOf(item);
			}

			public override int LastIndexOf(Header item, int startIndex)
			{
				return headerCollection.LastIndexOf(item, startIndex);
			}

			public override int LastIndexOf(Header item, int startIndex, int count)
			{
				return headerCollection.LastIndexOf(item, startIndex, count);
			}

			public override void Reverse()
			{
				headerCollection.Reverse();
			}

			public override void Reverse(int index, int count)
			{
				headerCollection.Reverse(index, count);
			}

			public override void Sort()
			{
				headerCollection.Sort();
			}

			public override void Sort(IComparer comparer)
			{
				headerCollection.Sort(comparer);
			}

			public override void Sort(IComparer comparer, int index, int count)
			{
				headerCollection.Sort(comparer, index, count);
			}

			public override void Clear()
			{
				throw new NotSupportedException();
			}

			public override void CopyTo(Array array)
			{
				headerCollection.CopyTo(array);
			}

			public override void CopyTo(Array array, int arrayIndex)
			{
				headerCollection.CopyTo(array, arrayIndex);
			}

			public override void CopyTo(Array array, int arrayIndex, int index, int count)
			{
				headerCollection.CopyTo(array, arrayIndex, index, count);
			}

			public override object Clone()
			{
				// The clone wraps the same collection, so the clone and the original see each
				// other's writes.
				FixedSizeHeaderCollection rv = new FixedSizeHeaderCollection(headerCollection);

				return rv;
			}

			public override object[] ToArray()
			{
				return headerCollection.ToArray();
			}

			public override Array ToArray(Type type)
			{
				return headerCollection.ToArray(type);
			}
			
			public override IEnumerator GetEnumerator()
			{
				return headerCollection.GetEnumerator();
			}

			public override IEnumerator GetEnumerator(int index, int count)
			{
				return headerCollection.GetEnumerator(index, count);
			}

			public override int Count
			{
				get
				{
					return headerCollection.Count;
				}
			}

			public override int Capacity
			{
                get
				{
					return headerCollection.capacity;
				}
			}

			public override bool IsReadOnly
			{
				get
				{
					return headerCollection.IsReadOnly;
				}
			}

			public override bool IsFixedSize
			{
				get
				{
					return true;
				}
			}

			public override bool IsSynchronized
			{
				get
				{
					return headerCollection.IsSynchronized;
				}
			}

			public override object SyncRoot
			{
				get
				{
					return headerCollection.SyncRoot;
				}
			}
		}

		[Serializable]
		private sealed class HeaderCollectionEnumerator : IEnumerator 
		{
			private HeaderCollection headerCollection;
			private int index;
			private int count;
			private int startIndex;
			private int endIndex;
			
			private HeaderCollectionEnumerator() {}

			internal HeaderCollectionEnumerator(HeaderCollection headerCollection)
				: this(headerCollection, 0, headerCollection.size)
			{

			}

			internal HeaderCollectionEnumerator(HeaderCollection headerCollection, 
				int index, int count)
			{
				this.headerCollection = headerCollection;

				this.index = index;
				this.count = count;

				this.startIndex = this.index;
				// The end is fixed here from the count given at creation, so items added
				// afterwards are not visited.
				this.endIndex = this.index + this.count;
			}

			void IEnumerator.Reset()
			{
				// Reset returns to the start of the range, not to element 0.
				index = startIndex;
			}

			bool IEnumerator.MoveNext()
			{
				// The index advances before the check, so after a true result it sits one past the
				// element to read. Current compensates with index - 1. Example: a range starting
				// at 2 with count 3 yields elements 2, 3 and 4, then false.
				if(index++ >= endIndex)
				{
					return false;
				}

				return true;
			}

			object IEnumerator.Current
			{
				get
				{
					// This reads through the indexer, so bounds are checked against the live size.
					// With a start of 0, reading Current before the first MoveNext asks for index
					// -1 and throws ArgumentOutOfRangeException. Reading after the collection
					// shrank below the position throws the same way. There is no change tracking,
					// so other edits made during enumeration go unnoticed.
					return headerCollection[index - 1];
				}
			}
		}

		#endregion InnerClasses

		#region Fields

		private Header[] items;
		private int size;
		private int capacity;

		#endregion Fields

		#region Constructors

		///<summary>
		///	Initializes a new instance of the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> class.
		///</summary>
		///<remarks>
		///	The default initial capacity for an empty HeaderCollection is 10.
		///</remarks>
		public HeaderCollection() : this(10){}
			
		///<summary>
		///	Initializes a new instance of the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> class with 
		///	the specified initial capacity.
		///</summary>
		///<param name="capacity">
		///	The number of items that the new HeaderCollection is initially capable of storing.
		///</param>
		///<exception cref="ArgumentOutOfRangeException">
		///	capacity is less than or equal to zero.
		///</exception>
		public HeaderCollection(int capacity) 
		{
			// Zero and negative values are rejected because capacity is also the growth step. With
			// a step of zero, a full array would be reallocated at the same length, and the store
			// in Add would then index past its end.
			if (capacity <= 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			this.capacity = capacity;
			this.items = new Header[this.capacity];
			this.size = 0;
		}
        
		///<summary>
		///	Initializes a new instance of the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> class.
		///</summary>
		///<param name="items">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> whose elements are copied to the new collection.
		///</param>
		///<exception cref="NullReferenceException">
		///	<i>items</i> is a null reference (<b>Nothing</b> in Visual Basic).
		///</exception>
        public HeaderCollection(HeaderCollection items)
			: this(items.capacity)
		{
			// Elements are copied one by one through Add, and the source's growth step becomes
			// this collection's initial array length. A null source fails on items.capacity with
			// NullReferenceException before any array is allocated.
			foreach (Header item in items)
			{
				Add(item);
			}
		}

		#endregion Constructors

		#region Methods

		///<summary>
		///	Adds a <see cref="Header"/> to the end of the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="item">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to be added to the end of the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</param>
		///<returns>
		///	The index at which the <paramref name="item"/> has been added.
		///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.AddRange'/>
		public virtual int Add(Header item) 
		{
			int rv;
			
			// The capacity value is the growth step, not a limit. Each time the array fills, it
			// grows by that many slots, so growth is linear. With the default of 10, the 11th Add
			// copies into a 20-slot array and the 21st into a 30-slot one.
			if (size == items.Length)
			{
				Header[] destinationArray = new Header[items.Length + capacity];

				Array.Copy(items, 0, destinationArray, 0, size);

				this.items = destinationArray;
			}
			
			// Slots from size up to items.Length are spare. The other members treat size as the
			// only count.
			items[size] = item;
            rv = (size++);

			return rv;
		}

		///<summary>
		///	Adds a <see cref="Header"/> with the specified name 
		///	and value to the end of the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="name">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/>.<see cref='Belverel.Framework.Messaging.Smtp.Header.Name'/>.
		///</param>
		///<param name="value">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/>.<see cref='Belverel.Framework.Messaging.Smtp.Header.Value'/>.
		///</param>
		///<returns>
		///	The index at which the new element has been added.
		///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.AddRange'/>
		public virtual int Add(string name,
			string value)
		{
			return Add(new Header(name, value));
		}
		
		///<summary>
		///	Copies the elements of the specified <see cref="Header"/> array to the end 
		///	of the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="items">
		///	The array whose elements are to be added to the end of the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</param>
        ///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Add'/>
		public virtual void AddRange(Header[] items) 
		{
			// Each element goes through Add, so growth can happen more than once. Adding 25 items
			// to an empty default collection reallocates at the 11th and the 21st. A null array
			// throws NullReferenceException before anything is added.
			foreach (Header item in items)
			{
				Add(item);
			}
		}
		
		///<summary>
		///	Removes the specified <see cref='Belverel.Framework.Messaging.Smtp.Header'/> from the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="item">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to be removed from the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.  
		///	The value can be a null reference (<b>Nothing</b> in Visual Basic).
		///</param>
		///<returns>
		///	The index from which the item was removed.
		///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.RemoveAt'/>
		public virtual int Remove(Header item)
		{
			// Array.IndexOf compares with Equals. The first match is removed and its former index
			// returned; if nothing matches, -1 is returned and nothing changes.
			int rv = IndexOf(item);

			if (rv != -1)
			{
				RemoveAt(rv);
				
				return rv;
			}
			
			return -1;
		}

		///<summary>
		///	Removes the <see cref='Belverel.Framework.Messaging.Smtp.Header'/> element at the specified index of the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="index">
		///	The index of the <see cref='Belverel.Framework.Messaging.Smtp.Header'/> element to be removed.
		///</param>
		///<exception cref="ArgumentOutOfRangeException">
		///	<i>index</i> is less than zero.
		///	-or-
		///	<i>index</i> is equal to or greater than <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Count'/>.
		///</exception>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Remove'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		public virtual void RemoveAt(int index) 
		{
			if ((index < 0) ||
                (index >= size))
			{
				throw new ArgumentOutOfRangeException();
			}

			// The decrement happens inside the condition, so from here on size is the new count.
			// Removing the last element skips the shift. Otherwise every later element moves down
			// one slot. Example: with size 5 and index 1, size becomes 4 and slots 2..4 are copied
			// into 1..3.
			if (index < (size = size - 1))
	        {
		        Array.Copy(items, index + 1, items, index, size - index);
			}

	        // After a removal the backing array is trimmed to exactly Count, so the next Add or
	        // Insert always reallocates. Removing the only element leaves a zero-length array,
	        // which Add then grows by capacity.
	        Header[] newItems = new Header[size];

	        Array.Copy(items, 0, newItems, 0, size);

			items = newItems;
		}

		///<summary>
		///	Inserts an element into the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> at the specified index.
		///</summary>
        ///<param name="index">The zero-based index at which <i>value</i> should be inserted.</param>
		///<param name="item">The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to insert.</param>
		///<exception cref="ArgumentOutOfRangeException">
		///	<i>index</i> is less than zero.
		///	-or-
		///	<i>index</i> is equal to or greater than <see cref="Belverel.Framework.Messaging.Smtp.HeaderCollection.Count"/>.
		///</exception>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.InsertRange'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		public virtual void Insert(int index, Header item)
		{
            // The index must address an existing element, so Insert cannot append. On an empty
            // collection every call throws, and adding at the end has to go through Add.
            if ((index < 0) ||
                (index >= size))
			{
				throw new ArgumentOutOfRangeException();
			}

			if (size == items.Length)
			{
				// Growth works the same way as in Add, one step of capacity slots at a time.
				Header[] destinationArray = new Header[items.Length + capacity];

				Array.Copy(items, 0, destinationArray, 0, size);

				this.items = destinationArray;
			}

            if (index < size)
			{
                Array.Copy(items, index, items, index + 1, size - index);
			}

			items[index] = item;
			size++;
		}

		///<summary>
		///	Inserts the elements of a <see cref='Belverel.Framework.Messaging.Smtp.Header'/> array into the 
		///	<see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> at the specified index.
		///</summary>
        ///<param name="index">The zero-based index at which the first new element should be inserted.</param>
		///<param name="items">The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> array whose elements are to be inserted into the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.</param>
		///<exception cref="ArgumentOutOfRangeException">
		///	<i>index</i> is less than zero.
		///	-or-
		///	<i>index</i> is equal to or greater than <see cref="Belverel.Framework.Messaging.Smtp.HeaderCollection.Count"/>.
		///</exception>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Insert'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		public virtual void InsertRange(int index, Header[] items)
		{
			foreach (Header item in items)
			{
                // The post-increment puts each new item right after the previous one, so the
                // source order is kept. Inserting [A, B] at 1 into [X, Y] gives [X, A, B, Y]. Only
                // the first index has to be valid: each insert raises Count by one, so the next
                // index stays in range.
                Insert(index++, item);
			}
		}

		///<summary>
		///	Determines whether an element is in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="item">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to check for.
		///</param>
		///<returns>
		///	<b>true</b> if <paramref name="item"/> is found in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>; otherwise, <b>false</b>.
		///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		///<seealso cref="object.Equals(object, object)"/>
		public virtual bool Contains(Header item)
		{
			bool rv = (IndexOf(item) != -1);

			return rv;
		}
		
		///<summary>
		///	Searches for the specified <see cref='Belverel.Framework.Messaging.Smtp.Header'/> and returns the zero-based index of 
		///	the first occurrence within the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="item">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to locate in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.  
		///	The value can be a null reference (<b>Nothing</b> in Visual Basic).
		///</param>
		///<returns>
		///	The zero-based index of the first occurrence of <i>item</i> within the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>, if found; otherwise, -1.
		///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Contains'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		///<seealso cref="object.Equals(object, object)"/>
		public virtual int IndexOf(Header item)
		{
            return IndexOf(item, 0, size);
		}
		
		///<summary>
		///	Searches for the specified <see cref='Belverel.Framework.Messaging.Smtp.Header'/> and returns the zero-based index of 
		///	the first occurrence within the range of elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>
		///	that extends from the specified index to the last element.
		///</summary>
		///<param name="item">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to locate in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.  
		///	The value can be a null reference (<b>Nothing</b> in Visual Basic).
		///</param>
        ///<param name="startIndex">The zero-based starting index of the search.</param>
		///<returns>
		///	The zero-based index of the first occurrence of <i>item</i> within the range of 
		///	elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> that extends from <i>startIndex</i> to the last element, 
        ///	if found; otherwise, -1.
		///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Contains'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		///<seealso cref="object.Equals(object, object)"/>
		public virtual int IndexOf(Header item,
			int startIndex)
		{
            return IndexOf(item, startIndex, size - startIndex);
		}
		
		///<summary>
		///	Searches for the specified <see cref='Belverel.Framework.Messaging.Smtp.Header'/> and returns the zero-based index of 
		///	the first occurrence within the range of elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>	that  
        ///	starts at the specified index and contains the specified number of elements.
		///</summary>
		///<param name="item">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to locate in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>. 
		///	The value can be a null reference (<b>Nothing</b> in Visual Basic).
		///</param>
        ///<param name="startIndex">The zero-based starting index of the search.</param>
        ///<param name="count">The number of elements in the section to search.</param>
		///<returns>
        ///	The zero-based index of the first occurrence of <i>item</i> within the range  
        ///	of elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> that starts at <i>startIndex</i> and contains the number of elements specified in <i>count</i>, 
        ///	if found; otherwise, -1.
        ///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Contains'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		///<seealso cref="object.Equals(object, object)"/>
		public virtual int IndexOf(Header item,
			int startIndex,
			int count)
		{
            return Array.IndexOf(items, item, startIndex, count);
		}
		
		///<summary>
		///	Searches for the specified <see cref='Belverel.Framework.Messaging.Smtp.Header'/> and returns the zero-based index of 
		///	the last occurrence within the entire <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="item">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to locate in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>. 
		///	The value can be a null reference (<b>Nothing</b> in Visual Basic).
		///</param>
		///<returns>
		///	The zero-based index of the last occurrence of <i>item</i> within the entire the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>, 
		///	if found; otherwise, -1.
		///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Contains'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		///<seealso cref="object.Equals(object, object)"/>
		public virtual int LastIndexOf(Header item)
		{
			return (size == 0) ? -1 : LastIndexOf(item, size - 1, size);
		}
		
		///<summary>
		///	Searches for the specified <see cref='Belverel.Framework.Messaging.Smtp.Header'/> and returns the zero-based index of 
		///	the last occurrence within the range of elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>
		///   that extends from the first element to the specified index.
		///</summary>
		///<param name="item">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to locate in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.  
		///	The value can be a null reference (<b>Nothing</b> in Visual Basic).
		///</param>
        ///<param name="startIndex">The zero-based starting index of the backward search.</param>
		///<returns>
		///	The zero-based index of the last occurrence of <i>item</i> within the range of 
		///	elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> that extends from the first element to <i>startIndex</i>, 
		///	if found; otherwise, -1.
		///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Contains'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		///<seealso cref="object.Equals(object, object)"/>
		public virtual int LastIndexOf(Header item,
			int startIndex)
		{
            return LastIndexOf(item, startIndex, startIndex + 1);
		}
		
		///<summary>
		///	Searches for the specified <see cref='Belverel.Framework.Messaging.Smtp.Header'/> and returns the zero-based index of 
		///	the last occurrence within the range of elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>
		///	that contains the specified number of elements and ends at the specified index.
		///</summary>
		///<param name="item">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.Header'/> to locate in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.  
		///	The value can be a null reference (<b>Nothing</b> in Visual Basic).
		///</param>
        ///<param name="startIndex">The zero-based starting index of the backward search.</param>
        ///<param name="count">The number of elements in the section to search.</param>
		///<returns>
		///	The zero-based index of the last occurrence of <i>item</i> within the range of 
		///	elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> that contains <i>count</i> number of elements, and
		///	ends at <i>startIndex</i>, if found; otherwise, -1.
		///</returns>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.LastIndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Contains'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.IndexOf(Header, int, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.Header'/>
		///<seealso cref="object.Equals(object, object)"/>
		public virtual int LastIndexOf(Header item,
			int startIndex,
			int count)
		{
            return Array.LastIndexOf(items, item, startIndex, count);
		}

		///<summary>
		///	Reverses the order of the elements in the entire <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Reverse(int, int)'/>
		public virtual void Reverse()
		{
			Reverse(0, size);
		}

		///<summary>
		///	Reverses the order of the elements in the specified range.
		///</summary>
        ///<param name="index">The zero-based starting index of the range to reverse.</param>
        ///<param name="count">The number of elements in the range to reverse.</param>
		///<exception cref="ArgumentOutOfRangeException">
		///	<i>index</i> is less than zero.
		///	-or-
		///	<i>count</i> is less than zero.
		///</exception>
		///<exception cref="ArgumentException">
		///	<i>index</i> and <i>count</i> do not denote a valid range of elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</exception>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Reverse()'/>
		public virtual void Reverse(int index, int count)
		{
            Array.Reverse(items, index, count);
		}

		///<summary>
		///	Sorts the elements in the entire <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		public virtual void Sort()
		{
			// Comparer.Default compares through IComparable, so elements that do not implement it
			// make the sort throw InvalidOperationException.
			Sort(Comparer.Default, 0, size);
		}
		
		///<summary>
        ///	Sorts the elements in the entire <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> using the <see cref='IComparer'/>.
		///</summary>
        ///<param name="comparer">
		///	The <see cref='IComparer'/> implementation to use when comparing 
		///	elements.
		///	-or-
		///	<b>null</b> to use the <see cref='IComparable'/> implementation of each element.
        ///</param>
		public virtual void Sort(IComparer comparer)
		{
			Sort(comparer, 0, size);
		}
		
		///<summary>
        ///	Sorts the elements in the entire <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> using the 
        ///	<see cref='IComparer'/> implementation.
		///</summary>
        ///<param name="comparer">
		///	The <see cref='IComparer'/> implementation to use when comparing 
		///	elements.
		///	-or-
		///	<b>null</b> to use the <see cref='IComparable'/> implementation of each element.
		///</param>
        ///<param name="index">The zero-based starting index of the range to sort.</param>
        ///<param name="count">The number of elements in the range to sort.</param>
		///<exception cref="ArgumentOutOfRangeException">
		///	<i>index</i> is less than zero.
		///	-or-
		///	<i>index</i> is equal to or greater than <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Count'/>.
		///	-or-
		///	<i>count</i> is less than zero.
		///</exception>
		///<exception cref="ArgumentException">
		///	<i>index</i> and <i>count</i> do not specify a valid range in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> 
		///	(that is, <i>index</i> + <i>count</i> &gt; <see cref="Belverel.Framework.Messaging.Smtp.HeaderCollection.Count"/>).
		///	-or-
		///	The implementation of <i>comparer</i> caused an error during the sort.  For example, <i>comparer</i> might not return 0 when comparing an item with itself
        ///	</exception>
        ///	<exception cref="InvalidOperationException">
		///	<i>comparer</i> is a null reference, and one or more elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> do not implement the <see cref="IComparable"/> interface.
		///</exception>
		public virtual void Sort(IComparer comparer,
			int index,
			int count)
		{
            if ((index < 0) ||
                (index > size) ||
			    (count < 0))
			{
				throw new ArgumentOutOfRangeException();
			}

			if ((size - index) < count)
			{
				throw new ArgumentException();
			}

			Array.Sort(items, index, count, comparer);
		}
		
		///<summary>
		///	Removes all elements from the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		public virtual void Clear()
		{
            // Only the used slots are nulled, so their headers can be collected. The array keeps
            // its length, so later Adds reuse it without reallocating.
            Array.Clear(items, 0, size);
			this.size = 0;
		}

		///<summary>
        ///	Copies the entire <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> to a one-dimensional <see cref='Array'/>.
		///</summary>
		///<param name="array">
		///	The one-dimensional <see cref='Array'/> that is the destination of the elements copied 
		///	from <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>. The <see cref='Array'/> must have zero-based indexing.
		///</param>
		///<exception cref="ArgumentNullException">
		///	<i>array</i> is a null reference (<b>Nothing</b> in Visual Basic).
		///</exception>
		///<exception cref="ArgumentException">
		///	<i>array</i> is multidimensional.
		///	-or-
		///	The number of elements in the source <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> is greater than the number of elements that the <i>array</i> can contain.
		///</exception>
		///<exception cref="InvalidCastException">
		///	The type of the source <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> cannot be cast automatically to the type of the destination <i>array</i>.
		///</exception>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.CopyTo(Array, int)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.CopyTo(Array, int, int, int)'/>
		public virtual void CopyTo(Array array)
		{
			CopyTo(array, 0, 0, size);
		}
		
		///<summary>
        ///	Copies the entire <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> to a one-dimensional <see cref='Array'/>, starting at the specified index of the target array.
		///</summary>
		///<param name="array">
		///	The one-dimensional <see cref='Array'/> that is the destination of the elements copied 
		///	from <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>. The <see cref='Array'/> must have zero-based indexing.
		///</param>
        ///<param name="arrayIndex">The zero-based index in <i>array</i> at which copying begins.</param>
		///<exception cref="ArgumentNullException">
		///	<i>array</i> is a null reference (<b>Nothing</b> in Visual Basic).
		///</exception>
		///<exception cref="ArgumentOutOfRangeException">
		///	<i>arrayIndex</i> is less than zero.
		///</exception>
        ///<exception cref="ArgumentException">
		///	<i>array</i> is multidimensional.
		///	-or-
		///	The number of elements in the source <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> is greater than the available space from <i>arrayIndex</i> to the end of the destination <i>array</i>.
		///</exception>
        ///<exception cref="InvalidCastException">
		///	The type of the source <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> cannot be cast automatically to the type of the destination <i>array</i>.
		///</exception>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.CopyTo(Array)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.CopyTo(Array, int, int, int)'/>
		public virtual void CopyTo(Array array,
			int arrayIndex)
		{
			CopyTo(array, arrayIndex, 0, size);
		}
		
		///<summary>
		///	Copies a range of elements from the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> to a one-dimensional <see cref='Array'/>, starting at the specified index of the target array.
		///</summary>
		///<param name="array">
		///	The one-dimensional <see cref='Array'/> that is the destination of the elements copied 
        ///	from <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>. The <see cref='Array'/> must have zero-based indexing.
		///</param>
        ///<param name="arrayIndex">The zero-based index in <i>array</i> at which copying begins.</param>
        ///<param name="index">The zero-based starting index of the range elements to copy.</param>
        ///<param name="count">The number of elements to copy.</param>
		///<exception cref="ArgumentNullException">
		///	<i>array</i> is a null reference (<b>Nothing</b> in Visual Basic).
		///</exception>
		///<exception cref="ArgumentOutOfRangeException">
		///	<i>arrayIndex</i> is less than zero.
		///	-or-
		///	<i>index</i> is less than zero.
		///	-or-
		///	<i>count</i> is less than zero.
		///</exception>
        ///<exception cref="ArgumentException">
		///	<i>array</i> is multidimensional.
		///	-or-
		///	The number of elements from <i>index</i> to the end of the source <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> is greater than the available space from <i>arrayIndex</i> to the end of the destination <i>array</i>.
		///	-or-
		///	<i>index</i> and <i>count</i> do not denote a valid range in <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</exception>
        ///<exception cref="InvalidCastException">
		///	The type of the source <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> cannot be cast automatically to the type of the destination <i>array</i>.
		///</exception>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.CopyTo(Array)'/>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.CopyTo(Array, int)'/>
		public virtual void CopyTo(Array array,
			int arrayIndex,
			int index,
			int count)
		{
			// Only the source range is checked here. A null or multidimensional target, negative
			// arguments, or too little room after arrayIndex are rejected by Array.Copy.
			if ((size - index) < count)
			{
				throw new ArgumentException();
			}

			Array.Copy(items, index, array, arrayIndex, count);
		}
		
		///<summary>
		///	Creates a shallow copy of the <see cref="HeaderCollection"/>.
		///</summary>
		///<returns>
		///	A shallow copy of the <see cref="HeaderCollection"/>.
		///</returns>
		public virtual object Clone()
		{
            // The 10-slot array from the default constructor is discarded. The copy gets the same
            // array length and growth step as this collection. The Header objects themselves are
            // shared, not copied.
            HeaderCollection newCollection = new HeaderCollection();

			newCollection.size = this.size;
            newCollection.capacity = this.capacity;
            newCollection.items = new Header[items.Length];

            Array.Copy(items, 0, newCollection.items, 0, size);

            return newCollection;
		}

		///<summary>
		///	Copies the elements of the <see cref="HeaderCollection"/> to a new object array.
		///</summary>
		///<returns>
		///	An object array containing copies of the elements of the <see cref="HeaderCollection"/>.
		///</returns>
		public virtual object[] ToArray() 
		{
            // The result has exactly Count elements; spare slots are left out.
            object[] destinationArray = new object[size];

            Array.Copy(items, 0, destinationArray, 0, size);

            return destinationArray;
		}
		
		///<summary>
		///	Copies the elements of the <see cref="HeaderCollection"/> to a new <see cref="Array"/> of
		///	the specified <see cref="Type"/> array.
		///</summary>
		///<param name="type">
		///	The <see cref="Type"/> of <see cref="Array"/> to create 
		///	and copy the elements of the <see cref="HeaderCollection"/> to.
		///</param>
		///<returns>
		///	An <see cref="Array"/> of the specified <see cref="Type"/> array containing copies of
		///	the elements of the <see cref="HeaderCollection"/>.
		///</returns>
		public virtual Array ToArray(Type type)
		{
			// The type must be one that Header elements can be stored as, such as Header, a base
			// type or object; otherwise Array.Copy throws. A Count of zero gives an empty array.
			Array destinationArray = Array.CreateInstance(type, size);

			Array.Copy(items, 0, destinationArray, 0, size);

			return destinationArray;  
		}

		///<summary>
		///	Returns an enumerator that iterates through the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<returns>
		///	An <see cref='IEnumerator'/> for the entire <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</returns>
		///<seealso cref='System.Collections.IEnumerator'/>
		public virtual IEnumerator GetEnumerator()
		{
            HeaderCollectionEnumerator enumerator = 
                new HeaderCollectionEnumerator(this);

			return enumerator;
		}

		///<summary>
        ///	Returns an enumerator that iterates through a range of elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
        ///<param name="index">The zero-based starting index of the range that the enumerator will iterate through.</param>
        ///<param name="count">The number of elements that the enumerator will iterate through.</param>
		///<returns>
        ///	An <see cref='IEnumerator'/> for the specified range of elements in the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</returns>
		///<seealso cref="System.Collections.IEnumerator"/>
		public virtual IEnumerator GetEnumerator(int index, int count)
		{
            // Index and count are not checked here. Positions outside the collection surface as
            // ArgumentOutOfRangeException from Current. A negative count makes the first MoveNext
            // return false.
            HeaderCollectionEnumerator enumerator =
                new HeaderCollectionEnumerator(this, index, count);

			return enumerator;
		}

		///<summary>
		///	Creates a synchronized (thread-safe) wrapper for the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<returns>
        ///	A synchronized (thread-safe) wrapper for the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</returns>
		public static HeaderCollection Synchronized()
		{
			// This wraps a new empty collection with the default growth step of 10. The inner
			// instance is reachable only through the wrapper.
			SyncHeaderCollection rv = 
                new SyncHeaderCollection(new HeaderCollection());

			return rv;
		}

		///<summary>
		///	Creates a synchronized (thread-safe) wrapper for the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="headerCollection">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> to synchronize.
		///</param>
		///<returns>
        ///	A synchronized (thread-safe) wrapper for the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</returns>
		public static HeaderCollection Synchronized(HeaderCollection headerCollection)
		{
			SyncHeaderCollection rv = new SyncHeaderCollection(headerCollection);

			return rv;
		}

		///<summary>
		///	Creates a readonly wrapper for the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="headerCollection">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> to make readonly.
		///</param>
		///<returns>
		///	A readonly wrapper for the given <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</returns>
		public static HeaderCollection ReadOnly(HeaderCollection headerCollection)
		{
			ReadOnlyHeaderCollection rv = new ReadOnlyHeaderCollection(headerCollection);

			return rv;
		}

		///<summary>
		///	Creates a fixed size wrapper for the <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</summary>
		///<param name="headerCollection">
		///	The <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/> to fix.
		///</param>
		///<returns>
		///	A fixed size wrapper for the given <see cref='Belverel.Framework.Messaging.Smtp.HeaderCollection'/>.
		///</returns>
		public static HeaderCollection FixedSize(HeaderCollection headerCollection)
		{
			FixedSizeHeaderCollection rv = new FixedSizeHeaderCollection(headerCollection);

			return rv;
		}
		
		#endregion Methods

		#region Properties

		///<summary>
		///	Gets the number of items contained in a <see cref="HeaderCollection"/>.
		///</summary>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Capacity'/>
		public virtual int Count
		{
			get
			{
                return size;
			}
		}

		///<summary>
		///	Gets the number of items by which the <see cref="HeaderCollection"/> grows.
		///</summary>
		///<seealso cref='Belverel.Framework.Messaging.Smtp.HeaderCollection.Count'/>
		public virtual int Capacity
		{
			get
			{
                // This is the growth step fixed at construction, not the current array length.
                return capacity;
			}
		}

		///<summary>
		///	Gets a value indicating whether the <see cref="HeaderCollection"/> is read-only.
		///</summary>
		///<value>
		///	<b>true</b> if the <see cref="HeaderCollection"/> is read-only;
		///	otherwise, <b>false</b>.  The default is <b>false</b>
		///</value>
		public virtual bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		///<summary>
		///	Gets a value indicating whether the <see cref="HeaderCollection"/> has a fixed size.
		///</summary>
		///<value>
		///	<b>true</b> if the <see cref="HeaderCollection"/> has a fixed size; otherwise, <b>false</b>.
		///	The default is <b>false</b>.
		///</value>
		public virtual bool IsFixedSize
		{
			get
			{
				return false;
			}
		}
		
		///<summary>
		///	Gets a value indicating whether access to the <see cref="HeaderCollection"/> is synchronized
		///	(thread-safe).
		///</summary>
		///<value>
		///	<b>true</b> if access to the <see cref="HeaderCollection"/> is synchronized (thread-safe);
		///	otherwise, <b>false</b>.  The default is <b>false</b>.
		///</value>
		public virtual bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		///<summary>
		///	Gets an object that can be used to synchronize access to the <see cref="HeaderCollection"/>.
		///</summary>
		///<value>
		///	An object that can be used to synchronize access to the <see cref="HeaderCollection"/>.
		///</value>
		public virtual object SyncRoot
		{
			get
			{
				// The collection itself is the lock object, and every wrapper returns its inner
				// collection's root. All wrappers over one instance therefore share a single lock.
				return this;
			}
		}
		
		///<summary>
		///	Gets or sets the element at the specified index.
		///</summary>
		///<exception cref="ArgumentOutOfRangeException">
		///	<i>index</i> is less than zero.
		///	-or-
		///	<i>index</i> is equal to or greater than <see cref="Belverel.Framework.Messaging.Smtp.HeaderCollection.Count"/>.
		///</exception>
		public virtual Header this[int index]
		{
			get
			{
                // Bounds are checked against Count, not the array length, so spare slots past the
                // last element can be neither read nor written.
                if ((index < 0) ||
                    (index >= size))
				{
					throw new ArgumentOutOfRangeException();
				}

				return items[index];
			}
			set
			{
                if ((index < 0) ||
                    (index >= size))
				{
					throw new ArgumentOutOfRangeException();
				}

				items[index] = value;
			}
		}
		
		#endregion Properties
	}
}
