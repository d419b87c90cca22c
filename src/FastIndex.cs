/*
 * Keeps, for one column of a FastTable, a sorted map from each non-null value to the row arrays
 * that hold it. The map is built from the current rows and then kept current through the table's
 * RowChanged event. A reference count controls the index's life: updates are ignored while the
 * count is zero, and the event handler is detached when it drops back to zero. Lookups return the
 * stored row arrays, either as they are or wrapped in FastRow objects.
 */
using System;
using System.Collections.Generic;

namespace Quest.FastData
{
    /// <summary>
    /// This is an internal index class used to index tables on specific columns
    /// </summary>
    public sealed class FastIndex
    {
        /// <summary>
        /// Initial bucket length for a value seen for the first time.
        /// </summary>
        private const int FirstSize = 5;

        private FastTable table;
        private int indexColumn;

        /// <summary>
        /// Each value maps to a bucket array that may hold null slots left by growth or removal.
        /// </summary>
        private SortedList<object, object[][]> indexRows = new SortedList<object, object[][]>(new DifferentTypeComparer());
        int references;

        /// <summary>
        /// Lets values of different types share one sorted key list. Values of the same type use
        /// their own CompareTo, and different types are ordered by when this comparer first saw
        /// each type. For example, comparing 5 with "x" first registers Int32 as 0 and String as 1,
        /// so every int then sorts before every string.
        /// </summary>
        class DifferentTypeComparer : IComparer<object>
        {
            List<Type> types;

            #region IComparer<object> Members

            public int Compare(object x, object y)
            {
                Type xType = x.GetType();
                Type yType = y.GetType();

                if (xType == yType)
                    return ((IComparable)x).CompareTo(y);

                if (types == null)
                    types = new List<Type>();

                int xOrdinality = types.IndexOf(xType);

                if (xOrdinality < 0)
                {
                    xOrdinality = types.Count;
                    types.Add(xType);
                }

                int yOrdinality = types.IndexOf(yType);

                if (yOrdinality < 0)
                {
                    yOrdinality = types.Count;
                    types.Add(yType);
                }

                return xOrdinality.CompareTo(yOrdinality);
            }

            #endregion
        }

        /// <summary>
        /// The existing rows are indexed before subscribing. The reference count starts at zero, so
        /// AddReference must be called before the index follows row changes.
        /// </summary>
        internal FastIndex(FastTable table, int indexColumn)
        {
            this.table = table;
            this.indexColumn = indexColumn;
            foreach (FastRow row in table)
                AddRow(row.ItemArray);

            table.RowChanged += new FastRowChangedHandler(table_RowChanged);
        }

        /// <summary>
        /// Gets the table index column that this index applies to
        /// </summary>
        public int IndexColumn
        {
            get { return indexColumn; }
        }

        /// <summary>
        /// Gets the count of unique values in this index
        /// </summary>
        public int IndexOrdinality
        {
            get { return indexRows.Count; }
        }

