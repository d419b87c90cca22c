using System;
using System.Resources;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.ComponentModel;
using System.Collections;
using System.Data;
using System.Globalization;

namespace Quest.FastData
{
    /**
     * This class is the default implementation of {@link IFastConversion},
     * converting between a .NET <code>DataTable</code> and a {@link FastTable}.
     */
    public sealed class DefaultFastConversion : IFastConversion
    {
        #region IFastConversion Members

        /**
         * Creates a .NET <code>DataTable</code> object from a
         * <code>FastData Table</code> object
         * @param table
         * The <code>Table</code> object to convert to a standard
         * <code>DataTable</code> object.
         * @return
         * A standard <code>DataTable</code> object.
         */
        public DataTable CreateDataTable(FastTable table)
        {
            return DefaultCreateDataTable(table);
        }

        /**
         * Loads a <code>DataRow</code> object into a <code>DataTable</code>
         * object
         * @param table
         * The <code>DataTable</code> object to put the new
         * <code>DataRow</code> into.
         * @param fastTable
         * The FastData <code>Table</code> that describes the row.
         * @param originalRow
         * The row as it was originally.
         * @param newRow
         * The row with all pending changes
         * @return
         * Returns the <code>DataRow</code> created.
         */
        public DataRow LoadDataRow(DataTable table, FastTable fastTable, object[] originalRow, object[] newRow)
        {
            return DefaultLoadDataRow(table, fastTable, originalRow, newRow);
        }

        /**
         * Create a new Table Object from an open data reader
         * @param reader
         * The data reader from which the schema is obtained
         * @param options
         * Reading options.  These play a role in some adapter implementations
         * @return
         * A Table Object
         */
        public FastTable CreateTable(IDataReader reader, FastReadOptions options)
        {
            return DefaultCreateTable(reader, options);
        }

        /**
         * Reads the next row from reader
         * @param reader
         * The data reader to read from
         * @param table
         * The Table Object to read rows into
         * @param options
         * Reading options.  These play a role in some adapter implementations
         */
        public void ReadRow(IDataReader reader, FastTable table, FastReadOptions options)
        {
            DefaultReadRow(reader, table, options);
        }

        #endregion

        #region Static Methods

        /**
         * Default method to read a row from a reader into a <code>
         * FastTable</code> object.  Binary columns are skipped unless
         * the options request large objects.
         * 
         * @param reader
         * The data reader to read rows from.
         * @param table
         * The <code>FastTable</code> object to accept a row.
         * @param options
         * Reading options.  These play a role in some adapter implementations
         */
        public static void DefaultReadRow(IDataReader reader, FastTable table, FastReadOptions options)
        {
            object[] data = new object[table.Columns.Count];

            if (options.ReadLobs)
            {
                reader.GetValues(data);
            }
            else
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (table.Columns[i].DataType != typeof(byte[]))
                        data[i] = reader.GetValue(i);
                }
            }

