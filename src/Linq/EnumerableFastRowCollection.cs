/*
 * Wraps a FastTable so that LINQ can walk its rows as T. The enumerator reads table.Rows lazily on
 * each pass, and the ElementType and Table overrides give the base class the element type and the
 * source table.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Quest.FastData.Linq
{
    /// <summary>
    /// The rows of a FastTable as a sequence for LINQ.
    /// </summary>
    public sealed class EnumerableFastRowCollection<T> : AEnumerableFastRowCollection, IEnumerable<T> where T : FastRow
    {
        private readonly FastTable table;

        internal EnumerableFastRowCollection(FastTable table)
        {
            this.table = table;
        }

        internal override Type ElementType
        {
            get { return typeof(T); }
        }

        internal override FastTable Table
        {
            get { return table; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (FastRow row in table.Rows)
            {
                // The cast throws InvalidCastException for any row that is not a T.
                yield return (T)row;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
