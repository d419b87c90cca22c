using System;

namespace Quest.FastData
{
    /// <summary>
    /// Tells which row arrays of a table changed and how.
    /// </summary>
    public class FastRowChangedArgs : EventArgs
    {
        public enum RowOperation
        {
            Reset,
            RowAdd,
            RowAddAccepted,
            RowRemoved,
            RowUpdated,
            RowMoved
        }

        private readonly RowOperation operation;
        private readonly object[] newRow;
        private readonly object[] oldRow;

        public FastRowChangedArgs(RowOperation operation)
            : this(operation, null, null)
        {
        }

        /// <summary>
        /// The row is given as both the new and the old row.
        /// </summary>
        public FastRowChangedArgs(RowOperation operation, object[] row)
            : this(operation, row, row)
        {
        }

        public FastRowChangedArgs(RowOperation operation, object[] newRow, object[] oldRow)
        {
            this.operation = operation;
            this.newRow = newRow;
            this.oldRow = oldRow;
        }

        public RowOperation Operation
        {
            get { return operation; }
        }

        public object[] NewRow
        {
            get { return newRow; }
        }

        public object[] OldRow
        {
            get { return oldRow; }
        }
    }
}
