/*
 * Wraps one of a FastTable's row arrays and hands reads, edits, change state and edit sessions to
 * that table, which does the tracking. The wrapper's identity is the array: equality and hash
 * codes follow the array reference, so any two wrappers over the same array are equal. A wrapper
 * created as deleted keeps the values it held at deletion. Its reads then return null, IsNull
 * reports true and writes throw; only the Deleted version indexer and GetOriginalRow still yield
 * its values.
 */
using System;
using System.Collections;
using System.Data.SqlTypes;
using System.ComponentModel;
using System.Text;
using System.Diagnostics;
using DevExpress.Data;

namespace Quest.FastData
{
	public class FastRow : IFastRow, IEditableObject, IRelationList
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly FastTable table;
		private readonly object[] data;
		private readonly object[][] chunkData;
		private readonly bool deleted;

		/// <summary>
		/// Fetches the table's property descriptor for a column position; writes go through it
		/// instead of into the array.
		/// </summary>
		private PropertyDescriptor GetDescriptor(int column)
		{
			return ((ITypedList)this.table).GetItemProperties(null)[column];
		}

		/// <summary>
		/// The deleted flag marks a wrapper that holds a removed row's values.
		/// </summary>
		internal FastRow(bool deleted, FastTable table, object[] data)
		{
			this.table = table;
			this.data = data;
			this.deleted = deleted;
		}

		internal FastRow(FastTable table, object[] data, object[][] chunkData) : this(table, data)
		{
			this.chunkData = chunkData;
		}

		/// <summary>
		/// The public constructor always describes a live row.
		/// </summary>
		public FastRow(FastTable table, object[] data)
		{
			this.table = table;
			this.data = data;
		}

		/// <summary>
		/// A deleted wrapper answers without consulting the table; otherwise the table reports the
		/// state of this array.
		/// </summary>
		public FastRowState RowState
		{
			get
			{
				if (deleted)
				{
					return FastRowState.Deleted;
				}
				return this.table.GetRowState(this.data);
			}
		}

		/// <summary>
		/// True for every state other than Current, including Added and Deleted.
		/// </summary>
		public bool HasChanged
		{
			get
			{
				return (this.RowState != FastRowState.Current);
			}
		}

		/// <summary>
		/// A deleted wrapper returns the last values the row had; otherwise the table supplies the
		/// original array, which may be null.
		/// </summary>
		public object[] GetOriginalRow()
		{
			if (this.deleted)
			{
				return this.data;
			}
			else
				return this.table.GetOriginalRow(this.data);
		}

		public object[] ItemArray
		{
			get
			{
				if (this.deleted)
				{
					return null;
				}
				return this.data;
			}
		}

		public FastTable Table
		{
			get
			{
				return this.table;
			}
		}

		IFastTable IFastRow.Table
		{
			get
			{
				return this.table;
			}
		}

		public object this[int column]
		{
			get
			{
				if (deleted)
				{
					return null;
				}
				return this.data[column];
			}
			// Writes through the table's descriptor for the column rather than into the array
			// directly.
			set
			{
				if (deleted)
				{
					throw new FastDataException("Tried to edit deleted row");
				}
				this.GetDescriptor(column).SetValue(this, value);
			}
		}

		public object this[string columnName]
		{
			get
			{
				if (deleted)
				{
					return null;
				}
				// A missing name throws IndexOutOfRangeException that names the column, instead of
				// failing on position -1.
				int index = this.table.Columns.IndexOf(columnName);
				if (index < 0)
				{
					throw new IndexOutOfRangeException(String.Format("Column {0} doesn't exist", columnName));
				}
				return this[index];
			}
			set
			{
				if (deleted)
				{
					throw new FastDataException("Tried to edit deleted row");
				}
				int index = this.table.Columns.IndexOf(columnName);
				if (index < 0)
				{
					throw new IndexOutOfRangeException(String.Format("Column {0} doesn't exist", columnName));
				}
				this[index] = value;
			}
		}

		public object this[FastColumn column]
		{
			get
			{
				if (deleted)
				{
					return null;
				}
				return this[this.table.Columns.IndexOf(column)];
			}
			set
			{
				if (deleted)
				{
					throw new FastDataException("Tried to edit deleted row");
				}
				this[this.table.Columns.IndexOf(column)] = value;
			}
		}

