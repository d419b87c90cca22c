/*
 * Checks what adding, removing, inserting and replacing columns does to existing rows, open edit
 * sessions, views, captions and saved copies. Coded builds a three-row accepted table whose Code
 * column sits between Id and Name, so removing Code moves Name to index 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace Quest.FastData.Tests
{
    public class ColumnChangeTests
    {
        private static FastTable Coded()
        {
            FastTable table = new FastTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Code", typeof(string));
            table.Columns.Add("Name", typeof(string));
            table.AddRowAccepted(new object[] { 1, "x", "Ann" });
            table.AddRowAccepted(new object[] { 2, "y", "Bob" });
            table.AddRowAccepted(new object[] { 3, "x", "Cid" });
            return table;
        }

        [Fact]
        public void RemovedColumnLeavesNoSlot()
        {
            FastTable table = Coded();
            // The edit session is still open when the column goes, so the session's saved copy of
            // the row has to shrink too.
            table.Rows[1].BeginEdit();
            table.Rows[1]["Name"] = "Bo";
            table.Columns.Remove("Code");

            Assert.Equal(new object[] { 1, "Ann" }, table.Rows[0].ItemArray);
            FastRow edited = table.Rows[1];
            // Cancelling restores Bob and drops the Code slot, which gives {2, "Bob"} rather than
            // a row of three values.
            edited.CancelEdit();
            Assert.Equal(new object[] { 2, "Bob" }, edited.ItemArray);

            FastTable expected = new FastTable();
            expected.Columns.Add("Id", typeof(int));
            expected.Columns.Add("Name", typeof(string));
            expected.AddRowAccepted(new object[] { 1, "Ann" });
            expected.AddRowAccepted(new object[] { 2, "Bob" });
            expected.AddRowAccepted(new object[] { 3, "Cid" });
            // With the edit cancelled, the table matches one built with only Id and Name, and
            // saving and conversion both handle the shorter rows.
            Assert.True(table.Equals(expected));
            table.SaveToStream(new MemoryStream());
            Assert.Equal(3, table.GetDataTable(new DefaultFastConversion()).Rows.Count);
        }

        [Fact]
        public void AddedColumnWidensTheEditSession()
        {
            FastTable table = Coded();
            object[] before = table.Rows[0].ItemArray;
            table.Rows[0].BeginEdit();
            table.Rows[0]["Name"] = "Anna";
            List<FastRowChangedArgs> moves = new List<FastRowChangedArgs>();
            table.RowChanged += (sender, args) => moves.Add(args);
            // Adding a column replaces each row array. RowChanged reports the old array, the same
            // instance read before, together with the row's new array.
            table.Columns.Add("X");

            FastRow row = table.Rows[0];
            Assert.Same(before, moves[0].OldRow);
            Assert.Same(row.ItemArray, moves[0].NewRow);
            row.CancelEdit();
            // Cancelling restores Ann and leaves the new column null.
            Assert.Equal(new object[] { 1, "x", "Ann", null }, row.ItemArray);
        }

        [Fact]
        public void CaptionChangesAreSeenForEveryColumn()
        {
            FastTable table = TestTables.People("A");
            table.Columns.Add("Full", typeof(string), "Full");
            table.Columns.Insert(0, new FastColumn("First"));
            // After the insert the column order is First, Id, Name, Full, so index 2 replaces Name
            // with Nick.
            table.Columns[2] = new FastColumn("Nick", typeof(string));
            MemoryStream stream = new MemoryStream();
            table.SaveToStream(stream);
            stream.Position = 0;
            // The loaded table is checked the same way, so captions have to survive SaveToStream.
            FastTable loaded = new FastTable(stream);

            foreach (FastTable t in new[] { table, loaded })
            {
                List<ListChangedType> changes = new List<ListChangedType>();
                t.Columns.ListChanged += (sender, args) => changes.Add(args.ListChangedType);
                FastUtil.RenameCaption(t, "Full", "Full name");
                FastUtil.HideColumn(t, "First");
                ((ITypedList)t).GetItemProperties(null);
                FastUtil.RenameCaption(t, "Nick", "Nickname");
                PropertyDescriptorCollection properties = ((ITypedList)t).GetItemProperties(null);
                Assert.Equal("Full name", properties["Full"].DisplayName);
                Assert.Equal("", properties["First"].DisplayName);
                Assert.Equal("Nickname", properties["Nick"].DisplayName);
                // Three caption changes must raise three PropertyDescriptorChanged notifications,
                // and a hidden column shows an empty display name.
                Assert.Equal(3, changes.Count(change => change == ListChangedType.PropertyDescriptorChanged));
            }
        }

        [Fact]
        public void AddedColumnReachesOpenViews()
        {
            FastTable table = Coded();
            // The rows whose Code is x are Ids 1 and 3.
            FastView view = new FastView(table, new int[] { 1 }, new object[] { "x" });
            table.Columns.Add("Y");

            Assert.Equal(4, table.Rows[1].ItemArray.Length);
            Assert.Equal(new[] { 4, 4 }, view.Rows.Cast<FastRow>().Select(r => r.ItemArray.Length).ToArray());
            // The view holds the table's own row arrays, not copies, so the widened rows show up
            // in it.
            Assert.Same(table.Rows[2].ItemArray, view.Rows[1].ItemArray);
        }
    }
}
