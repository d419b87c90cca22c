using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Quest.FastData
{
    /**
     * This class represents a collection of FastData tables.
     * A {@link IFastDataAdapter} fills a FastTableCollection with the results of
     * a database request.
     */
    public sealed class FastTableCollection : IList<FastTable>, IList, ICollection, IDisposable
    {
        private FastSet parent;
        private List<FastTable> list = new List<FastTable>();
        private CollectionChangeEventHandler collectionChanged;

        internal FastTableCollection(FastSet parent)
        {
            this.parent = parent;
        }

        #region IList<FastTable> Members

        /**
         * Returns the index of the specified table
         * @param item
         *  the table whose index is to be returned
         * @return 
         *  the index of the table or -1 if the table 
         *  does not exist in the collection
         */
        public int IndexOf(FastTable item)
        {
            return list.IndexOf(item);
        }

        /**
         * Inserts a new table into the collection
         * @param index
         *  the index in the collection to insert the table
         *  all tables currently on or after the index are shifted up by 1
         * @param item
         *  the table to be inserted
         */
        public void Insert(int index, FastTable item)
        {
            item.SetToadSet(parent);
            list.Insert(index, item);
            OnCollectionChanged(CollectionChangeAction.Add, item);
        }

        /**
         * Removes the table at the specified index
         * @param index
         *  the index of the table to be removed
         *  all tables currently after the index will be shifted down by 1
         */
        public void RemoveAt(int index)
        {
            FastTable tab = list[index];
            list.RemoveAt(index);
            tab.SetToadSet(null);
            OnCollectionChanged(CollectionChangeAction.Remove, tab);
        }

        FastTable IList<FastTable>.this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /**
         * Access the table of a given index
         * @param index
         *  the index of the table to return
         * @return
         *  the table at the specified index
         */
        public FastTable this[int index]
        {
            get
            {
                return list[index];
            }
        }

        /**
         * Access the table of a given name
         * @param name
         *  the name of the table to return
         * @return
         *  the table whose name is {@code name}
         * @throws FastDataException
         *  if the collection does not contain a table with such a name
         */
        public FastTable this[string name]
        {
            get
            {
                foreach (FastTable tab in list)
                {
                    if (tab.TableName == name)
                        return tab;
                }
                throw new FastDataException(string.Format("Tried to access unknown table {0}", name));
            }
        }

        #endregion

        public event CollectionChangeEventHandler CollectionChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                collectionChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                collectionChanged -= value;
            }
        }

        private void OnCollectionChanged(CollectionChangeAction action, object element)
        {
            if (collectionChanged != null)
                collectionChanged(this, new CollectionChangeEventArgs(action, element));
        }

        #region ICollection<FastTable> Members

        /**
         * Adds a new table to the end of the collection
         * @param item
         *  the table to be added
         */
        public void Add(FastTable item)
        {
            item.SetToadSet(parent);
            list.Add(item);
            OnCollectionChanged(CollectionChangeAction.Add, item);
        }

        /**
         * Removes all tables from the collection
         */
        public void Clear()
        {
            foreach (FastTable f in list)
            {
                f.SetToadSet(null);
            }
            list.Clear();
            OnCollectionChanged(CollectionChangeAction.Refresh, null);
        }

        /**
         * Determines whether the collection contains a specified table
         * @param item
         *  the table to check for
         * @return 
         *  true if the collection contains the table, false otherwise
         */
        public bool Contains(FastTable item)
        {
            return list.Contains(item);
        }

        /**
         * Determines whether the collection contains a table with a specified name
         * @param name 
         *  the name of the table to check for
         * @return 
         *  true if the collection contains a table with the specified name, false otherwise
         */
        public bool Contains(string name)
        {
            foreach (FastTable tab in list)
            {
                if (tab.TableName == name)
                    return true;
            }
            return false;
        }

        /**
         * Copies the entire collection to a compatible one-dimensional array,
         * starting at a specified index of the target array.
         * @param array
         *  the array to be copied to
         * @param arrayIndex
         *  the first index to copy tables to
         */
        public void CopyTo(FastTable[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        /**
         * Removes a specified table from the collection
         * @param item
         *  the table to be removed
         * @return
         *  true if the table was successfully removed, false otherwise
         */
        public bool Remove(FastTable item)
        {
            if (list.Remove(item))
            {
                item.SetToadSet(null);
                OnCollectionChanged(CollectionChangeAction.Remove, item);
                return true;
            }
            return false;
        }

        /**
         * Removes the table with the specified name from the collection
         * @param item
         *  the name of the table to be removed
         * @return
         *  true if the table was succesfully removed, false otherwise
         * @throws FastDataException
         *  if no table with the specified name exists in the collection
         */
        public bool Remove(string name)
        {
            FastTable tab = this[name];
            if (list.Remove(tab))
            {
                tab.SetToadSet(null);
                OnCollectionChanged(CollectionChangeAction.Remove, tab);
                return true;
            }
            return false;
        }

        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region IEnumerable<FastTable> Members

        /**
         * Returns an enumerator that iterates over this collection
         * @return
         *  an enumerator that iterates over this collection
         */
        public IEnumerator<FastTable> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        #endregion

        #region IList Members

        int System.Collections.IList.Add(object value)
        {
            Add((FastTable)value);
            return this.Count - 1;
        }

        bool System.Collections.IList.Contains(object value)
        {
            return Contains((FastTable)value);
        }

        int System.Collections.IList.IndexOf(object value)
        {
            return IndexOf((FastTable)value);
        }

        void System.Collections.IList.Insert(int index, object value)
        {
            Insert(index, (FastTable)value);
        }

        void System.Collections.IList.Remove(object value)
        {
            Remove((FastTable)value);
        }

        object System.Collections.IList.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        bool System.Collections.IList.IsFixedSize
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region ICollection Members

        void System.Collections.ICollection.CopyTo(Array array, int index)
        {
            ((System.Collections.ICollection)list).CopyTo(array, index);
        }

        object System.Collections.ICollection.SyncRoot
        {
            get
            {
                return this;
            }
        }

        bool System.Collections.ICollection.IsSynchronized
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            collectionChanged = null;
            Clear();
        }

        #endregion
    }
}
