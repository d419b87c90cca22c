/*
 * Fills a FastTable from a small SQLite database, changes, adds and deletes a row, writes the
 * changes back and shows the table in a window.
 */
using System;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using Quest.FastData;

namespace Quest.FastData.Example
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // The in-memory database lasts only while this connection is open, so all the work,
            // the window included, stays inside this using block.
            using (SqliteConnection connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                Execute(connection, "CREATE TABLE People (Id INTEGER PRIMARY KEY, Name TEXT, City TEXT)");
                string[,] people = { { "Ann", "Oslo" }, { "Bob", "Rome" }, { "Cid", "Lima" } };
                for (int i = 0; i < people.GetLength(0); i++)
                {
                    // Values bind by position to @p0, @p1 and @p2, so the rows get Ids 1, 2 and 3
                    // in array order.
                    Execute(connection, "INSERT INTO People (Id, Name, City) VALUES (@p0, @p1, @p2)", i + 1, people[i, 0], people[i, 1]);
                }

                SqliteDataAdapter dbAdapter = new SqliteDataAdapter("SELECT Id, Name, City FROM People ORDER BY Id", connection);
                // The builder attaches itself to dbAdapter and supplies the INSERT, UPDATE and
                // DELETE commands that Update needs, so the object itself need not be kept.
                new SqliteCommandBuilder(dbAdapter);
                FastDataAdapter adapter = new FastDataAdapter(dbAdapter);
                FastTable table = adapter.Fill()[0];
                Console.WriteLine("Before:");
                Console.Write(table.ToCsv());

                table.Rows[0]["City"] = "Bergen";
                // 4L matches the Int64 values that the SQLite provider returns for INTEGER
                // columns.
                table.AddRow(new object[] { 4L, "Dee", "Kyiv" });
                // Index 1 is the row with Id 2, so Update reports three changes: one update, one
                // insert and one delete.
                table.Rows.RemoveAt(1);
                Console.WriteLine("{0} changes written", adapter.Update(table));
                table.AcceptChanges();

                Console.WriteLine("After:");
                // Refilling reads the database afresh, so this shows what Update actually wrote.
                Console.Write(adapter.Fill()[0].ToCsv());

                using (FastTableVisualizerForm form = new FastTableVisualizerForm())
                {
                    form.Text = "People";
                    form.DataSource = table;
                    Application.Run(form);
                }
            }
        }

        private static void Execute(SqliteConnection connection, string sql, params object[] values)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
