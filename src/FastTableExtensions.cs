/*
 * Adds query helpers for FastTable. AsEnumerable wraps a table in an EnumerableFastRowCollection,
 * and CopyToFastTable builds a new table from a sequence of rows. The new table copies its columns
 * from the first row's table and receives a copy of each non-null row through AddRowAccepted,
 * between BeginLoadData and EndLoadData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Data.SqlTypes;

namespace Quest.FastData
{
	public static class FastTableExtensions
	{
		public static Linq.EnumerableFastRowCollection<FastRow> AsEnumerable(this FastTable source)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			return new Linq.EnumerableFastRowCollection<FastRow>(source);
		}

		public static FastTable CopyToFastTable<T>(this IEnumerable<T> source) where T : FastRow
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			return LoadTableFromEnumerable<T>(source);
		}

		/// <summary>
		/// An empty source throws, and so does a null first row; later null rows are skipped. A
		/// deleted row throws, since its ItemArray is null.
		/// </summary>
		private static FastTable LoadTableFromEnumerable<T>(IEnumerable<T> source) where T : FastRow
		{
			FastTable table = null;
			using (IEnumerator<T> enumerator = source.GetEnumerator())
			{
				if (!enumerator.MoveNext())
				{
					if (table == null)
					{
						throw new InvalidOperationException("Empty FastRow source");
					}
					else
						return table;
				}
				if (table == null)
				{
					FastRow row = enumerator.Current;
					if (row == null)
					{
						throw new InvalidOperationException("FastRow can't be null");
					}
					table = new FastTable() { ConvertAdded = false };

					foreach (FastColumn column in row.Table.Columns)
					{
						table.Columns.Add(new FastColumn(column));
					}
				}
				table.BeginLoadData();
				try
				{
					do
					{
						FastRow current = enumerator.Current;
						if (current != null)
						{
							object[] values = null;
							switch (current.RowState)
							{
								case FastRowState.Deleted:
									throw new InvalidOperationException("Can't load deleted row");
								case FastRowState.Current:
								case FastRowState.Modified:
								case FastRowState.Added:
									values = current.ItemArray;
									break;
								default:
									throw new ArgumentOutOfRangeException("FastRowState", string.Format("invalid value: {0}", current.RowState));
							}
							table.AddRowAccepted((object[])values.Clone());
						}
					}
					while (enumerator.MoveNext());
				}
				finally
				{
					// Runs in finally so the table leaves load mode even when a row throws.
					table.EndLoadData();
				}
			}
			return table;
		}
	}
}
