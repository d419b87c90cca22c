/*
 * Checks that FastTable values, row versions and row states survive both BinaryFormatter and the
 * table's own SaveToStream and stream constructor. It also checks that tables built with the true
 * flag keep their rows findable and editable and leave no temp files once FastUtil.CleanupSpool
 * runs. The nested Point, Tag and Unknown types supply a [Serializable] value with value equality,
 * an IXmlSerializable value and a type with no serializer until one is registered.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Xunit;

namespace Quest.FastData.Tests
{
    public class SaveSpoolTests
    {
        /// <summary>
        /// Equality and hash depend only on X, so a loaded Point equals the saved one even though
        /// it is a different object.
        /// </summary>
        [Serializable]
        public sealed class Point
        {
            public int X;

            public override bool Equals(object obj)
            {
                return obj is Point && ((Point)obj).X == X;
            }

            public override int GetHashCode()
            {
                return X;
            }

            public override string ToString()
            {
                return "P" + X;
            }
        }

        /// <summary>
        /// Text is written as the element's content and read back with ReadElementString, which
        /// consumes the whole element; GetSchema returns null as IXmlSerializable permits.
        /// </summary>
        public sealed class Tag : IXmlSerializable
        {
            public string Text;

            public XmlSchema GetSchema()
            {
                return null;
            }

            public void ReadXml(XmlReader reader)
            {
                Text = reader.ReadElementString();
            }

            public void WriteXml(XmlWriter writer)
            {
                writer.WriteString(Text);
            }

            public override string ToString()
            {
                return "T" + Text;
            }
        }

        /// <summary>
        /// A type that no serializer handles until one is registered.
        /// </summary>
        public sealed class Unknown
        {
        }

        [Fact]
        public void BinaryFormatterKeepsEveryColumnType()
        {
            FastTable table = new FastTable();
            table.Columns.Add("Any", typeof(object));
            table.Columns.Add("Point", typeof(Point));
            table.Columns.Add("Tag", typeof(Tag));
            table.Columns.Add("Number", typeof(SqlInt32));
            table.AddRowAccepted(new object[] { null, new Point { X = 1 }, new Tag { Text = "a" }, new SqlInt32(5) });
            table.AddRowAccepted(new object[] { null, new Point { X = 2 }, new Tag { Text = "b" }, new SqlInt32(6) });
            // Changing the second row after acceptance makes it Modified with original 6 and
            // current 7, so the round trip must carry both versions and the state.
            table.Rows[1]["Number"] = new SqlInt32(7);

            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, table);
            stream.Position = 0;
            FastTable loaded = (FastTable)new BinaryFormatter().Deserialize(stream);

            // Comparing CSV text checks every cell of both rows at once.
            Assert.Equal(table.ToCsv(), loaded.ToCsv());
            Assert.Equal(FastRowState.Modified, loaded.Rows[1].RowState);
            Assert.Equal(new SqlInt32(6), loaded.Rows[1]["Number", FastRowVersion.Original]);
        }

        [Fact]
        public void LoadingBuildsNothingButTheColumnType()
        {
            FastTable table = new FastTable();
            table.Columns.Add("Point", typeof(Point));
            // A Version is stored in a Point column; saving accepts it, but loading is expected to
            // refuse any type other than Point and throw SerializationException.
            table.AddRowAccepted(new object[] { new Version(1, 2) });
            MemoryStream stream = new MemoryStream();
            table.SaveToStream(stream);
            stream.Position = 0;

            Assert.Throws<SerializationException>(() => new FastTable(stream));
        }

        [Fact]
        public void SpooledRowsAreFound()
        {
            // With the true flag and 10000 rows, every row that enumeration returns must still be
            // found by Contains.
            FastTable table = new FastTable(true);
            table.Columns.Add("Id", typeof(int));
            for (int i = 0; i < 10000; i++)
            {
                table.AddRowAccepted(new object[] { i });
            }
            Assert.True(table.Rows.Cast<FastRow>().All(row => table.Rows.Contains(row)));
            FastUtil.CleanupSpool();
        }

        [Fact]
        public void EditsToSpooledRowsAreKept()
        {
            FastTable table = TestTables.Spooled();
            // Edited on a thread of its own, so that no stack slot of this one keeps the chunk alive.
            Thread editor = new Thread(() => table.Rows[7000]["Name"] = "edited");
            editor.Start();
            editor.Join();
            // A full collection plus finalizers gives any unreferenced chunk the chance to be
            // dropped before the edit is read back, which must then still show the new value and a
            // Modified state.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal("edited", table.Rows[7000]["Name"]);
            Assert.Equal(FastRowState.Modified, table.Rows[7000].RowState);
            FastUtil.CleanupSpool();
        }

        [Fact]
        public void SavesOnceTheMissingSerializerIsRegistered()
        {
            FastTable table = new FastTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Unknown", typeof(Unknown));
            table.AddRowAccepted(new object[] { 1, null });
            // Saving fails with no serializer for Unknown, even though the only Unknown value is
            // null.
            Assert.Throws<FastDataException>(() => table.SaveToStream(new MemoryStream()));

            // After FastCantSerialize is registered for the type, saving succeeds and the Id
            // column loads back as 1.
            FastSerialize.RegisterTypeSerializer(typeof(Unknown), new FastCantSerialize());
            MemoryStream stream = new MemoryStream();
            table.SaveToStream(stream);
            stream.Position = 0;
            Assert.Equal(1, new FastTable(stream).Rows[0][0]);
        }

        [Fact]
        public void CleanupLeavesNoTempFile()
        {
            // Existing .tmp files are captured first, so the final check counts only files that
            // appeared during this test.
            string[] before = Directory.GetFiles(Path.GetTempPath(), "*.tmp");
            FastTable table = new FastTable(true);
            table.Columns.Add("Id", typeof(int));
            for (int i = 0; i < 5000; i++)
            {
                table.AddRowAccepted(new object[] { i });
            }
            FastUtil.CleanupSpool();
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "*.tmp").Except(before));
        }

        [Fact]
        public void DateTimeKeepsDBNull()
        {
            FastTable table = new FastTable();
            table.Columns.Add("When", typeof(DateTime));
            // DBNull, null and a date sit in separate rows; the loaded table must equal the
            // original and keep DBNull and null apart.
            table.AddRowAccepted(new object[] { DBNull.Value });
            table.AddRowAccepted(new object[] { null });
            table.AddRowAccepted(new object[] { new DateTime(2001, 2, 3) });
            MemoryStream stream = new MemoryStream();
            table.SaveToStream(stream);
            stream.Position = 0;
            FastTable loaded = new FastTable(stream);

            Assert.True(loaded.Equals(table));
            Assert.Equal(DBNull.Value, loaded.Rows[0][0]);
            Assert.Null(loaded.Rows[1][0]);
        }
    }
}
