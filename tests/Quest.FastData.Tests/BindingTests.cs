/*
 * Checks FastTable and FastView while they are bound to a DataGridView in the window that
 * TestTables.Show opens. Rows added from another thread must reach the grid, and a filtered view
 * must follow removals, sorting and adds on its table. The table must keep working after its
 * window closes, and LINQ copies must own their rows. Each test closes its form and disposes it
 * through using.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Quest.FastData.Tests
{
    public class BindingTests
    {
        [Fact]
        public void OpenWindowShowsRowsAddedInTheBackground()
        {
            FastTable table = TestTables.People("A", "B", "C");
            DataGridView grid;
            using (FastTableVisualizerForm form = TestTables.Show(table, out grid))
            {

                // Rows are added off the UI thread, and SignalChanged is called once afterwards;
                // the grid has to pick them up through the message loop.
                Thread loader = new Thread(() =>
                {
                    table.AddRowAccepted(new object[] { 4, "D" });
                    table.AddRowAccepted(new object[] { 5, "E" });
                    table.SignalChanged();
                });
                loader.Start();
                loader.Join();
                // Pumps messages for up to 200 × 10 ms, about two seconds, and stops as soon as
                // the grid shows all five rows.
                for (int i = 0; i < 200 && grid.Rows.Count != 5; i++)
                {
                    Thread.Sleep(10);
                    Application.DoEvents();
                }
                Assert.Equal(5, grid.Rows.Count);
                Assert.Equal("E", grid.Rows[4].Cells[1].Value);
                form.Close();
            }
        }

        [Fact]
        public void WindowOnAViewFollowsTheTable()
        {
            FastTable table = TestTables.People("a", "b", "a", "b", "a", "b", "a");
            FastView view = new FastView(table, new int[] { 1 }, new object[] { "a" });
            DataGridView grid;
            using (FastTableVisualizerForm form = TestTables.Show(view, out grid))
            {
                // Ids run from 1 to 7. Removing index 1 drops Id 2, and index 2 of the rest is
                // then Id 4, which leaves the a rows 1, 3, 5 and 7.
                table.Rows.RemoveAt(1);
                table.Rows.RemoveAt(2);
                Application.DoEvents();
                Assert.Equal(new object[] { 1, 3, 5, 7 }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));

                ((IBindingList)table).ApplySort(((ITypedList)table).GetItemProperties(null)["Id"], ListSortDirection.Ascending);
                ((IList)table).Add(new object[] { 8, "a" });
                // After sorting by Id and adding Id 8 with name a, the view holds five rows.
                Assert.Equal(5, grid.Rows.Count);
                form.Close();
            }
        }

        [Fact]
        public void TableWorksAfterItsWindowIsClosed()
        {
            FastTable table = TestTables.People("A", "B", "C");
            DataGridView grid;
            using (FastTableVisualizerForm form = TestTables.Show(table, out grid))
            {
                form.Close();
            }
            table.Rows.RemoveAt(0);
            Assert.Equal(2, table.Count);
        }

        [Fact]
        public void CopiedRowsAreTheirOwn()
        {
            FastTable table = TestTables.People("A", "B", "C");
            FastTable copy = table.AsEnumerable().Where(r => (int)r["Id"] >= 2).CopyToFastTable();
            // Changing the copy must leave the source's B untouched.
            copy.Rows[0]["Name"] = "B2";
            Assert.Equal("B", table.Rows[1]["Name"]);
        }
    }
}
