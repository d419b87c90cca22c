/*
 * Wraps a non-generic IList of rows and passes counting, insertion, clearing and removal straight
 * to it, leaving indexing and enumeration to derived classes. GetEnumerator gets a raw enumerator
 * from GetTableEnumerator and wraps it in RowEnumerator, which casts each item to FastRow.
 * Contains, IndexOf and Remove look rows up by their ItemArray, not by the row object.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Quest.FastData
{
    /// ------------------------------------------------------------------
    /// <summary>
    ///     Base class for a collection of rows
    /// </summary>
    /// ------------------------------------------------------------------
    public abstract class BaseRowCollection : IFastRowCollection, IEnumerable
    {
        /// <summary>
        /// The backing store, shared with derived classes; FastRowCollection casts it to FastTable.
        /// </summary>
        internal IList List;

        /// <summary>
        /// Adapts a non-generic enumerator to IEnumerator&lt;FastRow&gt;; the typed Current casts,
        /// so an item that is not a FastRow throws InvalidCastException when read.
        /// </summary>
        private class RowEnumerator : IEnumerator<FastRow>
        {
            private IEnumerator tableEnumerator;

            public RowEnumerator(IEnumerator enumerator)
            {
                tableEnumerator = enumerator;
            }

            bool IEnumerator.MoveNext()
            {
                return tableEnumerator.MoveNext();
            }

            void IEnumerator.Reset()
            {
                tableEnumerator.Reset();
            }

            object IEnumerator.Current
            {
                get {
                    return tableEnumerator.Current;
                }
            }

            FastRow IEnumerator<FastRow>.Current
            {
                get {
                    return (FastRow) tableEnumerator.Current;
                }
            }

            void IDisposable.Dispose()
            {
            }
        }

        /// <summary>
        /// Supplies the raw sequence that GetEnumerator wraps; a derived class may enumerate
        /// something other than List.
        /// </summary>
        protected abstract IEnumerator GetTableEnumerator();

        internal BaseRowCollection(IList list)
        {
            List = list;
        }

        /// <summary>
        ///     Indicates whether a certain row is in the collection
        /// </summary>
        /// <param name="row">Row to look for</param>
        /// <returns>True if the row is in the collection.</returns>
        public bool Contains(IFastRow row)
        {
            // The search goes through IList.Contains on the item array, so the result depends on
            // how the backing list compares an object[] with its items.
            return List.Contains(row.ItemArray);
        }

        public abstract FastRow this[int index] { get; }

        IFastRow IFastRowCollection.this[int index] {
            get { return this[index]; }
        }

        public virtual int Count { get { return List.Count; } }

        public virtual void Clear()
        {
            List.Clear();
        }

        public int IndexOf(IFastRow row)
        {
            return List.IndexOf(row.ItemArray);
        }

        public virtual void Insert(int index, object[] row)
        {
            List.Insert(index, row);
        }

        public virtual void Remove(IFastRow row)
        {
            List.Remove(row.ItemArray);
        }

        public virtual void RemoveAt(int index)
        {
            List.RemoveAt(index);
        }

        public IEnumerator GetEnumerator()
        {
            return new BaseRowCollection.RowEnumerator(GetTableEnumerator());
        }
    }
}
