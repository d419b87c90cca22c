/*
 * Maps provider-specific types and values onto plain .NET types: a type outside the System
 * namespace becomes the type of its Value property, or string when it has none, and ConvertItem
 * unwraps values the same way. The instance members delegate to static helpers that build a
 * FastTable from a reader's schema, read rows into it, build a DataTable for updates, and load
 * original and changed values into DataRows. Columns marked ExcludeAdapter, set here on byte[]
 * columns when large objects are not read, are left out of update tables, so row arrays are
 * remapped when column counts differ.
 */
using System;
using System.Data;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Data.SqlTypes;

namespace Quest.FastData
{
    /// ------------------------------------------------------------------
    /// <summary>
    ///     Default conversion to .Net framework types.
    /// </summary>
    /// ------------------------------------------------------------------
    public sealed class SystemDatatypeConversion : IFastConversion
    {
        public DataTable CreateDataTable(FastTable table)
        {
            return DatatypeCreateDataTable(table);
        }

        public DataRow LoadDataRow(DataTable table, FastTable fastTable, object[] originalRow, object[] newRow)
        {
            return DatatypeLoadDataRow(table, fastTable, originalRow, newRow);
        }

        public FastTable CreateTable(IDataReader reader, FastReadOptions options)
        {
            return DatatypeCreateTable(reader, options);
        }

        public void ReadRow(IDataReader reader, FastTable table, FastReadOptions options)
        {
            DatatypeReadRow(reader, table, options);
        }

        public static void DatatypeReadRow(IDataReader reader, FastTable table, FastReadOptions options)
        {
            // Sized to the table's columns; without ReadLobs the byte[] slots stay null and become
            // DBNull in ConvertItems, so those columns are never fetched.
            object[] row = new object[table.Columns.Count];

            if (options.ReadLobs)
            {
                // GetValues copies as many fields as fit in the array, so all columns are read in
                // one call.
                reader.GetValues(row);
            }
            else
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (table.Columns[i].DataType != typeof (byte[]))
                    {
                        row[i] = reader.GetValue(i);
                    }
                }
            }

            row = ConvertItems(row);