        /// <summary>
        /// Gets all the rows that have a value of the given type. Note that objects are returned instead of
        /// references, so updating the result doesn't affect the underlying table.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public List<object[]> GetRows(object value)
        {
            lock (this)
            {
                List<object[]> result = new List<object[]>();
                bool contains = false;
                // A key comparison that fails surfaces from the sorted list as
                // InvalidOperationException and is treated as no match.
                try
                {
                    contains = value != null && indexRows.ContainsKey(value);
                }
                catch (InvalidOperationException)
                {
                }
                // Null and DBNull are never stored as keys, so they always yield an empty list.
                if (value != null && (!(value is DBNull)))
                {
                    if (contains)
                    {
                        // The list is new, but each entry is the row array held in the index
                        // itself. Null slots are skipped.
                        foreach (object[] row in indexRows[value])
                            if (row != null)
                                result.Add(row);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Gets all matching rows by way of the FastRow objects.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public List<FastRow> GetFastRows(object value)
        {
            // The rows that GetRows finds under its lock, each wrapped in a new FastRow.
            List<FastRow> result = new List<FastRow>();
            foreach (object[] row in GetRows(value))
                result.Add(new FastRow(table, row));
            return result;
        }

        /// <summary>
        /// Increments the internal reference counter
        /// </summary>
        internal void AddReference()
        {
            lock (this)
            {
                references++;
            }
        }

        private void AddRow(object[] row)
        {
            object val = row[indexColumn];
            if (val != null && (!(val is DBNull)))
            {
                if (indexRows.ContainsKey(val))
                {
                    object[][] rows = indexRows[val];
                    // The search starts at half the length, past the part filled before the last
                    // doubling. A 5-slot bucket is scanned from slot 1, a 10-slot one from slot 5,
                    // and a 20-slot one from slot 10.
                    int size = rows.Length > FirstSize ? rows.Length / 2 : 1;
                    for (; size < rows.Length; size++)
                    {
                        if (rows[size] == null)
                        {
                            rows[size] = row;
                            return;
                        }
                    }
                    // When no free slot is found the bucket doubles, and the new row goes into the
                    // first new slot, for example slot 5 when growing from 5 to 10.
                    object[][] newRows = new object[rows.Length * 2][];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        newRows[i] = rows[i];
                    }
                    newRows[rows.Length] = row;
                    indexRows[val] = newRows;
                }
                else
                {
                    // A first value gets a 5-slot bucket with the row in slot 0.
                    object[][] newRows = new object[FirstSize][];
                    newRows[0] = row;
                    indexRows[val] = newRows;
                }
            }
        }

        /// <summary>
        /// Decremements the internal reference counter. If returns "true" then the index has finished 
        /// being used and should be removed since it has no references.
        /// </summary>
        /// <returns></returns>
        internal bool RemoveReference()
        {
            lock (this)
            {
                // Reaching zero detaches the RowChanged handler and returns true so the owner can
                // drop the index.
                references--;
                if (references == 0)
                {
                    table.RowChanged -= new FastRowChangedHandler(table_RowChanged);
                    return true;
                }
                return false;
            }
        }

        void table_RowChanged(object sender, FastRowChangedArgs args)
        {
            lock (this)
            {
                // Events are ignored until a reference exists, including in the window right after
                // construction.
                if (references == 0)
                    return;
                switch (args.Operation)
                {
                    case FastRowChangedArgs.RowOperation.Reset:
                        // A reset rebuilds every bucket from the table's current rows.
                        indexRows.Clear();
                        foreach (FastRow row in table)
                            AddRow(row.ItemArray);
                        break;
                    case FastRowChangedArgs.RowOperation.RowAdd:
                    case FastRowChangedArgs.RowOperation.RowAddAccepted:
                        AddRow(args.NewRow);
                        break;
                    case FastRowChangedArgs.RowOperation.RowRemoved:
                        // Removal finds the bucket by the old row's value and blanks the slot holding
                        // the new row's exact array (the same array unless an update passes both).
                        // The bucket keeps its length and the key stays.
                        if (args.OldRow[indexColumn] != null && indexRows.ContainsKey(args.OldRow[indexColumn]))
                        {
                            object[][] rows = indexRows[args.OldRow[indexColumn]];
                            for (int i = 0; i < rows.Length; i++)
                            {
                                if (Object.ReferenceEquals(rows[i], args.NewRow))
                                {
                                    rows[i] = null;
                                    break;
                                }
                            }
                        }
                        break;
                    case FastRowChangedArgs.RowOperation.RowUpdated:
                        object oldValue = args.OldRow[indexColumn];
                        object newValue = args.NewRow[indexColumn];
                        // Only a changed value moves the row. For example, "A" to "B" removes the
                        // live array from the "A" bucket and adds it under "B", while
                        // equal values leave the index as it is. A null old value skips the
                        // removal.
                        bool equal = oldValue != null && oldValue.Equals(newValue);
                        // These recursive calls re-enter the lock held here, which Monitor allows
                        // on the same thread.
                        if (oldValue != null && !equal)
                            table_RowChanged(sender, new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowRemoved, args.NewRow, args.OldRow));
                        if (newValue != null && !equal)
                            table_RowChanged(sender, new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowAdd, args.NewRow));
                        break;
                    case FastRowChangedArgs.RowOperation.RowMoved:
                        // A move is handled as removing the old array and adding the new one, even
                        // when the value is unchanged.
                        if (args.OldRow[indexColumn] != null)
                            table_RowChanged(sender, new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowRemoved, args.OldRow));
                        if (args.NewRow[indexColumn] != null)
                            table_RowChanged(sender, new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowAdd, args.NewRow));
                        break;
                }
            }
        }
    }
}
