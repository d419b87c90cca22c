/*
 * Contract for turning FastTables into DataTables, loading single DataRows, and building or
 * filling FastTables from a data reader under given read options.
 */
using System.Data;

namespace Quest.FastData
{
    /// <summary>
    /// Converts between FastTables, DataTables and data readers.
    /// </summary>
    public interface IFastConversion
    {
        DataTable CreateDataTable(FastTable table);

        DataRow LoadDataRow(DataTable table, FastTable fastTable, object[] originalRow, object[] newRow);

        FastTable CreateTable(IDataReader reader, FastReadOptions options);

        void ReadRow(IDataReader reader, FastTable table, FastReadOptions options);
    }
}
