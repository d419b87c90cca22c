/*
 * Row collection over a FastTable in one of two modes fixed at construction: normal, where
 * indexing, counting and enumeration use the table's rows and edits are allowed, or deleted, where
 * they use the table's deleted rows and every edit throws FastDataException through CheckDeleted.
 */
using System.Collections.Generic;
using System.Collections;

namespace Quest.FastData
{
    public sealed class FastRowCollection : BaseRowCollection
    {
        internal FastRowCollection(bool deleted, FastTable list)
            : base(list)
        {
            this.deleted = deleted;
        }

        /// <summary>
        /// Gets a RowCollection object with the collection of deleted rows.
        /// </summary>
        public FastRowCollection DeletedRows {
            // Each access builds a new deleted view over the same table rather than caching one;
            // asking a deleted view for it throws.
            get {
                CheckDeleted();
                return new FastRowCollection(true, (FastTable)List);
            }
        }
        
        private void CheckDeleted() {
            if (deleted) {
                throw new FastDataException("Not valid from a deleted row colleciton");
            }
        }

        protected override IEnumerator GetTableEnumerator()
        {
            if (deleted)
            {
                return ((FastTable)List).GetDeletedRows().GetEnumerator();
            }
            return List.GetEnumerator();
        }

        private bool deleted;

        public FastRow Add(object[] values) {
            CheckDeleted();
            // The table creates the row from the values and returns it; Insert instead passes the
            // raw array to the list.
            return ((FastTable)List).AddRow(values);
        }

        public override void Clear() {
            CheckDeleted();
            base.Clear();
        }

        public override void Insert(int index, object[] row) {
            CheckDeleted();
            base.Insert(index, row);
        }

        public override void Remove(IFastRow row) {
            CheckDeleted();
            base.Remove(row);
        }

        public override void RemoveAt(int index) {
            CheckDeleted();
            base.RemoveAt(index);
        }

        public override int Count {
            get { return deleted ? ((FastTable)List).DeletedCount : base.Count; }
        }

        public override FastRow this[int index] {
            get { return deleted ? ((FastTable)List).GetDeletedRow(index) : (FastRow)List[index]; }
        }
    }
}
