using System;

namespace Quest.FastData
{
    /// <summary>
    /// Args class to hold the table.
    /// </summary>
    public class FastTableArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the FastTableArgs class.
        /// </summary>
        public FastTableArgs(IFastTable table)
        {
            this.table = table;
        }

        private IFastTable table;

        /// <summary>
        /// Receive the FastTable
        /// </summary>
        public IFastTable Table {
            get { return table; }
        }
    }
}
