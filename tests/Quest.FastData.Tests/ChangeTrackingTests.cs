/*
 * Checks how FastTable records adds, edits and deletes: removing added or modified rows, the
 * DeletedRows collection, and IBindingList.AddNew sessions that are committed or cancelled, with
 * and without ConvertAdded. Watch records the RowChanged operations, so each test can assert the
 * exact notifications raised after its setup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace Quest.FastData.Tests
{
    public class ChangeTrackingTests
    {
        /// <summary>
        /// Subscribe only after setup, because the handler records every later operation and the
        /// tests compare the exact list.
        /// </summary>
        private static List<FastRowChangedArgs.RowOperation> Watch(FastTable table)
        {
            List<FastRowChangedArgs.RowOperation> operations = new List<FastRowChangedArgs.RowOperation>();
            table.RowChanged += (sender, args) => operations.Add(args.Operation);
            return operations;
        }

        [Fact]
        public void RemovingAnAddedRowLeavesNoChange()
        {
            FastTable table = TestTables.People("A", "B", "C");
            FastRow added = table.AddRow(new object[] { 4, "D" });
            List<FastRowChangedArgs.RowOperation> operations = Watch(table);
            // A removed Added row vanishes entirely: there is no deleted record and no insert, and
            // the only notification is one RowRemoved.
            table.Rows.Remove(added);

            Assert.False(table.HasChanges);
            Assert.Empty(table.GetChanges());
            Assert.Empty(table.GetRowsForInsert());
            Assert.Equal(FastRowChangedArgs.RowOperation.RowRemoved, operations.Single());
        }

        [Fact]
        public void RemovingAModifiedRowDeletesItsOriginal()
        {
            FastTable table = TestTables.People("A", "B", "C");
            table.Rows[1]["Name"] = "B2";
            List<FastRowChangedArgs.RowOperation> operations = Watch(table);
            ((IList)table).RemoveAt(1);

            // Deleting the modified row keeps its original value B as the Deleted version, not the
            // edited B2. Copy and a binary round trip both keep that one change.
            FastRow deleted = table.GetChanges().Single();
            Assert.Equal(FastRowState.Deleted, deleted.RowState);
            Assert.Equal("B", deleted["Name", FastRowVersion.Deleted]);
            Assert.Equal(FastRowChangedArgs.RowOperation.RowRemoved, operations.Single());
            Assert.Single(table.Copy().GetChanges());

            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, table);
            stream.Position = 0;
            Assert.Single(((FastTable)new BinaryFormatter().Deserialize(stream)).GetChanges());

            // Rejecting brings the deleted row back after the others, so the order becomes A, C,
            // B.
            table.RejectChanges();
            Assert.Equal(new object[] { "A", "C", "B" }, TestTables.Column(table, "Name"));
        }

        [Fact]
        public void DeletedRowsHoldOnlyDeletedRows()
        {
            FastTable table = TestTables.People("A", "B", "C");
            table.Rows.RemoveAt(0);
            FastRowCollection deleted = table.Rows.DeletedRows;

            Assert.Equal(1, deleted.Count);
            Assert.Equal(FastRowState.Deleted, deleted[0].RowState);
            Assert.Equal("A", deleted[0]["Name", FastRowVersion.Deleted]);
            FastRow enumerated = deleted.Cast<FastRow>().Single();
            Assert.Equal(FastRowState.Deleted, enumerated.RowState);
            // A deleted row refuses writes with FastDataException.
            Assert.Throws<FastDataException>(() => enumerated["Name"] = "X");
        }

        [Fact]
        public void AddNewNotifiesOnceWhenCommittedAndRemovesWhenCancelled()
        {
            FastTable table = TestTables.People("A", "B", "C");
            // IdAbove(0) takes every row, so the view's count tracks the table's.
            FastView view = new FastView(table, new TestTables.IdAbove(0));
            List<FastRowChangedArgs.RowOperation> operations = Watch(table);
            IBindingList list = table;

            FastRow added = (FastRow)list.AddNew();
            added["Id"] = 4;
            // EndEdit commits the new row with a single RowAdd, and the open view grows from 3
            // rows to 4.
            added.EndEdit();
            Assert.Equal(new[] { FastRowChangedArgs.RowOperation.RowAdd }, operations.ToArray());
            Assert.Equal(4, ((ICollection)view).Count);

            operations.Clear();
            FastRow cancelled = (FastRow)list.AddNew();
            cancelled["Id"] = 5;
            // Cancelling a new row raises only RowRemoved, and the counts stay at 4.
            cancelled.CancelEdit();
            Assert.Equal(new[] { FastRowChangedArgs.RowOperation.RowRemoved }, operations.ToArray());
            Assert.Equal(4, ((ICollection)view).Count);
            Assert.Equal(4, table.Count);
        }
    

        [Fact]
        public void AddNewKeepsItsRowWhenAddedRowsAreConverted()
        {
            FastTable table = TestTables.People("Uma", "Vic");
            // With ConvertAdded set, the string "3" written to Id is stored as the int 3 when the
            // edit ends, and the row stays Added.
            table.ConvertAdded = true;
            IBindingList list = table;

            FastRow added = (FastRow)list.AddNew();
            added["Id"] = "3";
            added["Name"] = "Wes";
            added.EndEdit();
            Assert.Equal(new object[] { 3, "Wes" }, table.Rows[2].ItemArray);
            Assert.Equal(FastRowState.Added, table.Rows[2].RowState);

            ((FastRow)list.AddNew()).CancelEdit();
            // A new row cancelled at once leaves the count at 3.
            Assert.Equal(3, table.Count);
        }
    }
}