            table.AddRowAccepted(row);
        }

        /// <summary>
        /// Returns null for an excluded column so a caller can drop it; otherwise a copy whose type
        /// is mapped and whose default is converted, or cleared for an auto-increment column.
        /// </summary>
        public static FastColumn ConvertColumn(FastColumn column)
        {
            if (column.ExtendedProperties.ContainsKey("ExcludeAdapter"))
            {
                return null;
            }

            DataColumn conversionColumn = column.GetDataColumn();
            FastColumn retColumn = new FastColumn(conversionColumn);
            // E.g. a SqlInt32 column becomes Int32, the type of its Value property; a type with no
            // Value property becomes string.
            if (retColumn.DataType.Namespace != "System")
            {
                PropertyInfo pi = retColumn.DataType.GetProperty("Value");
                if (pi != null)
                {
                    retColumn.DataType = pi.PropertyType;
                }
                else
                {
                    retColumn.DataType = typeof(string);
                }
                if (!conversionColumn.AutoIncrement)
                {
                    retColumn.DefaultValue = ConvertItem(retColumn.DefaultValue);
                }
                else
                {
                    retColumn.DefaultValue = null;
                }
            }
            return retColumn;
        }

        public static DataTable DatatypeCreateDataTable(FastTable table)
        {
            DataTable retTable = new DataTable();

            foreach (FastColumn fastColumn in table.Columns)
            {
                if (!fastColumn.ExtendedProperties.ContainsKey("ExcludeAdapter"))
                {
                    DataColumn conversionColumn = fastColumn.GetDataColumn();
                    if (conversionColumn.DataType.Namespace != "System")
                    {
                        object defaultValue = conversionColumn.DefaultValue;
                        // The default is cleared before DataType changes, so the type change is
                        // not checked against a default of the old type, and then restored in
                        // converted form; auto-increment columns keep DBNull.
                        conversionColumn.DefaultValue = DBNull.Value;
                        PropertyInfo pi = conversionColumn.DataType.GetProperty("Value");
                        if (pi != null)
                        {
                            conversionColumn.DataType = pi.PropertyType;
                        }
                        else
                        {
                            conversionColumn.DataType = typeof (string);
                        }
                        if (!conversionColumn.AutoIncrement)
                        {
                            conversionColumn.DefaultValue = ConvertItem(defaultValue);
                        }
                    }
                    retTable.Columns.Add(conversionColumn);
                }
            }

            return retTable;
        }

        /// <summary>
        /// Same mapping as DatatypeCreateDataTable but producing a FastTable, keeping the columns
        /// that are not excluded in their original order.
        /// </summary>
        public static FastTable DatatypeCreateFastTable(FastTable table)
        {
            FastTable retTable = new FastTable();

            foreach (FastColumn fastColumn in table.Columns)
            {
                if (!fastColumn.ExtendedProperties.ContainsKey("ExcludeAdapter"))
                {
                    DataColumn conversionColumn = fastColumn.GetDataColumn();
                    FastColumn convFastColumn = new FastColumn(conversionColumn);
                    if (convFastColumn.DataType.Namespace != "System")
                    {
                        PropertyInfo pi = convFastColumn.DataType.GetProperty("Value");
                        if (pi != null)
                        {
                            convFastColumn.DataType = pi.PropertyType;
                        }
                        else
                        {
                            convFastColumn.DataType = typeof (string);
                        }
                        if (!conversionColumn.AutoIncrement)
                        {
                            convFastColumn.DefaultValue = ConvertItem(convFastColumn.DefaultValue);
                        }
                    }
                    retTable.Columns.Add(convFastColumn);
                }
            }

            return retTable;
        }

        public static object[] DatatypeLoadFastRow(FastTable targetTable, FastTable sourceTable, object[] currentRow)
        {
            // The source still holds excluded columns, so values are copied past them by position;
            // e.g. source A, Blob (excluded), C with row [1, bytes, 3] gives [1, 3] for a target
            // of A and C. A null row stays null, and ConvertItems returns null for it.
            if (sourceTable.Columns.Count != targetTable.Columns.Count)
            {
                object[] reorderedRow = new object[targetTable.Columns.Count];
                int sourceOrd = 0;
                int destOrd = 0;
                foreach (FastColumn column in sourceTable.Columns)
                {
                    if (!column.ExtendedProperties.ContainsKey("ExcludeAdapter"))
                    {
                        if (currentRow != null)
                        {
                            reorderedRow[destOrd] = currentRow[sourceOrd];
                        }
                        destOrd++;
                    }
                    sourceOrd++;
                }
                if (currentRow != null)
                {
                    currentRow = reorderedRow;
                }
            }
            return ConvertItems(currentRow);
        }

        /// <summary>
        /// Without original values the new values are loaded with changes not accepted, giving an
        /// added row. Otherwise the original values are loaded and accepted, then the new values
        /// are written inside an edit, giving a modified row that holds both versions for
        /// DbDataAdapter.Update. Both arrays are first remapped past excluded columns as in
        /// DatatypeLoadFastRow.
        /// </summary>
        public static DataRow DatatypeLoadDataRow(DataTable table, FastTable fastTable, object[] originalRow, object[] newRow)
        {
            if (fastTable.Columns.Count != table.Columns.Count)
            {
                object[] reorderedOriginalRow = new object[table.Columns.Count];
                object[] reorderedNewRow = new object[table.Columns.Count];
                int sourceOrd = 0;
                int destOrd = 0;
                foreach (FastColumn column in fastTable.Columns)
                {
                    if (!column.ExtendedProperties.ContainsKey("ExcludeAdapter"))
                    {
                        if (originalRow != null)
                        {
                            reorderedOriginalRow[destOrd] = originalRow[sourceOrd];
                        }
                        if (newRow != null)
                        {
                            reorderedNewRow[destOrd] = newRow[sourceOrd];
                        }
                        destOrd++;
                    }
                    sourceOrd++;
                }
                if (originalRow != null)
                {
                    originalRow = reorderedOriginalRow;
                }
                if (newRow != null)
                {
                    newRow = reorderedNewRow;
                }
            }

            originalRow = ConvertItems(originalRow);
            newRow = ConvertItems(newRow);

            if (originalRow == null)
            {
                return table.LoadDataRow(newRow, false);
            }

            DataRow retRow = table.LoadDataRow(originalRow, true);
            if (newRow != null)
            {
                retRow.BeginEdit();
                for (int i = 0; i < newRow.Length; i++)
                {
                    DataColumn column = table.Columns[i];
                    // ReadOnly is lifted for the assignment and restored after, so new values
                    // reach read-only columns too.
                    bool ro = column.ReadOnly;
                    if (column.ReadOnly)
                    {
                        column.ReadOnly = false;
                    }
                    if (newRow[i] != null)
                    {
                        retRow[i] = newRow[i];
                    }
                    else
                    {
                        retRow[i] = DBNull.Value;
                    }
                    if (ro)
                    {
                        column.ReadOnly = true;
                    }
                }
                retRow.EndEdit();
            }

            return retRow;
        }

        /// <summary>
        /// Converts element by element into a new array, leaving the input unchanged; null in gives
        /// null out.
        /// </summary>
        public static object[] ConvertItems(object[] row)
        {
            if (row != null)
            {
                object[] retValues = new object[row.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    retValues[i] = ConvertItem(row[i]);
                }
                return retValues;
            }
            return null;
        }

        /// <summary>
        /// null and DBNull both come out as DBNull, and System types pass through. Other values are
        /// unwrapped: a null INullable gives DBNull, otherwise the Value property is read, and a
        /// type without one becomes its string. E.g. SqlInt32 holding 5 gives the int 5, and
        /// SqlString.Null gives DBNull.
        /// </summary>
        public static object ConvertItem(object val)
        {
            if (val != null)
            {
                if (!(val is DBNull) && val.GetType().Namespace != "System")
                {
                    INullable inval = val as INullable;
                    if (inval != null && inval.IsNull)
                    {
                        return DBNull.Value;
                    }
                    PropertyInfo pi = val.GetType().GetProperty("Value");
                    if (pi != null)
                    {
                        try
                        {
                            val = pi.GetValue(val, null);
                        }
                        catch (TargetInvocationException exc)
                        {
                            // A Value getter that throws NullReferenceException or
                            // SqlNullValueException is treated as holding null; any other failure
                            // is rethrown.
                            if (exc.InnerException is NullReferenceException || exc.InnerException is SqlNullValueException)
                            {
                                return DBNull.Value;
                            }
                            throw;
                        }
                    }
                    else
                    {
                        val = val.ToString();
                    }
                    if (val == null)
                    {
                        return DBNull.Value;
                    }
                    return val;
                }
                return val;
            }
            return DBNull.Value;
        }

        public static FastTable DatatypeCreateTable(IDataReader reader, FastReadOptions options)
        {
            FastTable table = new FastTable();

            // Each schema row describes one result column; IsAutoIncrement and IsIdentity are read
            // only when the provider's schema table has those columns.
            DataTable schemaTable = reader.GetSchemaTable();
            Hashtable usedColumnNames = new Hashtable();
            bool useAutoIncrement = schemaTable.Columns.Contains("IsAutoIncrement");
            bool useIsIdentity = schemaTable.Columns.Contains("IsIdentity");

            foreach (DataRow schemaRow in schemaTable.Rows)
            {
                DataColumn col = new DataColumn((string)schemaRow["ColumnName"], (Type)schemaRow["DataType"]);
                if (col.DataType.Namespace != "System")
                {
                    PropertyInfo pi = col.DataType.GetProperty("Value");
                    if (pi != null)
                    {
                        col.DataType = pi.PropertyType;
                    }
                    else
                    {
                        col.DataType = typeof (string);
                    }
                }

                #region Is this a lob?
                // Without ReadLobs, byte[] columns stay in the table but are marked
                // ExcludeAdapter, so DatatypeReadRow skips them and update tables leave them out.
                if (!options.ReadLobs && col.DataType == typeof(byte[]))
                {
                    col.ExtendedProperties["ExcludeAdapter"] = true;
                }
                #endregion

                if (useAutoIncrement)
                {
                    object value = schemaRow["IsAutoIncrement"];
                    if (value is bool)
                    {
                        if ((bool)value)
                        {
                            col.AutoIncrement = true;
                        }
                    }
                }
                // AllowDBNull is cleared only for an explicit false; DBNull keeps the default of
                // allowing nulls.
                object o = schemaRow["AllowDBNull"];
                if (o is bool)
                {
                    if (!(bool)o)
                    {
                        col.AllowDBNull = false;
                    }
                }

                bool assigned = false;
                // A repeated name gets the count of its earlier uses appended, retried until
                // unique; e.g. ID, ID, ID become ID, ID1, ID2, and a generated name that is
                // already taken gets another suffix.
                while (!assigned)
                {
                    if (!usedColumnNames.Contains(col.ColumnName))
                    {
                        usedColumnNames[col.ColumnName] = 1;
                        assigned = true;
                    }
                    else
                    {
                        int countColumn = (int) usedColumnNames[col.ColumnName];
                        usedColumnNames[col.ColumnName] = countColumn + 1;
                        col.ColumnName = col.ColumnName + countColumn.ToString(CultureInfo.CurrentCulture);
                    }
                }

                table.Columns.Add(new FastColumn(col));

                if (useIsIdentity)
                {
                    o = schemaRow["IsIdentity"];
                }
                else
                {
                    o = null;
                }

                // Only a boolean true sets the IsIdentity flag; DBNull, or a schema table with no
                // IsIdentity column, leaves it unset.
                if (o != null && !(o is DBNull) && (bool) o)
                {
                    col.ExtendedProperties["IsIdentity"] = true;
                }
            }
            return table;
        }
    }
}
