/*
 * Exercises FastTable column indexes, filtered views and parent-child relations using small fixed
 * tables. Groups builds a three-row table indexed on Grp. Parents builds a parent table linked
 * through a FastSet relation to a three-row child table. Ids reduces any row list to its Id
 * values, so each assertion compares plain arrays in row order. Each test creates an index or view
 * first, then edits, rejects or clears rows and checks that lookups reflect the new values, so the
 * order of the steps before each assertion matters.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using DevExpress.Data;
using Xunit;

namespace Quest.FastData.Tests
{
    public class IndexViewRelationTests
    {
        /// <summary>
        /// Rows 1 and 3 share Grp "a" and row 2 has "b", so key "a" starts out yielding Ids 1 and
        /// 3.
        /// </summary>
        private static FastTable Groups()
        {
            FastTable table = new FastTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Grp", typeof(string));
            // Rows are added as accepted; the reject tests below expect exactly these values back
            // after RejectChanges.
            table.AddRowAccepted(new object[] { 1, "a" });
            table.AddRowAccepted(new object[] { 2, "b" });
            table.AddRowAccepted(new object[] { 3, "a" });
            table.AddIndex(table.Columns["Grp"]);
            return table;
        }

        /// <summary>
        /// Every item is cast to FastRow, so the list must hold only FastRow items; any other item
        /// makes Cast throw InvalidCastException.
        /// </summary>
        private static object[] Ids(IEnumerable rows)
        {
            return rows.Cast<FastRow>().Select(r => r["Id"]).ToArray();
        }

        /// <summary>
        /// A parent table (Id, Name) of P1 and P2 and a child table (ParentId, Item) related by a
        /// FastSet.
        /// </summary>
        private static FastTable Parents(out FastTable child)
        {
            FastTable parent = TestTables.People("P1", "P2");
            child = new FastTable();
            child.Columns.Add("ParentId", typeof(int));
            child.Columns.Add("Id", typeof(int));
            // Child Ids 10, 20 and 21 point at parent Ids 1, 2 and 2, so the second parent starts
            // with two detail rows.
            child.AddRowAccepted(new object[] { 1, 10 });
            child.AddRowAccepted(new object[] { 2, 20 });
            child.AddRowAccepted(new object[] { 2, 21 });
            FastSet set = new FastSet();
            set.Tables.Add(parent);
            set.Tables.Add(child);
            // The relation links parent Id to child ParentId and is the only one, so it is
            // relation index 0 in the GetDetailList calls.
            set.Relations.Add(new FastRelation("Children", parent, new[] { parent.Columns["Id"] }, child, new[] { child.Columns["ParentId"] }));
            return parent;
        }

        [Fact]
        public void IndexFollowsEdits()
        {
            FastTable table = Groups();
            FastIndex index = table.GetColumnIndex(table.Columns["Grp"]);
            // Moving row Id 1 from "a" to "b" and then to "c" checks that the index drops the old
            // key each time as well as adding the new one.
            table.Rows[0]["Grp"] = "b";
            Assert.Equal(new object[] { 3 }, Ids(index.GetFastRows("a")));
            table.Rows[0]["Grp"] = "c";
            Assert.Equal(new object[] { 2 }, Ids(index.GetFastRows("b")));
            Assert.Equal(new object[] { 1 }, Ids(index.GetFastRows("c")));

            FastTable child;
            FastTable parent = Parents(out child);
            // Re-pointing child 20 from parent 2 to parent 1 moves it between detail lists;
            // GetDetailList takes the parent row index first, then the relation index.
            child.Rows[1]["ParentId"] = 1;
            Assert.Equal(new object[] { 10, 20 }, Ids(((IRelationList)parent).GetDetailList(0, 0)));
            Assert.Equal(new object[] { 21 }, Ids(((IRelationList)parent).GetDetailList(1, 0)));
        }

        [Fact]
        public void NullKeysFindNothing()
        {
            FastTable table = Groups();
            FastIndex index = table.GetColumnIndex(table.Columns["Grp"]);
            // A null key matches no row through either index lookup or through a view filtered on
            // column 1, even though "a" and "b" rows exist.
            Assert.Empty(index.GetRows(null));
            Assert.Empty(index.GetFastRows(null));
            Assert.Empty(new FastView(table, new int[] { 1 }, new object[] { null }).Rows.Cast<FastRow>());
        }

        [Fact]
        public void ClearEmptiesViewsAndIndexes()
        {
            FastTable table = Groups();
            FastView view = new FastView(table, new int[] { 1 }, new object[] { "a" });
            // Clear runs after the view and the index already exist, so both must drop their rows
            // on their own.
            table.Clear();
            Assert.Equal(0, view.Rows.Count);
            Assert.Empty(table.GetColumnIndex(table.Columns["Grp"]).GetRows("a"));
        }

        [Fact]
        public void RejectingOneRowUpdatesIndexesAndViews()
        {
            FastTable table = Groups();
            FastIndex index = table.GetColumnIndex(table.Columns["Grp"]);
            FastView view = new FastView(table, new int[] { 1 }, new object[] { "a" });
            // Row Id 2 moves into "a" and an unaccepted fourth "a" row is added; rejecting the
            // edit must return row 2 to "b" and rejecting the added row must remove it, leaving
            // index and view at Ids 1 and 3.
            table.Rows[1]["Grp"] = "a";
            FastRow added = table.AddRow(new object[] { 4, "a" });
            table.Rows[1].RejectChanges();
            added.RejectChanges();
            Assert.Equal(new object[] { 1, 3 }, Ids(index.GetFastRows("a")));
            Assert.Equal(new object[] { 2 }, Ids(index.GetFastRows("b")));
            Assert.Equal(new object[] { 1, 3 }, Ids(view.Rows));
        }

        [Fact]
        public void ViewsMadeBeforeTheirIndexRebuildRight()
        {
            FastTable table = Groups();
            // Removing the index first means the view is built while no index exists; adding it
            // afterwards must not leave the view stale after an edit, a table-wide reject or a
            // clear.
            table.RemoveIndex(table.Columns["Grp"]);
            FastView view = new FastView(table, new int[] { 1 }, new object[] { "a" });
            table.AddIndex(table.Columns["Grp"]);
            table.Rows[1]["Grp"] = "a";
            table.RejectChanges();
            Assert.Equal(new object[] { 1, 3 }, Ids(view.Rows));
            table.Clear();
            Assert.Equal(0, view.Rows.Count);
        }

        [Fact]
        public void ReadingRelationsRegistersNothing()
        {
            FastTable child;
            FastTable parent = Parents(out child);
            // The same relation object is reachable from both tables; reading its name and count
            // must not register an index on ParentId, which the null check after removal confirms.
            FastRelation relation = parent.ChildRelations[0];
            Assert.Same(relation, child.ParentRelations[0]);
            Assert.Equal("Children", ((IRelationList)parent).GetRelationName(0, 0));
            Assert.Equal(1, ((IRelationList)parent).RelationCount);
            parent.FastSet.Relations.Remove(relation);
            Assert.Null(child.GetColumnIndex(child.Columns["ParentId"]));
        }

        [Fact]
        public void DetailListsOfViewsAndTables()
        {
            FastTable child;
            FastTable parent = Parents(out child);
            // Column 1 of the parent holds names, so this view keeps only P2, whose detail rows
            // are 20 and 21.
            FastView second = new FastView(parent, new int[] { 1 }, new object[] { "P2" });
            Assert.Equal(new object[] { 20, 21 }, Ids(((IRelationList)second).GetDetailList(0, 0)));
            // A row index equal to Count is one past the last row and yields null.
            Assert.Null(((IRelationList)parent).GetDetailList(parent.Count, 0));
        }

        [Fact]
        public void ViewsSayTheyDontSortOrSearch()
        {
            IBindingList view = new FastView(Groups(), new int[] { 1 }, new object[] { "a" });
            Assert.False(view.SupportsSorting);
            Assert.False(view.SupportsSearching);
        }

        [Fact]
        public void ViewsFollowEdits()
        {
            FastTable table = Groups();
            table.RemoveIndex(table.Columns["Grp"]);
            FastView view = new FastView(table, new int[] { 1 }, new object[] { "a" });
            // With no index, the view must still drop a row leaving "a" (Id 3) and pick up one
            // entering it (Id 2); results come back in table order, 1 then 2.
            table.Rows[2]["Grp"] = "b";
            table.Rows[1]["Grp"] = "a";
            Assert.Equal(new object[] { 1, 2 }, Ids(view.Rows));

            FastRow row = table.Rows[0];
            // An edit wrapped in BeginEdit and EndEdit must also reach the view once it ends,
            // removing Id 1.
            row.BeginEdit();
            row["Grp"] = "c";
            row.EndEdit();
            Assert.Equal(new object[] { 2 }, Ids(view.Rows));
        }
    }
}
