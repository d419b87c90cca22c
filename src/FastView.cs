/*
 * Provides a live filtered window onto a FastTable. The view holds the table's own row arrays that
 * match a selection, and keeps that list current by listening to the table's RowChanged event. The
 * nested ViewRowCollection owns the subscription and the matching list. FastView wraps it and
 * exposes the rows to data binding through IList, IBindingList, ITypedList and IRelationList,
 * taking schema and relations from the table and passing its change notification on. Rows are identified by array
 * reference throughout, so membership tests and removals compare the very arrays the table stores.
 * Dispose, or the finalizer, detaches the view from the table, and the view cannot be used after
 * that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.Data;

namespace Quest.FastData
{
	public sealed class FastView : ITypedList, IBindingList, IList, ICollection, IEnumerable, IDisposable, IRelationList
	{
		/// <summary>
		/// Selection that keeps rows whose listed columns equal the given values; columns[i] is
		/// paired with values[i].
		/// </summary>
		internal sealed class SimpleRowFilter : IFastViewSelection
		{
			/// <summary>
			/// Orders indices by descending IndexOrdinality. For ordinalities 2 and 5, Compare(2,
			/// 5) returns 3, so the index with 5 sorts first.
			/// </summary>
			internal sealed class IndexComparer : IComparer<FastIndex>
			{
				public int Compare(FastIndex x, FastIndex y)
				{
					return y.IndexOrdinality - x.IndexOrdinality;
				}
			}

			int[] columns;
			object[] values;

			public SimpleRowFilter(int[] columns, object[] values)
			{
				this.columns = columns;
				this.values = values;

				// Columns and values are paired by position, so lists of unequal length cannot be
				// interpreted.
				if (columns.Length != values.Length)
				{
					throw new FastDataException("Columns and values doesn't match for simple row filter");
				}
			}

			/// <summary>
			/// Finds rows through the table's column indices and intersects their results. It
			/// returns null as soon as any filtered column has no index.
			/// </summary>
			public List<object[]> RowsIncluded(FastTable table)
			{
				FastIndex[] indices = new FastIndex[columns.Length];

				// this should work, but to be sure we add an extra check

				for (int i = 0; i < columns.Length; i++)
				{
					// Assigns and tests in one step, so a single column without an index abandons
					// the indexed lookup.
					if ((indices[i] = table.GetColumnIndex(table.Columns[columns[i]])) == null)
					{
						return null;
					}
				}

				// if we have more than one index, use the numbers of items in index crieteria as ordinality
				// of index

				Array.Sort(indices, new IndexComparer());

				// reorder our values according to our sorted indices

				object[] reordered = new object[values.Length];

				// Sorting separated the indices from their values, so each value is found again by
				// matching the index's column. Example: columns {3, 7} and values {"a", 5}; if
				// column 7's index sorts first, reordered becomes {5, "a"}.
				for (int i = 0; i < indices.Length; i++)
				{
					for (int j = 0; j < columns.Length; j++)
					{
						if (columns[j] == indices[i].IndexColumn)
						{
							reordered[i] = values[j];
							break;
						}
					}
				}

				// get first set of rows and stop if we didn't find any

				List<object[]> arrays = indices[0].GetRows(reordered[0]);

				// go through the rest of the indices and match the row the happear in both index criteria

				for (int i = 1; i < indices.Length && arrays.Count > 0; i++)
				{
					// Keeps only rows found both in the running result and in this index. Contains
					// compares array references, so a row qualifies only when both indices return
					// the very same array. The loop stops early once the result is empty.
					List<object[]> output = new List<object[]>();
					foreach (object[] row in indices[i].GetRows(reordered[i]))
					{
						if (arrays.Contains(row))
						{
							output.Add(row);
						}
					}

					arrays = output;
				}

				return arrays;
			}

			/// <summary>
			/// Tests one row directly against the filter, and is used when the table reports an
			/// added row. A null cell never matches, even when the filter value is null. Equals is
			/// called on the cell's own value, so a boxed int 5 does not match a boxed long 5.
			/// </summary>
			public bool RowIncluded(FastTable table, object[] row)
			{
				for (int i = 0; i < columns.Length; i++)
				{
					if (row[columns[i]] == null || !row[columns[i]].Equals(values[i]))
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Holds the current list of matching row arrays in the inherited List and keeps it up to
		/// date from the table's RowChanged event. The base is built with a RowCollection on a null
		/// table, and the FastView constructor calls RefreshView at once to replace List.
		/// </summary>
		sealed class ViewRowCollection : BaseRowCollection, IDisposable
		{
			internal FastTable table;
			internal IFastViewSelection selection;

			public ViewRowCollection(FastTable table, IFastViewSelection selection) : base(new FastTable.RowCollection((FastTable)null))
			{
				this.table = table;
				this.selection = selection;

				// The subscription ties this collection, not the outer FastView, to the table;
				// Dispose removes the handler.
				table.RowChanged += new FastRowChangedHandler(table_RowChanged);
			}

			void table_RowChanged(object sender, FastRowChangedArgs args)
			{
				// we catch changes so the view get updated at once to changes i make with the view

				if (this.List == null)
				{
					return; // view has been disposed;
				}

				int index;

				// Every case except Reset edits List under the same lock that FastView takes on
				// this object.
				switch (args.Operation)
				{
					case FastRowChangedArgs.RowOperation.Reset:
						this.RefreshView();
						break;
					// Pending and accepted additions are both tested against the selection, so
					// only matching new rows join the view.
					case FastRowChangedArgs.RowOperation.RowAddAccepted:
					case FastRowChangedArgs.RowOperation.RowAdd:
						lock (this)
						{
							if (this.selection.RowIncluded(this.table, args.NewRow))
							{
								this.List.Add(args.NewRow);
							}
						}
						break;
					// Removal needs no selection test, because the old array is removed by
					// reference.
					case FastRowChangedArgs.RowOperation.RowRemoved:
						lock (this)
						{
							this.List.Remove(args.OldRow);
						}
						break;
					// A moved row keeps its position in the view, but its old array is swapped for
					// the new one so that later reference comparisons find the new array. Rows
					// outside the view are skipped.
					case FastRowChangedArgs.RowOperation.RowMoved:
						lock (this)
						{
							index = this.List.IndexOf(args.OldRow);
							if (index >= 0)
							{
								this.List[index] = args.NewRow;
							}
						}
						break;
					// An update changes values inside the same array the view already holds, so
					// the new values show without touching List. The row is tested against the
					// selection again: it joins the view when it now matches and leaves it when it
					// no longer does.
					case FastRowChangedArgs.RowOperation.RowUpdated:
						lock (this)
						{
							index = this.List.IndexOf(args.NewRow);
							if (this.selection.RowIncluded(this.table, args.NewRow) != index >= 0)
							{
								if (index >= 0)
									this.List.RemoveAt(index);
								else
									this.List.Add(args.NewRow);
							}
						}
						break;
				}
			}

			/// <summary>
			/// Rebuilds List from the table's FindRows for this selection; it runs on construction
			/// and on a Reset notification. Enumerators created earlier keep the list they were
			/// given.
			/// </summary>
			internal void RefreshView()
			{
				lock (this)
				{
					this.List = table.FindRows(selection);
				}
			}

			/// <summary>
			/// The enumerator captures the current List reference, so a later RefreshView does not
			/// change what it walks.
			/// </summary>
			protected override IEnumerator GetTableEnumerator()
			{
				return new FastView.ViewEnumerator(this.table, this.List, this);
			}

			/// <summary>
			/// Wraps the stored array in a new FastRow on each read. Two reads of the same index
			/// therefore return different objects, which still compare equal through
			/// FastRow.Equals.
			/// </summary>
			public override FastRow this[int index]
			{
				get
				{
					return new FastRow(table, (object[]) this.List[index]);
				}
			}

			public void Dispose()
			{
				this.table.RowChanged -= new FastRowChangedHandler(this.table_RowChanged);
			}
		}

		private ViewRowCollection rows;

		/// <summary>
		/// Walks a fixed list of row arrays and yields a new non-deleted FastRow for each one. It
		/// locks the collection that owns the list, as the changes to the list do.
		/// </summary>
		private sealed class ViewEnumerator : IEnumerator
		{
			IList list;
			int i = -1;
			FastTable table;
			object syncRoot;

			public ViewEnumerator(FastTable table, IList list, object syncRoot)
			{
				this.table = table;
				this.list = list;
				this.syncRoot = syncRoot;
			}

			/// <summary>
			/// Starts at -1, so the first call moves to 0; Current is valid only after MoveNext has
			/// returned true.
			/// </summary>
			public bool MoveNext()
			{
				lock (this.syncRoot)
				{
					++this.i;
					return this.i < this.list.Count;
				}
			}

			public void Reset()
			{
				lock (this.syncRoot)
				{
					this.i = -1;
				}
			}

			public object Current
			{
				get
				{
					lock (this.syncRoot)
					{
						return new FastRow(false, table, (object[])this.list[this.i]);
					}
				}
			}
		}

		/// <summary>
		/// Fills the view at once so it holds the table's matching rows before any caller reads it.
		/// </summary>
		public FastView(FastTable table, IFastViewSelection selection)
		{
			this.rows = new ViewRowCollection(table, selection);
			this.rows.RefreshView();
		}

		/// <summary>
		/// Shortcut for equality filters; columns are table column positions, paired by position
		/// with values.
		/// </summary>
		public FastView(FastTable table, int[] columns, object[] values) : this(table, new SimpleRowFilter(columns, values))
		{
		}

		#region IDisposable Members

		/// <summary>
		/// Detaches from the table and drops the row collection. Repeated calls do nothing, but any
		/// member that reaches rows afterwards fails.
		/// </summary>
		public void Dispose()
		{
			if (this.rows != null)
			{
				this.rows.Dispose();
				this.rows = null;
			}
		}

		/// <summary>
		/// The table's event refers to the inner collection rather than to this view, so the view
		/// can be collected while the table lives; the finalizer then removes that handler.
		/// </summary>
		~FastView()
		{
			Dispose();
		}

		#endregion

		public FastColumnCollection Columns
		{
			get
			{
				return this.rows.table.Columns;
			}
		}

		public BaseRowCollection Rows
		{
			get
			{
				return this.rows;
			}
		}

		public FastTable Table
		{
			get
			{
				return rows.table;
			}
		}

		#region IList Members

		int IList.Add(object value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		void IList.Clear()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Accepts a FastRow or a raw row array and compares by array reference; any other value is
		/// looked up as null.
		/// </summary>
		bool IList.Contains(object value)
		{
			FastRow row = value as FastRow;
			object[] data = (row != null) ? row.ItemArray : value as object[];
			lock (this.rows)
			{
				return this.rows.List.Contains(data);
			}
		}

		int IList.IndexOf(object value)
		{
			FastRow row = value as FastRow;
			object[] data = (row != null) ? row.ItemArray : value as object[];
			lock (this.rows)
			{
				return this.rows.List.IndexOf(data);
			}
		}

		void IList.Insert(int index, object value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		bool IList.IsFixedSize
		{
			get
			{
				return false;
			}
		}

		bool IList.IsReadOnly
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Removes the row from the underlying table, not only from this view.
		/// </summary>
		void IList.Remove(object value)
		{
			FastRow row = value as FastRow;
			object[] data = (row != null) ? row.ItemArray : value as object[];
			((IList)rows.table).Remove(data);
		}

		/// <summary>
		/// Reads the array at the view position and removes it by reference through Remove.
		/// </summary>
		void IList.RemoveAt(int index)
		{
			object toRemove;
			lock (this.rows)
			{
				toRemove = this.rows.List[index];
				((IList)this).Remove(toRemove);
			}
		}

		/// <summary>
		/// The getter returns a new wrapper on each call, marked as not deleted.
		/// </summary>
		object IList.this[int index]
		{
			get
			{
				lock (this.rows)
				{
					return new FastRow(false, this.rows.table, (object[]) this.rows.List[index]);
				}
			}
			set
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		#endregion

		#region ICollection Members

		/// <summary>
		/// A FastRow[] target receives new wrappers; any other array receives the raw row arrays.
		/// </summary>
		void ICollection.CopyTo(Array array, int index)
		{
			lock (this.rows)
			{
				if (typeof(FastRow[]) == array.GetType())
				{
					for (int i = 0; i < this.rows.List.Count; i++)
					{
						array.SetValue(new FastRow(false, this.rows.table, (object[]) this.rows.List[i]), i + index);
					}
				}
				else
				{
					for (int i = 0; i < this.rows.List.Count; i++)
					{
						array.SetValue(this.rows.List[i], i + index);
					}
				}
			}
		}

		int ICollection.Count
		{
			get
			{
				lock (this.rows)
				{
					return this.rows.List.Count;
				}
			}
		}

		bool ICollection.IsSynchronized
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Returns the row collection, the object that FastView members and ViewRowCollection lock
		/// on, so outside callers share that lock.
		/// </summary>
		object ICollection.SyncRoot
		{
			get
			{
				return this.rows;
			}
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			lock (this.rows)
			{
				return new FastView.ViewEnumerator(rows.table, rows.List, rows);
			}
		}

		#endregion

		#region ITypedList Members

		/// <summary>
		/// Column descriptors are the underlying table's, since the view holds the same row arrays.
		/// </summary>
		PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
		{
			return ((ITypedList)rows.table).GetItemProperties(listAccessors);
		}

		string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
		{
			return ((ITypedList)rows.table).GetListName(listAccessors);
		}

		#endregion

		#region IBindingList Members

		void IBindingList.AddIndex(PropertyDescriptor property)
		{
		}

		object IBindingList.AddNew()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		bool IBindingList.AllowEdit
		{
			get
			{
				return true;
			}
		}

		bool IBindingList.AllowNew
		{
			get
			{
				return false;
			}
		}

		bool IBindingList.AllowRemove
		{
			get
			{
				return true;
			}
		}

		void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		int IBindingList.Find(PropertyDescriptor property, object key)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		bool IBindingList.IsSorted
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		private event ListChangedEventHandler listChanged;

		/// <summary>
		/// Subscribers receive the table's notifications through table_ListChanged, which listens
		/// to the table while this view has subscribers.
		/// </summary>
		event ListChangedEventHandler IBindingList.ListChanged
		{
			add
			{
				if (this.listChanged == null)
					this.rows.table.ListChanged += new ListChangedEventHandler(table_ListChanged);
				this.listChanged += value;
			}
			remove
			{
				this.listChanged -= value;
				if (this.listChanged == null)
					this.rows.table.ListChanged -= new ListChangedEventHandler(table_ListChanged);
			}
		}

		/// <summary>
		/// A table event that carries a table position reaches the view's listeners as a Reset,
		/// since the position of a row in the view differs; the others pass on as they are.
		/// </summary>
		void table_ListChanged(object sender, ListChangedEventArgs e)
		{
			ListChangedEventHandler handler = this.listChanged;
			if (handler != null)
				handler(this, e.NewIndex >= 0 ? new ListChangedEventArgs(ListChangedType.Reset, -1) : e);
		}

		void IBindingList.RemoveIndex(PropertyDescriptor property)
		{
		}

		void IBindingList.RemoveSort()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		ListSortDirection IBindingList.SortDirection
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		PropertyDescriptor IBindingList.SortProperty
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		bool IBindingList.SupportsChangeNotification
		{
			get
			{
				return true;
			}
		}

		bool IBindingList.SupportsSearching
		{
			get
			{
				return false;
			}
		}

		bool IBindingList.SupportsSorting
		{
			get
			{
				return false;
			}
		}

		#endregion

		#region IRelationList Members

		/// <summary>
		/// Relation calls are passed on to the table's implementation; a detail list is built for
		/// the view's row at the index.
		/// </summary>
		string IRelationList.GetRelationName(int index, int relationIndex)
		{
			return ((IRelationList)rows.table).GetRelationName(index, relationIndex);
		}

		bool IRelationList.IsMasterRowEmpty(int index, int relationIndex)
		{
			return ((IRelationList)rows.table).IsMasterRowEmpty(index, relationIndex);
		}

		IList IRelationList.GetDetailList(int index, int relationIndex)
		{
			return rows.table.GetDetailList(rows[index], relationIndex);
		}

		int IRelationList.RelationCount
		{
			get
			{
				return ((IRelationList)rows.table).RelationCount;
			}
		}

		#endregion

		/// <summary>
		/// Builds a new table with only the named columns, in the given order, filled with this
		/// view's rows; every name must exist in the source. Example: source columns A, B, C and
		/// names {"C", "A"} give indexes {2, 0}, so row [a, b, c] becomes [c, a].
		/// </summary>
		public FastTable ToTable(string[] columnNames)
		{
			FastTable table = new FastTable();
			int[] indexes = new int[columnNames.Length];
			for (int i = 0; i < indexes.Length; i++)
			{
				// Stores each source position while adding a copy of that column, which keeps
				// indexes and the new columns aligned.
				table.Columns.Add(new FastColumn(Columns[indexes[i] = Columns.IndexOf(columnNames[i])]));
			}
			foreach (FastRow row in this)
			{
				object[] all = row.ItemArray;
				object[] data = new object[indexes.Length];
				for (int i = 0; i < indexes.Length; i++)
				{
					data[i] = all[indexes[i]];
				}
				table.AddRowAccepted(data);
			}
			return table;
		}

		/// <summary>
		/// Copies the view's rows into the table's Clone. Each array is copied, so the new table
		/// holds no row array of the source, though the values inside are the same references.
		/// </summary>
		public FastTable ToTable()
		{
			FastTable clone = rows.table.Clone();

			foreach (FastRow row in this)
			{
				object[] data = row.ItemArray;
				object[] clonedData = new object[data.Length];
				data.CopyTo(clonedData, 0);
				clone.AddRowAccepted(clonedData);
			}

			return clone;
		}
	}
}
