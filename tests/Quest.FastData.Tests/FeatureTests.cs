/*
 * Exercises each part of the library once: building and editing tables in memory, change tracking
 * and edit sessions, sorting, finding and indexes, filtered views and relations, copying, LINQ,
 * DataTable conversion, filling and writing back through a SQLite adapter, saving and loading,
 * spooling to disk, captions, data binding and showing a table in a window. TestTables supplies
 * the People tables and databases. The assembly attribute turns off xUnit's parallel runs for the
 * whole test assembly, so these tests run one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using DevExpress.Data;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quest.FastData.Tests
{
    /// <summary>
    /// One test for each feature of the library.
    /// </summary>
    public class FeatureTests
    {
        [Fact]
        public void BuildTableInMemory()
        {
            FastTable table = new FastTable();
            FastColumn id = table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name");
            table.Rows.Add(new object[] { 1, "A" });
            table.AddRow(new object[] { 2, DBNull.Value });
            // AddRowEmpty yields a row whose values are all null, as the IsNull check and the
            // NULL, NULL line in the CSV show.
            FastRow empty = table.AddRowEmpty();
            table.AddRowAccepted(new object[] { 4, "D" });
            table.ConvertAdded = true;
            // With ConvertAdded on, the string "5" is stored as the int 5 in the Id column.
            table.AddRow(new object[] { "5", "E" });

            Assert.Equal(5, table.Count);
            Assert.Equal(1, table.Rows[0][0]);
            // Column names are matched without regard to case.
            Assert.Equal("A", table.Rows[0]["name"]);
            Assert.Equal(5, table.Rows[4][id]);
            Assert.True(table.Rows[1].IsNull("Name"));
            Assert.True(empty.IsNull(id));
            // ToString joins values with a comma and a space, and writes DBNull and null as NULL.
            Assert.Equal("2, NULL", table.Rows[1].ToString());
            // ToCsv writes one line per row. The expected text is rewritten with the platform's
            // newline.
            Assert.Equal("1, A\r\n2, NULL\r\nNULL, NULL\r\n4, D\r\n5, E\r\n".Replace("\r\n", Environment.NewLine), table.ToCsv());

            table.AcceptChanges();
            // Inserting a column gives every row an empty slot at index 1, and removing the column
            // shifts Name back.
            table.Columns.Insert(1, new FastColumn("Code"));
            table.Rows[0]["Code"] = "x";
            Assert.Equal("1, x, A", table.Rows[0].ToString());
            table.AcceptChanges();
            table.Columns.Remove("Code");
            Assert.Equal("1, A", table.Rows[0].ToString());
        }

        [Fact]
        public void TrackChanges()
        {
            FastTable table = TestTables.People("A", "B", "C");
            Assert.False(table.HasChanges);
            table.Rows[0]["Name"] = "A2";
            table.AddRow(new object[] { 4, "D" });
            // A2 modified, D added and B deleted give three changes.
            table.Rows.Remove(table.Rows[1]);

            Assert.True(table.HasChanges);
            Assert.Equal(FastRowState.Modified, table.Rows[0].RowState);
            Assert.Equal("A", table.Rows[0]["Name", FastRowVersion.Original]);
            Assert.Equal(FastRowState.Added, table.Rows[2].RowState);
            Assert.Single(table.GetRowsForInsert());
            Assert.Equal(3, table.GetChanges().Count);
            Assert.Equal(1, table.Rows.DeletedRows.Count);

            // Rejecting one row restores only that row's A. Rejecting the table also drops D and
            // brings B back, possibly in another place, so the names are sorted before they are
            // compared.
            table.Rows[0].RejectChanges();
            Assert.Equal("A", table.Rows[0]["Name"]);
            table.RejectChanges();
            Assert.False(table.HasChanges);
            Assert.Equal(new object[] { "A", "B", "C" }, TestTables.Column(table, "Name").OrderBy(n => n).ToArray());

            table.Rows[0]["Name"] = "A3";
            // AcceptChanges makes the edit the current value and leaves no change.
            table.AcceptChanges();
            Assert.False(table.HasChanges);
            Assert.Equal(FastRowState.Current, table.Rows[0].RowState);
        }

        [Fact]
        public void EditSessions()
        {
            FastTable table = TestTables.People("A", "B");
            FastRow row = table.Rows[0];
            row.BeginEdit();
            row["Name"] = "X";
            // Cancelling inside an edit session restores A and leaves no change.
            row.CancelEdit();
            Assert.Equal("A", row["Name"]);
            Assert.False(table.HasChanges);

            row.BeginEdit();
            row["Name"] = "Y";
            // Ending the session keeps Y and marks the row Modified.
            row.EndEdit();
            Assert.Equal(FastRowState.Modified, row.RowState);

            FastRow added = (FastRow)((IBindingList)table).AddNew();
            added["Id"] = 3;
            // An AddNew row joins the table only when its edit ends. A cancelled one is removed,
            // so the count stays at 3.
            added.EndEdit();
            Assert.Equal(3, table.Count);
            Assert.Equal(FastRowState.Added, added.RowState);

            FastRow cancelled = (FastRow)((IBindingList)table).AddNew();
            cancelled.CancelEdit();
            Assert.Equal(3, table.Count);
        }

        [Fact]
        public void SortAndFind()
        {
            FastTable table = TestTables.People("b", "a", "c");
            // Setting SortColumn reorders Rows at once.
            table.SortColumn = table.Columns["Name"];
            Assert.Equal(new object[] { "a", "b", "c" }, TestTables.Column(table, "Name"));
            table.SortDirection = ListSortDirection.Descending;
            Assert.Equal(new object[] { "c", "b", "a" }, TestTables.Column(table, "Name"));
            // Find returns a position in the current sort order: in c, b, a the name a is at
            // position 2.
            Assert.Equal(2, table.Find("Name", "a"));
            Assert.Equal(3, table.FindFirstRow(table.Columns["Name"], "c")["Id"]);

            // A new row goes to its sorted place. Sorted descending as strings, bb falls between c
            // and b.
            table.AddRow(new object[] { 4, "bb" });
            Assert.Equal(new object[] { "c", "bb", "b", "a" }, TestTables.Column(table, "Name"));

            IBindingList list = table;
            // A sort applied through IBindingList replaces the sort on Name, and Id 2 is then at
            // position 1.
            list.ApplySort(((ITypedList)table).GetItemProperties(null)["Id"], ListSortDirection.Ascending);
            Assert.Equal(new object[] { 1, 2, 3, 4 }, TestTables.Column(table, "Id"));
            Assert.Equal(1, table.Find("Id", 2));
        }

        [Fact]
        public void IndexColumns()
        {
            FastTable table = TestTables.People("a", "b", "a");
            FastColumn name = table.Columns["Name"];
            Assert.True(table.AddIndex(name));
            FastIndex index = table.GetColumnIndex(name);
            // The index groups rows by Name, so a maps to two rows.
            Assert.Equal(2, index.GetRows("a").Count);

            table.AddRowAccepted(new object[] { 4, "a" });
            table.Rows.RemoveAt(0);
            // The index follows later adds and removals: Id 1 leaves and Id 4 joins, which gives 3
            // and 4.
            Assert.Equal(new object[] { 3, 4 }, index.GetFastRows("a").Select(r => r["Id"]).ToArray());
            Assert.Equal(2, index.IndexOrdinality);

            // After RemoveIndex, GetColumnIndex returns null for the column.
            Assert.True(table.RemoveIndex(name));
            Assert.Null(table.GetColumnIndex(name));
        }

        [Fact]
        public void FilteredViews()
        {
            FastTable table = TestTables.People("a", "b", "a");
            // The view keeps the rows whose column 1, Name, equals a: Ids 1 and 3.
            FastView view = new FastView(table, new int[] { 1 }, new object[] { "a" });
            Assert.Equal(2, view.Rows.Count);

            table.AddRow(new object[] { 4, "a" });
            table.Rows.RemoveAt(0);
            // The view is live: the added Id 4 appears, and the removed Id 1 is gone.
            Assert.Equal(new object[] { 3, 4 }, view.Rows.Cast<FastRow>().Select(r => r["Id"]).ToArray());

            FastTable copy = view.ToTable();
            Assert.Equal(2, copy.Count);
            Assert.Equal(2, copy.Columns.Count);
            // ToTable with a list of names copies only those columns.
            FastTable ids = view.ToTable(new string[] { "Id" });
            Assert.Equal("3\r\n4\r\n".Replace("\r\n", Environment.NewLine), ids.ToCsv());

            // IdAbove(2) keeps Ids 3 and 4.
            FastView selected = new FastView(table, new TestTables.IdAbove(2));
            Assert.Equal(2, ((ICollection)selected).Count);
            view.Dispose();
            selected.Dispose();
        }

        [Fact]
        public void Relations()
        {
            FastTable parent = TestTables.People("P1", "P2");
            FastTable child = new FastTable();
            child.Columns.Add("ParentId", typeof(int));
            child.Columns.Add("Item");
            child.AddRowAccepted(new object[] { 1, "x" });
            child.AddRowAccepted(new object[] { 2, "y" });
            child.AddRowAccepted(new object[] { 1, "z" });

            FastSet set = new FastSet();
            set.Tables.Add(parent);
            set.Tables.Add(child);
            // The relation joins parent Id to child ParentId. Child rows with ParentId 1, 2 and 1
            // give parent 1 two items and parent 2 one.
            set.Relations.Add(new FastRelation("Items", parent, new FastColumn[] { parent.Columns["Id"] }, child, new FastColumn[] { child.Columns["ParentId"] }));

            // Adding the tables to the set links them back to it, and the relation shows up on
            // both tables.
            Assert.Same(set, parent.FastSet);
            Assert.Equal(1, parent.ChildRelations.Count);
            Assert.Equal(1, child.ParentRelations.Count);
            IRelationList relations = parent;
            Assert.Equal(1, relations.RelationCount);
            Assert.Equal("Items", relations.GetRelationName(0, 0));
            Assert.Equal(2, relations.GetDetailList(0, 0).Count);
            // A row answers IRelationList for itself. Called with -1 as the row index, it returns
            // parent 2's single item, y.
            Assert.Equal(1, ((IRelationList)parent.Rows[1]).GetDetailList(-1, 0).Count);

            FastView parents = new FastView(parent, new int[] { 1 }, new object[] { "P1" });
            IList details = ((IRelationList)parents).GetDetailList(0, 0);
            child.AddRowAccepted(new object[] { 1, "w" });
            // A detail list taken from a view stays live, so the child added afterwards appears in
            // it.
            Assert.Equal(new object[] { "x", "z", "w" }, details.Cast<FastRow>().Select(r => r["Item"]).ToArray());
        }

        [Fact]
        public void Copy()
        {
            FastTable table = TestTables.People("A", "B");
            table.Rows[0]["Name"] = "A2";
            // Clone copies only the columns, while Copy below copies the rows and their pending
            // changes as well.
            FastTable clone = table.Clone();
            Assert.Equal(0, clone.Count);
            Assert.Equal(2, clone.Columns.Count);

            FastTable copy = table.Copy();
            Assert.True(copy.Equals(table));
            Assert.True(copy.HasChanges);
            // Editing the copy leaves the original untouched and makes the two tables unequal.
            copy.Rows[1]["Name"] = "B2";
            Assert.False(copy.Equals(table));
            Assert.Equal("B", table.Rows[1]["Name"]);

            FastTable target = TestTables.People("Z");
            // CloneTo gives the target the source's columns and drops its rows.
            table.CloneTo(target);
            Assert.Equal(0, target.Count);
            Assert.Equal("Name", target.Columns[1].ColumnName);

            Dictionary<string, string> names = new Dictionary<string, string>();
            names.Add("Name", "Full name");
            // CreateTable builds a table from a single row. The dictionary maps Name to the
            // caption that the first column must show.
            FastTable single = FastTable.CreateTable(table.Rows[1], names);
            Assert.Equal("Full name", single.Columns[0].Caption);
            Assert.Equal("B", single.Rows[0][0]);

            // Clear drops the rows and the changes, and Reset also drops the columns.
            table.Clear();
            Assert.Equal(0, table.Count);
            Assert.False(table.HasChanges);
            copy.Reset();
            Assert.Equal(0, copy.Columns.Count);
        }

        [Fact]
        public void Linq()
        {
            FastTable table = TestTables.People("A", "B", "C");
            Assert.Equal(new object[] { "B", "C" }, table.AsEnumerable().Where(r => (int)r["Id"] >= 2).Select(r => r["Name"]).ToArray());
            // CopyToFastTable builds a new table from the selected rows, Ids 1 and 3, with no
            // pending changes.
            FastTable copy = table.AsEnumerable().Where(r => (int)r["Id"] != 2).CopyToFastTable();
            Assert.Equal("1, A\r\n3, C\r\n".Replace("\r\n", Environment.NewLine), copy.ToCsv());
            Assert.False(copy.HasChanges);
        }

        [Fact]
        public void DataTableConversion()
        {
            DataTable source = new DataTable("Source");
            source.Columns.Add("Id", typeof(int));
            source.Columns.Add("Name", typeof(string));
            source.Rows.Add(1, "A");
            source.Rows.Add(2, "B");
            // The FastTable takes the DataTable's name, columns and rows.
            FastTable table = new FastTable(source);
            Assert.Equal("Source", table.TableName);
            Assert.Equal("2, B", table.Rows[1].ToString());

            table.Rows[0]["Name"] = "A2";
            DataTable changes = table.GetChanges(new DefaultFastConversion());
            Assert.Single(changes.Rows.Cast<DataRow>());
            Assert.Equal(DataRowState.Modified, changes.Rows[0].RowState);

            IFastTask task = null;
            bool disposed = false;
            // The test checks that the object returned by the handler has been disposed by the
            // time GetDataTable returns, and that the task reports every step finished.
            DataTable all = table.GetDataTable(new DefaultFastConversion(), ref task, (sender, started) => new Disposer(() => disposed = true));
            Assert.Equal(2, all.Rows.Count);
            Assert.Equal("A2", all.Rows[0]["Name"]);
            Assert.Equal(task.TotalSteps, task.FinishedSteps);
            Assert.True(disposed);

            IFastTask cancelled = null;
            // Cancelling the task as soon as it starts makes GetDataTable return null.
            Assert.Null(table.GetDataTable(null, ref cancelled, (sender, started) => { started.Cancel(); return null; }));

            FastTable sql = new FastTable();
            sql.Columns.Add("Value", typeof(SqlInt32));
            sql.AddRowAccepted(new object[] { new SqlInt32(7) });
            sql.AddRowAccepted(new object[] { SqlInt32.Null });
            // SystemDatatypeConversion turns SqlInt32 columns into int, and SqlInt32.Null into
            // DBNull.
            DataTable converted = sql.GetDataTable(new SystemDatatypeConversion());
            Assert.Equal(typeof(int), converted.Columns[0].DataType);
            Assert.Equal(7, converted.Rows[0][0]);
            Assert.Equal(DBNull.Value, converted.Rows[1][0]);
        }

        /// <summary>
        /// Runs the given action when it is disposed, so the test can see when the handler's object
        /// is released.
        /// </summary>
        private sealed class Disposer : IDisposable
        {
            private readonly Action action;

            public Disposer(Action action)
            {
                this.action = action;
            }

            public void Dispose()
            {
                action();
            }
        }

        [Fact]
        public void FillFromDatabase()
        {
            using (SqliteConnection connection = TestTables.Database("A", "B", "C"))
            {
                // Two statements give two result sets, and so two tables.
                FastDataAdapter adapter = new FastDataAdapter(new SqliteDataAdapter("SELECT Id, Name FROM People ORDER BY Id; SELECT Name FROM People WHERE Id = 2", connection));
                List<FastTable> tables = adapter.Fill();
                Assert.Equal(2, tables.Count);
                Assert.Equal(3, tables[0].Count);
                Assert.Equal("C", tables[0].Rows[2]["Name"]);
                Assert.Equal("B", tables[1].Rows[0]["Name"]);
                Assert.False(tables[0].HasChanges);

                // FillSchema returns the same tables with columns but no rows.
                List<FastTable> schema = adapter.FillSchema();
                Assert.Equal(2, schema.Count);
                Assert.Equal(0, schema[0].Count);

                FastTable table = new FastTable();
                // ReadRows 2 stops the fill after two rows, and Fill(table) fills the table it is
                // given.
                adapter.ReadRows = 2;
                adapter.Fill(table);
                Assert.Equal(2, table.Count);
                Assert.Equal("Name", table.Columns[1].ColumnName);

                // Cancelling as soon as the schema is ready makes Fill throw FastDataException.
                adapter.SchemaReady += (sender, args) => adapter.Cancel();
                Assert.Throws<FastDataException>(() => adapter.Fill());
            }
        }

        [Fact]
        public void FillInBackground()
        {
            using (SqliteConnection connection = TestTables.Database("A", "B", "C"))
            {
                FastDataAdapter adapter = new FastDataAdapter(new SqliteDataAdapter("SELECT Id, Name FROM People ORDER BY Id", connection));
                FastTable table = null;
                bool started = false;
                ManualResetEvent paused = new ManualResetEvent(false);
                ManualResetEvent done = new ManualResetEvent(false);
                // The table is taken from SchemaReady, before any rows are read into it.
                adapter.SchemaReady += (sender, args) => table = (FastTable)args.Table;
                adapter.PausingRead += (sender, args) => paused.Set();
                adapter.Done += (sender, args) => done.Set();
                adapter.ReadRows = 2;
                // With ReadRows 2 the background fill pauses after two rows and raises
                // PausingRead. Every wait below is bounded at 10 seconds.
                adapter.FillBackground(null, (sender, task) => { started = true; return null; });

                Assert.True(paused.WaitOne(10000));
                Assert.True(started);
                Assert.True(adapter.IsAlive);
                Assert.True(adapter.IsPaused);
                Assert.Equal(2, table.Count);
                Assert.Contains("SELECT Id, Name", adapter.Description);

                // Setting ReadRows to -1 resumes the fill to the end. Done then fires, and the
                // polling loop gives the thread about a second to stop.
                adapter.ReadRows = -1;
                Assert.True(done.WaitOne(10000));
                Assert.Equal(3, table.Count);
                for (int i = 0; i < 100 && adapter.IsAlive; i++)
                {
                    Thread.Sleep(10);
                }
                Assert.False(adapter.IsAlive);

                done.Reset();
                adapter.ReadRows = 1;
                adapter.FillBackground();
                // Cancelling right after the start still raises Done, and Cancelled is then true.
                adapter.Cancel();
                Assert.True(done.WaitOne(10000));
                Assert.True(adapter.Cancelled);
            }
        }

        [Fact]
        public void WriteChangesBack()
        {
            using (SqliteConnection connection = TestTables.Database("A", "B", "C"))
            {
                SqliteDataAdapter dbAdapter = new SqliteDataAdapter("SELECT Id, Name FROM People", connection);
                new SqliteCommandBuilder(dbAdapter);
                FastDataAdapter adapter = new FastDataAdapter(dbAdapter);
                FastTable table = adapter.Fill()[0];
                table.Rows[0]["Name"] = "A2";
                table.AddRow(new object[] { 4L, "D" });
                table.Rows.RemoveAt(1);

                // One update, one insert and one delete give a count of 3, and the database then
                // holds A2, C and D.
                Assert.Equal(3, adapter.Update(table));
                Assert.Equal(new List<string> { "A2", "C", "D" }, TestTables.Names(connection));
            }
        }

        [Fact]
        public void SaveAndLoad()
        {
            FastTable table = new FastTable();
            // There is one column per value, typed from that value.
            object[] values = { true, (byte)1, (sbyte)-1, (short)-2, (ushort)2, -3, 3u, -4L, 4ul, 5.5m, 6.5, 7.5f, "s", new DateTime(2020, 1, 2, 3, 4, 5), new byte[] { 1, 2 }, new SqlInt32(8) };
            for (int i = 0; i < values.Length; i++)
            {
                table.Columns.Add("C" + i, values[i].GetType());
            }
            table.AddRowAccepted(values);
            table.AddRowAccepted(new object[values.Length]);
            // Row 1 is all nulls, and setting the int column C5 to DBNull makes it Modified with
            // null as its original value. The binary round trip below has to keep both.
            table.Rows[1]["C5"] = DBNull.Value;

            MemoryStream stream = new MemoryStream();
            // Saving and then loading through the stream constructor has to reproduce every value,
            // including the byte array and the SqlInt32.
            table.SaveToStream(stream);
            stream.Position = 0;
            FastTable loaded = new FastTable(stream);
            Assert.Equal(table.ToCsv(), loaded.ToCsv());
            Assert.Equal(new byte[] { 1, 2 }, loaded.Rows[0]["C14"]);
            Assert.Equal(typeof(SqlInt32), loaded.Rows[0]["C15"].GetType());

            stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, table);
            stream.Position = 0;
            FastTable deserialized = (FastTable)new BinaryFormatter().Deserialize(stream);
            Assert.Equal(table.ToCsv(), deserialized.ToCsv());
            Assert.Equal(FastRowState.Modified, deserialized.Rows[1].RowState);
            Assert.Null(deserialized.Rows[1]["C5", FastRowVersion.Original]);

            // A serializer for int[] is registered before a table with an int[] column is saved
            // and loaded.
            FastSerialize.RegisterTypeSerializer(typeof(int[]), new FastArraySerialize(typeof(int)));
            FastTable arrays = new FastTable();
            arrays.Columns.Add("Values", typeof(int[]));
            arrays.AddRowAccepted(new object[] { new int[] { 1, 2, 3 } });
            stream = new MemoryStream();
            arrays.SaveToStream(stream);
            stream.Position = 0;
            Assert.Equal(new int[] { 1, 2, 3 }, new FastTable(stream).Rows[0][0]);
        }

        [Fact]
        public void SpoolToDisk()
        {
            // TestTables.Spooled gives 10,000 rows. A full collection and the pending finalizers
            // run before any row is read back.
            FastTable table = TestTables.Spooled();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(10000, table.Count);
            Assert.Equal("Row 2500", table.Rows[2500]["Name"]);
            int sum = 0;
            foreach (FastRow row in table.Rows)
            {
                sum += (int)row["Id"];
            }
            // The expected 9999 × 10000 / 2 = 49,995,000 is the sum of Ids 0 to 9999, one per row.
            Assert.Equal(9999 * 10000 / 2, sum);
            FastUtil.CleanupSpool();

            // The question asked when the temp drive is low on space, answered Yes to go on.
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };
            // Each 50 ms tick looks for a visible ConfirmDialog. Once one is found, the timer
            // stops and the dialog's AcceptButton, Yes, is clicked, which ends ShowThisDialog.
            answer.Tick += (sender, args) =>
            {
                ConfirmDialog dialog = Application.OpenForms.OfType<ConfirmDialog>().FirstOrDefault();
                if (dialog != null && dialog.Visible)
                {
                    answer.Stop();
                    dialog.AcceptButton.PerformClick();
                }
            };
            answer.Start();
            // The timer ticks while the modal dialog runs its own message loop.
            Assert.Equal(DialogResult.Yes, ConfirmDialog.ShowThisDialog(12.5));
        }

        [Fact]
        public void CaptionsAndColumns()
        {
            FastTable table = TestTables.People("A");
            FastColumn name = new FastColumn("Full", typeof(string), "Full");
            table.Columns.Add(name);
            List<ListChangedType> changes = new List<ListChangedType>();
            table.Columns.ListChanged += (sender, args) => changes.Add(args.ListChangedType);

            // Caption lookup ignores case. A rename raises one PropertyDescriptorChanged and
            // changes the bound DisplayName.
            Assert.True(FastUtil.RenameCaption(table, "full", "Full name"));
            Assert.Equal("Full name", ((ITypedList)table).GetItemProperties(null)["Full"].DisplayName);
            Assert.Equal(ListChangedType.PropertyDescriptorChanged, changes.Single());
            // Hiding a column sets its caption to empty, and a missing column makes RenameCaption
            // return false.
            Assert.True(FastUtil.HideColumn(table, "Full"));
            Assert.Equal("", name.Caption);
            Assert.False(FastUtil.RenameCaption(table, "Missing", "x"));

            name.MaxLength = 20;
            // GetDataColumn carries over the column's name, MaxLength and type.
            DataColumn column = name.GetDataColumn();
            Assert.Equal("Full", column.ColumnName);
            Assert.Equal(20, column.MaxLength);
            Assert.Equal(typeof(string), column.DataType);
        }

        [Fact]
        public void DataBinding()
        {
            FastTable table = TestTables.People("A", "B");
            PropertyDescriptorCollection properties = ((ITypedList)table).GetItemProperties(null);
            // There is one property descriptor per column, in column order and typed by the column
            // type.
            Assert.Equal(new[] { "Id", "Name" }, properties.Cast<PropertyDescriptor>().Select(p => p.Name).ToArray());
            Assert.Equal(typeof(int), properties[0].PropertyType);
            IBindingList list = table;
            Assert.True(list.SupportsChangeNotification && list.SupportsSorting && list.AllowNew);
            Assert.Equal("B", properties[1].GetValue(list[1]));

            List<ListChangedEventArgs> listChanges = new List<ListChangedEventArgs>();
            List<FastRowChangedArgs> rowChanges = new List<FastRowChangedArgs>();
            list.ListChanged += (sender, args) => listChanges.Add(args);
            table.RowChanged += (sender, args) => rowChanges.Add(args);

            // Writing through a descriptor raises RowUpdated. RemoveAt raises ItemDeleted on the
            // list and RowRemoved on the table.
            properties[1].SetValue(list[0], "A2");
            Assert.Equal(FastRowChangedArgs.RowOperation.RowUpdated, rowChanges.Last().Operation);
            list.RemoveAt(1);
            Assert.Equal(ListChangedType.ItemDeleted, listChanges.Last().ListChangedType);
            Assert.Equal(FastRowChangedArgs.RowOperation.RowRemoved, rowChanges.Last().Operation);

            listChanges.Clear();
            // BeginLoadData holds back ListChanged until EndLoadData, which raises a single Reset,
            // while RowChanged still reports RowAddAccepted.
            table.BeginLoadData();
            table.AddRowAccepted(new object[] { 3, "C" });
            Assert.Empty(listChanges);
            table.EndLoadData();
            Assert.Equal(ListChangedType.Reset, listChanges.Single().ListChangedType);
            Assert.Equal(FastRowChangedArgs.RowOperation.RowAddAccepted, rowChanges.Last().Operation);
        }

        [Fact]
        public void ShowTable()
        {
            FastTable table = TestTables.People("A", "B", "C");
            DataGridView grid;
            using (FastTableVisualizerForm form = TestTables.Show(table, out grid))
            {
                Assert.Equal(3, grid.Rows.Count);
                Assert.Equal(2, grid.Columns.Count);
                Assert.Equal("B", grid.Rows[1].Cells[1].Value);

                form.DataSource = new FastView(table, new int[] { 1 }, new object[] { "C" });
                // Swapping DataSource to a view of Name C rebinds the grid. DoEvents lets that
                // happen before the grid is read, leaving one row with Id 3.
                Application.DoEvents();
                Assert.Equal(1, grid.Rows.Count);
                Assert.Equal(3, grid.Rows[0].Cells[0].Value);
                form.Close();
            }
        }
    }
}