            table.AddRowAccepted(data);
        }

        /**
         * Default method to create a <code>DataTable</code> from a <code>FastTable</code>.
         * Columns marked as excluded from the adapter are left out.
         * @param table
         * The <code>FastTable</code> to convert to a <code>DataTable</code>
         * @return
         * A <code>DataTable</code> object
         */
        public static DataTable DefaultCreateDataTable(FastTable table)
        {
            DataTable dt = new DataTable();

            foreach (FastColumn fc in table.Columns)
            {
                if (!fc.ExtendedProperties.ContainsKey("ExcludeAdapter"))
                    dt.Columns.Add(fc.GetDataColumn());
            }

            return dt;
        }

        /**
         * Default method to create a <code>DataRow</code> from a <code>FastTable</code>.
         * @param table
         * The <code>DataTable</code> to load the row into.
         * @param fastTable
         * The <code>FastTable</code> describing the row.
         * @param originalRow
         * The row as it was originally, this is used to
         * cause the <code>DataTable</code> to calculate the original
         * values.
         * @param newRow
         * The row with the changes.
         */
        public static DataRow DefaultLoadDataRow(DataTable table, FastTable fastTable, object[] originalRow, object[] newRow)
        {
            if (fastTable.Columns.Count != table.Columns.Count)
            {
                object[] or = new object[table.Columns.Count];
                object[] nr = new object[table.Columns.Count];
                int j = 0;
                int i = 0;
                foreach (FastColumn fc in fastTable.Columns)
                {
                    if (!fc.ExtendedProperties.ContainsKey("ExcludeAdapter"))
                    {
                        if (originalRow != null)
                            or[i] = originalRow[j];
                        if (newRow != null)
                            nr[i] = newRow[j];
                        i++;
                    }
                    j++;
                }
                if (originalRow != null)
                    originalRow = or;
                if (newRow != null)
                    newRow = nr;
            }
            if (originalRow == null)
                return table.LoadDataRow(newRow, false);
            DataRow row = table.LoadDataRow(originalRow, true);
            if (newRow != null)
            {
                row.BeginEdit();
                for (int i = 0; i < newRow.Length; i++)
                {
                    DataColumn col = table.Columns[i];
                    bool ro = col.ReadOnly;
                    if (col.ReadOnly)
                        col.ReadOnly = false;
                    if (newRow[i] != null)
                        row[i] = newRow[i];
                    else
                        row[i] = DBNull.Value;
                    if (ro)
                        col.ReadOnly = true;
                }
                row.EndEdit();
            }
            return row;
        }

        /**
         * Default method to create a <code>FastTable</code> from a <code>IDataReader</code>.
         * @param reader
         * The <code>IDataReader</code> to gather schema information from.
         * @param options
         * Options for converting from the reader to the <code>FastTable</code>.
         */
        public static FastTable DefaultCreateTable(IDataReader reader, FastReadOptions options)
        {
            FastTable fastTable = new FastTable(options.SpoolResults);
            DataTable schemaTable = reader.GetSchemaTable();
            Hashtable ht = new Hashtable();
            bool useAutoIncrement = schemaTable.Columns.Contains("IsAutoIncrement");
            bool useIsIdentity = schemaTable.Columns.Contains("IsIdentity");
            foreach (DataRow row in schemaTable.Rows)
            {
                DataColumn dc = new DataColumn((string)row["ColumnName"], (System.Type)row["DataType"]);
                if (dc != null)
                {
                    if (!options.ReadLobs && ((dc.DataType == typeof(byte[]))))
                    {
                        dc.ExtendedProperties["ExcludeAdapter"] = true;
                    }
                    if (useAutoIncrement)
                    {
                        object autoIncrement = row["IsAutoIncrement"];
                        if (autoIncrement is bool && ((bool)autoIncrement == true))
                        {
                            dc.AutoIncrement = true;
                        }
                    }
                    object allowDBNull = row["AllowDBNull"];
                    if (allowDBNull is bool && (bool)allowDBNull == false)
                        dc.AllowDBNull = false;
                    bool unique = false;
                    while (!unique)
                    {
                        if (!ht.Contains(dc.ColumnName))
                        {
                            ht[dc.ColumnName] = 1;
                            unique = true;
                        }
                        else
                        {
                            int idx = (int)ht[dc.ColumnName];
                            ht[dc.ColumnName] = idx + 1;
                            dc.ColumnName = dc.ColumnName + idx.ToString(CultureInfo.CurrentCulture);
                        }
                    }
                    fastTable.Columns.Add(new FastColumn(dc));
                    object isIdentity = null;
                    if (useIsIdentity)
                    {
                        isIdentity = row["IsIdentity"];
                    }
                    if ((isIdentity != null) && (isIdentity as System.DBNull == null) && ((bool)isIdentity) == true)
                        dc.ExtendedProperties["IsIdentity"] = true;

                }
            }
            return fastTable;
        }
        #endregion
    }
}
