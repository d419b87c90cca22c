/*
 * Builds fixtures shared by the tests: FastTables filled with accepted rows, a visualizer form
 * with its grid, and an in-memory SQLite People table with a reader of its names. It also provides
 * a view selection that filters rows on the first column. People and Database both number rows
 * from 1 in argument order, so a FastTable and a database built from the same names line up by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Mono.Data.Sqlite;

namespace Quest.FastData.Tests
{
    internal static class TestTables
    {
        /// <summary>
        /// A table (Id int, Name string) with the given accepted rows.
        /// </summary>
        public static FastTable People(params object[] names)
        {
            FastTable table = new FastTable();
            table.TableName = "People";
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            for (int i = 0; i < names.Length; i++)
            {
                // Ids start at 1, so each row's Id is its argument position plus one; names may be
                // null or DBNull because the parameter is object[].
                table.AddRowAccepted(new object[] { i + 1, names[i] });
            }
            return table;
        }

        /// <summary>
        /// A table (Id int, Name string) that spools its 10000 accepted rows "Row 0" to "Row 9999" to disk.
        /// </summary>
        public static FastTable Spooled()
        {
            FastTable table = new FastTable(true);
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name");
            for (int i = 0; i < 10000; i++)
            {
                table.AddRowAccepted(new object[] { i, "Row " + i });
            }
            return table;
        }

        /// <summary>
        /// Opens a FastTableVisualizerForm on the source and gives its grid.
        /// </summary>
        public static FastTableVisualizerForm Show(object source, out DataGridView grid)
        {
            FastTableVisualizerForm form = new FastTableVisualizerForm();
            form.DataSource = source;
            form.Show();
            // Pumping pending messages lets the form finish showing and binding before its grid is
            // read.
            Application.DoEvents();
            // Single throws unless exactly one DataGridView is a direct child of the form.
            grid = form.Controls.OfType<DataGridView>().Single();
            return form;
        }

        /// <summary>
        /// Values come out in the table's current row order, so after a sort they reflect that
        /// sort.
        /// </summary>
        public static List<object> Column(FastTable table, string column)
        {
            List<object> result = new List<object>();
            foreach (FastRow row in table.Rows)
            {
                result.Add(row[column]);
            }
            return result;
        }

        /// <summary>
        /// An open in-memory SQLite database with a table People (Id, Name) of the given names.
        /// </summary>
        public static SqliteConnection Database(params string[] names)
        {
            // A ":memory:" database lives only as long as this connection, so the caller owns the
            // returned connection and must keep it open.
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using (SqliteCommand command = new SqliteCommand("CREATE TABLE People (Id INTEGER PRIMARY KEY, Name TEXT)", connection))
            {
                command.ExecuteNonQuery();
            }
            for (int i = 0; i < names.Length; i++)
            {
                using (SqliteCommand command = new SqliteCommand("INSERT INTO People (Id, Name) VALUES (@id, @name)", connection))
                {
                    // The Id is i + 1, matching the numbering People uses for the same names.
                    command.Parameters.AddWithValue("@id", i + 1);
                    command.Parameters.AddWithValue("@name", names[i]);
                    command.ExecuteNonQuery();
                }
            }
            return connection;
        }

        public static List<string> Names(SqliteConnection connection)
        {
            List<string> result = new List<string>();
            // Ordering by Id returns the names in the order they were inserted by Database.
            using (SqliteCommand command = new SqliteCommand("SELECT Name FROM People ORDER BY Id", connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(reader.GetString(0));
                }
            }
            return result;
        }

        public sealed class IdAbove : IFastViewSelection
        {
            private readonly int minimum;

            public IdAbove(int minimum)
            {
                this.minimum = minimum;
            }

            public List<object[]> RowsIncluded(FastTable table)
            {
                return null;
            }

            public bool RowIncluded(FastTable table, object[] row)
            {
                // row[0] is unboxed straight to int, so the first column must hold int values;
                // with minimum 2, a row with Id 3 is included and one with Id 2 is not.
                return (int)row[0] > minimum;
            }
        }
    }
}
