/*
 * Holds a table's columns in a fixed order, found by position, by reference or by case-insensitive
 * name, and raises ListChanged for adds, removals, replacements, clears and column property
 * changes. Every member locks on a shared object that the owner assigns through SyncRoot. When
 * that object is the table's row collection and it holds rows, each add, insert or removal first
 * calls its DontSpool. Enumeration and ToArray work on a snapshot copy. Serialization writes the
 * columns as one array and reads either that form or an older array built from DataColumn values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Quest.FastData
{
	/// <summary>
	/// This is a FastData column collection. You can treat it like a dictionary that goes
	/// by name or by numerical index. If you treat it like a list you are guaranteed that 
	/// the order of the columns will never change. The Rows objects rely on this so
	/// if you are doing any custom coding I'd recommend doing like the Quest.XtraForms.Data.DataView
	/// and copying the list version from the actual collection so that if the original collection
	/// changes later your list will remain intact.
	/// 
	/// ToArray is efficient because it just returns a copy of the current array and doesn't
	/// call the indexer the number of items.
	/// </summary>
    [Serializable]
    public sealed class FastColumnCollection : IList<FastColumn>, IDisposable, ISerializable
    {
        /// <summary>
        /// Backing store whose order is the column order that position-based access depends on.
        /// </summary>
        private readonly List<FastColumn> list;
        /// <summary>
        /// Listeners are not serialized, so a deserialized collection starts with none.
        /// </summary>
        [NonSerialized]
        private ListChangedEventHandler listChanged;
        /// <summary>
        /// Assigned by the owner through SyncRoot and left null by both constructors. It must be
        /// set before any member that locks on it is used, since locking on null throws.
        /// </summary>
        [NonSerialized]
        private object syncRoot;

        internal FastColumnCollection()
        {
            list = new List<FastColumn>();
        }

        /// <summary>
        /// Raised by a column's PropertyChanged. It reports the change as PropertyDescriptorChanged
        /// at the column's current position, found by reference, or -1 if the column is no longer
        /// in the list.
        /// </summary>
        private void item_PropertyChanged(object sender, EventArgs e)
        {
            if (listChanged != null)
                listChanged(this, new ListChangedEventArgs(ListChangedType.PropertyDescriptorChanged, this.list.IndexOf((FastColumn)sender)));
        }

        /// <summary>
        /// Occurs when this list or any of its members change
        /// </summary>
        public event ListChangedEventHandler ListChanged
        {
            // Explicit accessors keep the handlers in the NonSerialized field, so listeners are
            // never written out with the collection.
            add { listChanged += value; }
            remove { listChanged -= value; }
        }

        /// <summary>
        /// Gets the index of a given column by name (not case sensitive)
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public int IndexOf(string name)
        {
            // Linear scan with an invariant-culture, case-insensitive comparison. Add doesn't
            // reject duplicate names, so with columns "Id" and "ID" the first one in list order
            // wins.
            lock (syncRoot)
            {
                int i = 0;
                foreach (FastColumn col in list)
                {
                    if (string.Compare(col.ColumnName, name, StringComparison.InvariantCultureIgnoreCase) == 0)
                        return i;
                    i++;
                }
                return -1;
            }
        }

        /// <summary>
        /// Determines if a column by name (not case sensitive) exists in this list
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Contains(string name)
        {
            // Uses the same comparison as IndexOf(string), so Contains(name) is true exactly when
            // IndexOf(name) is not -1.
            lock (syncRoot)
            {
                foreach (FastColumn col in list)
                {
                    if (string.Compare(col.ColumnName, name, StringComparison.InvariantCultureIgnoreCase) == 0)
                        return true;
                }
                return false;
            }
        }
        #region Class Methods and Properties

        /// <summary>
        /// Gets a column by name (not case sensitive)
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public FastColumn this[string name]
        {
            get
            {
                // Returns null rather than throwing when no column matches, which is why
                // FastUtil.RenameCaption checks Contains first.
                lock (syncRoot)
                {
                    foreach (FastColumn col in list)
                    {
                        if (string.Compare(col.ColumnName, name, StringComparison.InvariantCultureIgnoreCase) == 0)
                            return col;
                    }
                    return null;
                }
            }
        }

        #endregion
        #region IList<FastColumn> Members

        /// <summary>
        /// Gets the index of a given column by its reference
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int IndexOf(FastColumn item)
        {
            lock (syncRoot)
            {
                return list.IndexOf(item);
            }
        }

        /// <summary>
        /// Inserts a column at the given index
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        public void Insert(int index, FastColumn item)
        {
            // Listeners are called inside the lock. A listener on the same thread may call back
            // into the collection because the lock is reentrant.
            lock (syncRoot)
            {
                DontSerialize();
                list.Insert(index, item);
                item.PropertyChanged += new EventHandler(item_PropertyChanged);
                if (listChanged != null)
                    listChanged(this, new ListChangedEventArgs(ListChangedType.ItemAdded, index));
            }
        }

        /// <summary>
        /// Gets or sets a column by its index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public FastColumn this[int index]
        {
            get
            {
                lock (syncRoot)
                {
                    return list[index];
                }
            }
            set
            {
                lock (syncRoot)
                {
                    // Replaces the entry at the same position and reports ItemChanged rather than
                    // a delete and an add. DontSerialize is not called on this path.
                    list[index].PropertyChanged -= new EventHandler(item_PropertyChanged);
                    list[index] = value;
                    value.PropertyChanged += new EventHandler(item_PropertyChanged);
                    if (listChanged != null)
                        listChanged(this, new ListChangedEventArgs(ListChangedType.ItemChanged, index));
                }
            }
        }

        #endregion
        #region ICollection<FastColumn> Members

        /// <summary>
        /// Adds a column to the end of the list
        /// </summary>
        /// <param name="item"></param>
        public void Add(FastColumn item)
        {
            lock (syncRoot)
            {
                DontSerialize();
                list.Add(item);
                // This subscription lets edits to a column's properties surface as
                // PropertyDescriptorChanged events. Insert, the indexer's setter and the
                // deserializing constructor attach it too; RemoveAt, Clear and the indexer's
                // setter detach it again.
                item.PropertyChanged += new EventHandler(item_PropertyChanged);
                if (listChanged != null)
                    listChanged(this, new ListChangedEventArgs(ListChangedType.ItemAdded, list.Count - 1));
            }
        }

        /// <summary>
        /// Adds a range of columns to the end of the list
        /// </summary>
        /// <param name="columns"></param>
        public void AddRange(FastColumn[] columns)
        {
            // Each column goes through Add, so one ItemAdded event is raised per column rather
            // than a single reset.
            foreach (FastColumn column in columns)
                this.Add(column);
        }

        /// <summary>
        /// Creates a new string column with the given name and returns it
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public FastColumn Add(string name)
        {
            return Add(name, typeof(string), null);
        }

        /// <summary>
        /// Creates a new column of the given type with the given name and returns it
        /// </summary>
        /// <param name="name"></param>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public FastColumn Add(string name, Type dataType)
        {
            return Add(name, dataType, null);
        }

        /// <summary>
        /// Creates a new column of the given type with the given name and caption and returns it
        /// </summary>
        /// <param name="name"></param>
        /// <param name="dataType"></param>
        /// <param name="caption"></param>
        /// <returns></returns>
        public FastColumn Add(string name, Type dataType, string caption)
        {
            // Unlike Add(FastColumn), this overload builds the column itself and returns it, so
            // the caller can set further properties on it.
            FastColumn column = new FastColumn(name, dataType, caption);
            Add(column);
            return column;
        }

        /// <summary>
        /// Removes all columns
        /// </summary>
        public void Clear()
        {
            lock (syncRoot)
            {
                // Removing a newly created delegate works because delegate equality compares
                // target and method, so the handler attached in Add is matched.
                foreach (FastColumn item in list)
                    item.PropertyChanged -= new EventHandler(item_PropertyChanged);
                list.Clear();
                if (listChanged != null)
                    listChanged(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
            }
        }

        /// <summary>
        /// Copies the columns into an array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(FastColumn[] array, int arrayIndex)
        {
            lock (syncRoot)
            {
                list.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// Determines if a column exists in this list by its reference
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Contains(FastColumn item)
        {
            lock (syncRoot)
            {
                return list.Contains(item);
            }
        }

        /// <summary>
        /// Removes a column by its index
        /// </summary>
        /// <param name="index"></param>
        public void RemoveAt(int index)
        {
            lock (syncRoot)
            {
                DontSerialize();
                // The column is read before removal so its handler can be detached from that same
                // instance.
                FastColumn item = list[index];
                item.PropertyChanged -= new EventHandler(item_PropertyChanged);
                list.RemoveAt(index);
                if (listChanged != null)
                    listChanged(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
            }
        }

        /// <summary>
        /// Removes a column by its reference
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Remove(FastColumn item)
        {
            lock (syncRoot)
            {
                // Nested locking on syncRoot is allowed because Monitor locks are reentrant on the
                // same thread. RemoveAt also raises the ItemDeleted event.
                int i = this.IndexOf(item);
                if (i >= 0)
                {
                    this.RemoveAt(i);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Remove a column by its name (case insensitive)
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Remove(string name)
        {
            lock (syncRoot)
            {
                // Name lookup picks the first case-insensitive match, so only that column is
                // removed when names repeat.
                int i = this.IndexOf(name);
                if (i >= 0)
                {
                    this.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the count of columns in the list
        /// </summary>
        public int Count
        {
            get
            {
                lock (syncRoot)
                {
                    return list.Count;
                }
            }
        }

        /// <summary>
        /// Always false
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        #endregion

        /// <summary>
        /// This efficiently gets the items into an array
        /// </summary>
        /// <returns></returns>
        public FastColumn[] ToArray()
        {
            lock (syncRoot)
            {
                // The copy is taken under the lock, so the returned array is a consistent snapshot
                // that later edits don't change.
                return list.ToArray();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Enumerates a snapshot, so the collection may be changed during a foreach without
            // invalidating the enumerator.
            return this.ToArray().GetEnumerator();
        }

        /// <summary>
        /// Detaches all listeners
        /// </summary>
        public void Dispose()
        {
            // Only ListChanged listeners are dropped. The collection's own handlers on its columns
            // stay attached.
            this.listChanged = null;
        }

        #region Serializable Code
        /// <summary>
        /// Column settings as stored by the older serialized form, taken from a System.Data
        /// DataColumn.
        /// </summary>
        [Serializable]
        sealed class DataColumnSerializable
        {
            private readonly string name;
            private readonly string dataType;
            private readonly string caption;
            private readonly bool allowDBNull;
            private readonly object defaultValue;
            private readonly bool unique;
            private readonly int maxLength;
            private readonly System.Collections.Hashtable extendedProperties;

            public DataColumnSerializable(DataColumn column)
            {
                this.name = column.ColumnName;
                // The type is kept as its assembly-qualified name and resolved again with
                // Type.GetType when read back.
                this.dataType = column.DataType.AssemblyQualifiedName;
                this.caption = column.Caption;
                this.allowDBNull = column.AllowDBNull;
                this.defaultValue = column.DefaultValue;
                this.unique = column.Unique;
                // Extended properties are copied into a private Hashtable only when there are any,
                // so a column without them stores null here.
                if (column.ExtendedProperties.Count > 0)
                {
                    this.extendedProperties = new System.Collections.Hashtable();
                    foreach (System.Collections.DictionaryEntry i in column.ExtendedProperties)
                        this.extendedProperties[i.Key] = i.Value;
                }
                this.maxLength = column.MaxLength;
            }

            /// <summary>
            /// Rebuilds a FastColumn with the stored settings. Extended properties are copied entry
            /// by entry onto the new column's own collection.
            /// </summary>
            public FastColumn GetFastColumn()
            {
                FastColumn col = new FastColumn(this.name, Type.GetType(this.dataType));
                col.Caption = this.caption;
                col.AllowDBNull = this.allowDBNull;
                col.DefaultValue = this.defaultValue;
                col.Unique = this.unique;
                if (this.extendedProperties != null)
                {
                    foreach (System.Collections.DictionaryEntry i in this.extendedProperties)
                        col.ExtendedProperties[i.Key] = i.Value;
                }
                col.MaxLength = this.maxLength;
                return col;
            }
        }

        /// <summary>
        /// Deserialize
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public FastColumnCollection(SerializationInfo info, StreamingContext context)
        {
            // The list is created here because this constructor doesn't chain to the internal one.
            // syncRoot stays null until the owner assigns it.
            list = new List<FastColumn>();
            try
            {
                // This is the current form: a single FastColumn array under "columns". GetValue
                // throws SerializationException when that entry is absent, and that exception
                // selects the older form below.
                list.AddRange((FastColumn[])info.GetValue("columns", typeof(FastColumn[])));
            }
            catch (SerializationException)
            {
                // This is the older form: DataColumnSerializable entries under "array", each
                // turned back into a FastColumn. A null array leaves the list empty.
                DataColumnSerializable[] serColumns = (DataColumnSerializable[])info.GetValue("array", typeof(DataColumnSerializable[]));
                if (serColumns != null)
                {
                    foreach (DataColumnSerializable colSer in serColumns)
                        list.Add(colSer.GetFastColumn());
                }
            }
            foreach (FastColumn item in list)
                item.PropertyChanged += new EventHandler(item_PropertyChanged);
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            lock (syncRoot)
            {
                // The array is copied under the lock, so the written columns reflect a single
                // moment of the list.
                FastColumn[] arr = list.ToArray();
                info.AddValue("columns", arr);
            }
        }

        /// <summary>
        /// Enumerates the list
        /// </summary>
        /// <returns></returns>
        public IEnumerator<FastColumn> GetEnumerator()
        {
            // Wraps a snapshot in a new List, so the generic enumerator is also unaffected by
            // later edits.
            return new List<FastColumn>(this.ToArray()).GetEnumerator();
        }

        /// <summary>
        /// The owner supplies the lock object. DontSerialize treats it as the row collection when
        /// it is one.
        /// </summary>
        internal object SyncRoot
        {
            get { return syncRoot; }
            set { syncRoot = value; }
        }
        #endregion

        void DontSerialize()
        {
            // DontSpool is called only when the lock object is a FastTable.RowCollection holding
            // at least one row. An empty or absent row collection is left alone.
            FastTable.RowCollection rows = syncRoot as FastTable.RowCollection;
            if (rows != null && rows.Count > 0)
                rows.DontSpool();
        }
    }
}
