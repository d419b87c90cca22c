using System.Collections.Generic;

namespace Quest.FastData
{
    /// <summary>
    /// Chooses the rows of a table that a FastView shows.
    /// </summary>
    public interface IFastViewSelection
    {
        /// <summary>
        /// Returns the included rows, or null when the table's rows must be tested one by one
        /// </summary>
        List<object[]> RowsIncluded(FastTable table);

        bool RowIncluded(FastTable table, object[] row);
    }
}
