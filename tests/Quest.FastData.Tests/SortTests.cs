/*
 * Checks that a FastTable keeps its rows ordered by the sort column when rows arrive through
 * AddRow, AddRowAccepted or Rows.Insert. It also covers a sort applied through IBindingList on a
 * column whose name contains a dot, and checks that null and DBNull values come before other
 * values in ascending order.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Quest.FastData.Tests
{
    public class SortTests
    {
        [Fact]
        public void RowsThatSortLastAreAppended()
        {
            FastTable table = TestTables.People("b", "a", "c");
            table.SortColumn = table.Columns["Name"];
            // "d" and "e" belong after every existing name, so both must land at the end whichever
            // add method is used.
            table.AddRow(new object[] { 4, "d" });
            table.AddRowAccepted(new object[] { 5, "e" });
            Assert.Equal(new object[] { "a", "b", "c", "d", "e" }, TestTables.Column(table, "Name"));
            // Inserting at index Count is the boundary case: "f" sorts last, so it must end up at
            // index 5.
            table.Rows.Insert(table.Count, new object[] { 6, "f" });
            Assert.Equal("f", table.Rows[5]["Name"]);

            FastTable empty = TestTables.People();
            // Sorting an empty table and then adding to it must not fail, because there is no
            // existing row to compare against.
            empty.SortColumn = empty.Columns["Id"];
            empty.AddRowAccepted(new object[] { 1, "x" });
            Assert.Equal(1, empty.Count);
        }

        [Fact]
        public void ColumnsWithDotsInTheirNameSort()
        {
            FastTable table = new FastTable();
            table.Columns.Add("order.id", typeof(int));
            table.AddRowAccepted(new object[] { 2 });
            table.AddRowAccepted(new object[] { 1 });
            // The descriptor comes from ITypedList rather than a lookup by name, so the dotted
            // name "order.id" reaches ApplySort unchanged.
            PropertyDescriptor property = ((ITypedList)table).GetItemProperties(null)[0];
            ((IBindingList)table).ApplySort(property, ListSortDirection.Ascending);
            // 0 sorts ahead of every existing row, so it has to be placed first rather than
            // appended.
            table.AddRow(new object[] { 0 });
            table.AddRowAccepted(new object[] { 3 });
            Assert.Equal(new object[] { 0, 1, 2, 3 }, TestTables.Column(table, "order.id"));
        }

        [Fact]
        public void NullsSortFirst()
        {
            FastTable table = TestTables.People("b", null, "a", DBNull.Value);
            table.SortColumn = table.Columns["Name"];
            // Skip(2) passes over the two null rows, which sort first; the test does not fix their
            // order relative to each other.
            Assert.Equal(new object[] { "a", "b" }, TestTables.Column(table, "Name").Skip(2).ToArray());
            Assert.True(table.Rows[0].IsNull("Name") && table.Rows[1].IsNull("Name"));
            // Either of the two null rows may be the one found, so any index from 0 to 1 is
            // accepted.
            Assert.InRange(table.Find("Name", null), 0, 1);
            table.SortDirection = ListSortDirection.Descending;
            Assert.Equal(new object[] { "b", "a" }, TestTables.Column(table, "Name").Take(2).ToArray());
        }
    }
}