		/// <summary>
		/// A deleted wrapper returns values only for FastRowVersion.Deleted. A live row returns the
		/// original value for Original when the table has an original array, and the current value
		/// in every other case, including Original on a row without one.
		/// </summary>
		public object this[int column, FastRowVersion version]
		{
			get
			{
				if (deleted)
				{
					if (version == FastRowVersion.Deleted)
					{
						return this.data[column];
					}
					else
						return null;
				}
				if (version == FastRowVersion.Original)
				{
					object[] originalRow = this.GetOriginalRow();
					if (originalRow != null)
					{
						return originalRow[column];
					}
				}
				return this.data[column];
			}
		}

		public object this[string columnName, FastRowVersion version]
		{
			get
			{
				return this[this.table.Columns.IndexOf(columnName), version];
			}
		}

		public object this[FastColumn column, FastRowVersion version]
		{
			get
			{
				return this[this.table.Columns.IndexOf(column), version];
			}
		}

		public bool IsNull(string column)
		{
			if (deleted)
			{
				return true;
			}
			return this.IsNull(this.table.Columns.IndexOf(column));
		}

		public bool IsNull(FastColumn column)
		{
			if (deleted)
			{
				return true;
			}
			return this.IsNull(this.table.Columns.IndexOf(column));
		}

		/// <summary>
		/// Treats null and DBNull as null; INullable values are not checked here, unlike in
		/// ToString.
		/// </summary>
		public bool IsNull(int column)
		{
			if (deleted)
			{
				return true;
			}
			object o = this[column];
			if (o == null || o is DBNull)
			{
				return true;
			}
			return false;
		}

		public void AcceptChanges()
		{
			table.AcceptChanges(data);
		}

		public void RejectChanges()
		{
			table.RejectChanges(data);
		}

		/// <summary>
		/// Joins the column values with ", ". It writes NULL for null, DBNull and null INullable
		/// values and formats DateTime with FastTable.DateTimeFormat. Example: [1, DBNull, "x"]
		/// gives "1, NULL, x"; a table without columns gives an empty string.
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();

			foreach (FastColumn column in table.Columns)
			{
				object o = this[column];

				INullable nullable = o as INullable;
				if (o is DBNull || (nullable != null && nullable.IsNull))
				{
					o = null;
				}

				if (o != null)
				{
					if (this[column].GetType() == typeof(DateTime))
					{
						builder.AppendFormat("{0}, ", ((DateTime)this[column]).ToString(FastTable.DateTimeFormat));
					}
					else
					{
						builder.AppendFormat("{0}, ", this[column]);
					}
				}
				else
				{
					builder.Append("NULL, ");
				}
			}

			// Drops the separator left after the last column.
			if (builder.Length >= 2)
			{
				builder.Remove(builder.Length - 2, 2);
			}

			return builder.ToString();
		}

		#region IEditableObject Members

		/// <summary>
		/// Edit sessions are handled by the table for this wrapper.
		/// </summary>
		public void BeginEdit()
		{
			table.BeginEdit(this, false);
		}

		public void EndEdit()
		{
			table.EndEdit(this);
		}

		public void CancelEdit()
		{
			table.CancelEdit(this);
		}

		#endregion

		#region IRelationList Members

		string IRelationList.GetRelationName(int index, int relationIndex)
		{
			return ((IRelationList)table).GetRelationName(index, relationIndex);
		}

		bool IRelationList.IsMasterRowEmpty(int index, int relationIndex)
		{
			return ((IRelationList)table).IsMasterRowEmpty(index, relationIndex);
		}

		/// <summary>
		/// Passes this row instead of the index, so the table builds the detail list for exactly
		/// this row.
		/// </summary>
		IList IRelationList.GetDetailList(int index, int relationIndex)
		{
			return table.GetDetailList(this, relationIndex);
		}

		int IRelationList.RelationCount
		{
			get
			{
				return ((IRelationList)table).RelationCount;
			}
		}

		#endregion

        /// <summary>
        /// Equal to the very array it wraps, or to any wrapper of that array. Values are never
        /// compared, so two arrays with identical contents are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is object[])
            {
                return obj == this.data;
            }
            FastRow row = obj as FastRow;
            if (row != null)
            {
                return (row.data == this.data);
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Uses the array's reference hash so it agrees with Equals; a wrapper without an array
        /// hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.data == null)
            {
                return 0;
            }
            return this.data.GetHashCode();
        }
    }
}
