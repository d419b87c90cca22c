/*
 * Checks converting FastTables to DataTables and building FastTables from readers. Each row must
 * appear once, with a DataRowState that matches its FastRowState, and large changed tables must
 * convert in full. DBNull schema flags must be tolerated, and SqlTypes must become CLR types.
 * SchemaReader fakes a data reader through RealProxy.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Xunit;

namespace Quest.FastData.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void EachRowIsConvertedOnceInItsState()
        {
            FastTable table = TestTables.People("A", "B", "C", "D");
            table.Columns["Id"].Unique = true;
            table.Rows[0]["Name"] = "A2";
            table.AddRow(new object[] { 5, "E" });
            // Ids 1 to 4, with 1 modified, 2 deleted and 5 added, give one Added, one Deleted, one
            // Modified and two Unchanged rows: five in all.
            table.Rows.RemoveAt(1);

            IFastTask task = null;
            // The call fills in task, and by the end its finished steps equal its total.
            DataTable result = table.GetDataTable(new DefaultFastConversion(), ref task, null);
            Assert.Equal(5, result.Rows.Count);
            Assert.Equal(new[] { DataRowState.Added, DataRowState.Deleted, DataRowState.Modified, DataRowState.Unchanged, DataRowState.Unchanged },
                result.Rows.Cast<DataRow>().Select(r => r.RowState).OrderBy(s => s.ToString()).ToArray());
            Assert.Equal(task.TotalSteps, task.FinishedSteps);
        }

        [Fact]
        public void LargeTablesWithChangesConvert()
        {
            foreach (int count in new[] { 2048, 5000 })
            {
                FastTable table = TestTables.People();
                for (int i = 0; i < count; i++)
                {
                    table.AddRowAccepted(new object[] { i, "N" + i });
                }
                // Only the last row changes, and each Id must still appear exactly once.
                table.Rows[count - 1]["Name"] = "changed";
                DataTable result = table.GetDataTable(new DefaultFastConversion());
                Assert.Equal(count, result.Rows.Count);
                Assert.Equal(Enumerable.Range(0, count), result.Rows.Cast<DataRow>().Select(r => (int)r["Id"]).OrderBy(i => i));
            }
        }

        /// <summary>
        /// A reader that answers only GetSchemaTable, with the given table.
        /// </summary>
        private sealed class SchemaReader : RealProxy
        {
            private readonly DataTable schema;

            public SchemaReader(DataTable schema) : base(typeof(IDataReader))
            {
                this.schema = schema;
            }

            /// <summary>
            /// Every call on the proxy returns the schema table, whatever the method, so only
            /// GetSchemaTable gives a usable answer.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                return new ReturnMessage(schema, null, 0, null, (IMethodCallMessage)msg);
            }
        }

        [Fact]
        public void SchemaFlagsMayBeDBNull()
        {
            DataTable source = new DataTable();
            source.Columns.Add("Id", typeof(int));
            DataTable schema = source.CreateDataReader().GetSchemaTable();
            schema.Rows[0]["IsAutoIncrement"] = DBNull.Value;
            schema.Rows[0]["AllowDBNull"] = DBNull.Value;
            // IsAutoIncrement and AllowDBNull are DBNull here, and both conversions must still
            // read the column name.
            IDataReader reader = (IDataReader)new SchemaReader(schema).GetTransparentProxy();

            Assert.Equal("Id", new DefaultFastConversion().CreateTable(reader, new FastReadOptions(false, true)).Columns[0].ColumnName);
            Assert.Equal("Id", new SystemDatatypeConversion().CreateTable(reader, new FastReadOptions(false, true)).Columns[0].ColumnName);
        }

        [Fact]
        public void SqlTypeDefaultsAreConverted()
        {
            FastTable table = new FastTable();
            // The SqlInt32 default of 42 has to come out as the int 42 in the DataTable column.
            table.Columns.Add("Value", typeof(SqlInt32)).DefaultValue = new SqlInt32(42);
            table.AddRowAccepted(new object[] { new SqlInt32(1) });
            table.AddRow(new object[] { new SqlInt32(2) });

            DataTable result = table.GetDataTable(new SystemDatatypeConversion());
            Assert.Equal(typeof(int), result.Columns[0].DataType);
            Assert.Equal(42, result.Columns[0].DefaultValue);
            // Only the row added after the accepted one counts as a change.
            Assert.Single(table.GetChanges(new SystemDatatypeConversion()).Rows.Cast<DataRow>());
        }
    }
}
