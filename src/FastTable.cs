/*
 * Holds an in-memory table whose rows are object arrays with one slot per column, and presents it
 * to Windows Forms binding as a sortable, searchable list with typed columns and child relations.
 * The live rows sit in a chunked RowCollection that can write full chunks to a temporary file,
 * keep them only through weak references and read them back when needed. Change tracking works by
 * array reference: originalRows pairs each changed live row with its earlier values, deletedRows
 * keeps the values of removed rows, and editingRows holds snapshots for open edit sessions until
 * EndEdit records them or CancelEdit restores them. Row-level events go out at once through
 * RowChanged, while list-level Reset and property notices are collected in pendingUpdate and
 * raised through SignalChanged on the first open form's thread or by a throttling background
 * thread. Most state is guarded by locking currentRows; the notice machinery uses
 * signalThreadLock.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Data;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;

using System.IO;

using DevExpress.Data;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;

namespace Quest.FastData {
    /// <summary>
    /// Serialization goes through ISerializable: GetObjectData writes the column serializers, the
    /// columns, each row collection as a byte array, the tracked changes by row position, the sort
    /// column position (-1 when unsorted), direction, index, name and the extended properties that
    /// pass a serializable check, and the SerializationInfo constructor reads them back in
    /// dependency order.
    /// </summary>
    [Serializable]
    public sealed class FastTable : Component, IFastTable, ITypedList, IBindingList, ISerializable, ICloneable, IRelationList {
        /// <summary>
        /// Free-form key/value data carried with the table; GetChanges and GetDataTable copy its
        /// entries into the DataTable they build, Clone, CloneTo and the DataTable constructor copy
        /// entries shallowly, and serialization keeps only entries that pass the attribute checks
        /// in GetObjectData.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Hashtable extendedProperties = new Hashtable();

        /// <summary>
        /// At most one FastIndex per column position, each reference-counted: AddIndex adds a
        /// reference to an existing entry instead of adding another, and RemoveIndex drops an entry
        /// only when its RemoveReference call returns true.
        /// </summary>
        [NonSerialized]
        private readonly List<FastIndex> indexes = new List<FastIndex>();

        /// <summary>
        /// Guards listChanged, signalThread and most pendingUpdate updates, and is also the monitor
        /// on which SignalThread waits and which InternalSignalChanged and the ListChanged remover
        /// pulse. BeginEdit takes it while already holding currentRows.
        /// </summary>
        private readonly object signalThreadLock = new object();

        /// <summary>
        /// Built lazily with one FastSerialize per column, chosen from the column's DataType, in
        /// column order; columns_ListChanged sets the cache back to null, so rows written under one
        /// column layout must be read back under the same layout.
        /// </summary>
        internal FastSerialize[] Serializers {
            get {
                if(serializers == null) {
                    FastSerialize[] found = new FastSerialize[columns.Count];
                    for(int i = 0; i < found.Length; i++) {
                        found[i] = FastSerialize.GetSerializer(columns[i].DataType);
                    }
                    serializers = found;
                }
                return serializers;
            }
        }

        /// <summary>
        /// Returns a new array with every slot passed through ConvertValue for the column at the
        /// same position; the caller's array is left as it was, so the converted array, not the one
        /// passed in, is what the table stores.
        /// </summary>
        private object[] ConvertRow(object[] row) {
            object[] result = new object[row.Length];
            for(int i = 0; i < row.Length; i++) {
                result[i] = ConvertValue(columns[i], row[i]);
            }
            return result;
        }

        /// <summary>
        /// Tries, in order: null, DBNull and values already of the column type pass through; a
        /// string goes to the type's static Parse(string); a writable Value property typed like the
        /// value is set on a new instance; a one-argument constructor taking the value's type;
        /// Convert.ChangeType for IConvertible values; finally Parse on value.ToString(). Example:
        /// an int column given the long 5 finds no Value property or matching constructor and
        /// reaches ChangeType, giving the int 5; given the string "42" it returns int.Parse("42").
        /// </summary>
        private static object ConvertValue(FastColumn column, object value) {
            if(value != null && !(value is DBNull)) {
                Type type = column.DataType;
                if(!type.IsInstanceOfType(value)) {
                    string s = value as string;
                    // Looked up once because it serves both the string case just below and the
                    // ToString fallback at the end.
                    MethodInfo parse = type.GetMethod("Parse", new Type[] { typeof(string) });
                    if(s != null && parse != null) {
                        value = parse.Invoke(null, new object[] { value });
                        return value;
                    }

                    // GetProperty with a return type matches only a property named Value whose
                    // type is exactly the value's runtime type; Activator.CreateInstance then
                    // needs a public parameterless constructor on the column type, or it throws.
                    PropertyInfo valueProperty = type.GetProperty("Value", value.GetType());
                    if(valueProperty != null && valueProperty.CanWrite) {
                        object newValue = Activator.CreateInstance(type);
                        valueProperty.SetValue(newValue, value, null);
                        value = newValue;
                        return value;
                    }

                    ConstructorInfo cons = type.GetConstructor(new Type[] { value.GetType() });
                    if(cons != null) {
                        value = cons.Invoke(new object[] { value });
                        return value;
                    }

                    // Exceptions from ChangeType, such as an InvalidCastException for values it
                    // cannot map, are not caught here and reach the code that is adding or setting
                    // the value.
                    if(value is IConvertible) {
                        value = Convert.ChangeType(value, type);
                        return value;
                    }
                    // Reached by non-string values that are not IConvertible, so Parse gets their
                    // ToString() text.
                    if(parse != null) {
                        value = parse.Invoke(null, new object[] { value.ToString() });
                        return value;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Live rows in display order; this instance is the lock for nearly all table state, the
        /// SyncRoot of the columns and of the table itself, and the same monitor RowCollection's
        /// own locking and waiting use.
        /// </summary>
        private readonly FastTable.RowCollection currentRows;

        /// <summary>
        /// Runs every column's serializer in order and ANDs their results, so one false still lets
        /// the remaining values be written; SerializeRowData turns a false result into -1, which
        /// Add takes as a row that cannot be spooled.
        /// </summary>
        private bool SerializeRow(object[] data, BinaryWriter writer) {
            FastSerialize[] serializers = Serializers;
            bool r = true;
            for(int i = 0; i < data.Length; i++) {
                r &= serializers[i].Serialize(writer, data[i]);
            }
            return r;
        }

        /// <summary>
        /// Reads exactly Columns.Count values in column order, matching what SerializeRow writes,
        /// so the bytes must come from the same column layout.
        /// </summary>
        private object[] DeserializeRow(BinaryReader reader) {
            object[] data = new object[Columns.Count];
            FastSerialize[] serializers = Serializers;
            for(int i = 0; i < data.Length; i++) {
                data[i] = serializers[i].Deserialize(reader);
            }
            return data;
        }

        /// <summary>
        /// Identifies the row by array reference, not by value. A tracked change wins first: no
        /// saved original or an Added flag means Added, otherwise Modified. A row only in an open
        /// edit session reports Added if the session began as an add and Modified otherwise, even
        /// before any value differs. Everything else is Current.
        /// </summary>
        internal FastRowState GetRowState(object[] row) {
            foreach(ChangedData change in originalRows) {
                if(row == change.Data)
                    if(change.OriginalData == null || change.Added)
                        return FastRowState.Added;
                    else
                        return FastRowState.Modified;
            }

            if(editingRows != null) {
                foreach(ChangedData change in editingRows) {
                    if(row == change.Data)
                        if(change.Added)
                            return FastRowState.Added;
                        else
                            return FastRowState.Modified;
                }
            }

            return FastRowState.Current;
        }

        /// <summary>
        /// Returns the saved earlier values of a tracked row, which are null for a row added since
        /// the last accept, and the row itself when it has no tracked change.
        /// </summary>
        internal object[] GetOriginalRow(object[] row) {
            foreach(ChangedData change in originalRows) {
                if(row == change.Data)
                    return change.OriginalData;
            }
            return row;
        }

        /// <summary>
        /// Wraps each stored array in a FastRow built with true, the same form GetDeletedRow uses;
        /// for modified rows those arrays hold the values before the edit, not the last values the
        /// row had.
        /// </summary>
        internal List<FastRow> GetDeletedRows() {
            lock(currentRows) {
                List<FastRow> result = new List<FastRow>();
                foreach(object[] data in deletedRows) {
                    result.Add(new FastRow(true, this, data));
                }
                return result;
            }
        }

        internal int DeletedCount {
            get {
                lock(currentRows) {
                    return deletedRows.Count;
                }
            }
        }

        internal FastRow GetDeletedRow(int index) {
            lock(currentRows) {
                return new FastRow(true, this, deletedRows[index]);
            }
        }

        /// <summary>
        /// When true, rows added through IList.Add, IList.Insert and AddRowAccepted are converted
        /// with ConvertRow; values set through a TableProperty are converted whatever this flag
        /// says.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool convertAdded;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private FastSerialize[] serializers;

        /// <summary>
        /// Set by BeginLoadData and cleared by EndLoadData, CancelEdit and AddNew; while set,
        /// InternalSignalChanged only records flags, IList.Remove records a Reset instead of
        /// raising ItemDeleted, and SignalThread holds back delivery. RowChanged still fires
        /// throughout.
        /// </summary>
        private bool suspendNotification;
        /// <summary>
        /// Flags of list notices not yet raised; InternalListChanged reads and clears them, so
        /// several Resets recorded before delivery become a single event.
        /// </summary>
        [NonSerialized]
        private UpdateTypeEnum pendingUpdate;

        /// <summary>
        /// The properties argument picks the Properties or Reset flag. While notification is
        /// suspended the flag is only recorded. Otherwise, and only when ListChanged has
        /// subscribers, it is recorded and then either handed to the background SignalThread,
        /// started if needed and pulsed, when force is set, or delivered at once through
        /// SignalChanged; with no subscribers nothing is recorded.
        /// </summary>
        private void InternalSignalChanged(bool force, bool properties) {
            if(suspendNotification)
                lock(signalThreadLock)
                    pendingUpdate |= properties ? UpdateTypeEnum.Properties : UpdateTypeEnum.Reset;
            else lock(signalThreadLock) {
                if(listChanged != null) {
                    pendingUpdate |= properties ? UpdateTypeEnum.Properties : UpdateTypeEnum.Reset;

                    if(force) {
                        // Started only on first need and cleared by the thread itself when it
                        // exits, so a later forced signal starts a fresh one; being a background
                        // thread, it does not keep the process running.
                        if(signalThread == null) {
                            signalThread = new Thread(SignalThread);
                            signalThread.Name = "Context = Quest.FastData.FastTable; Method = SignalThread";
                            signalThread.IsBackground = true;
                            signalThread.Priority = ThreadPriority.BelowNormal;
                            signalThread.Start();
                        }
                        // Wakes SignalThread from its Monitor.Wait; if the thread is in its sleep
                        // loop instead, the pulse is lost, but the recorded flag is still
                        // delivered on its next pass.
                        Monitor.Pulse(signalThreadLock);
                    } else {
                        SignalChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Only stored and passed along: Clone, serialization and the TableIndex property carry it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int tableIndex;
        /// <summary>
        /// Used only while the table has no Site; once sited, TableName reads and writes Site.Name
        /// instead.
        /// </summary>
        private string tableName;
        /// <summary>
        /// Batches forced notices for bound lists. Each pass first sleeps in 100 ms steps, between
        /// 5 and 100 of them depending on table size, then, holding signalThreadLock, raises
        /// whatever is pending unless notification is suspended and waits up to 10 seconds for the
        /// next pulse. The thread ends, clearing signalThread, when ListChanged has no subscribers
        /// or no pulse arrives within 10 seconds.
        /// </summary>
        private void SignalThread() {
            try {
                int lastCount = 0;
                while(true) {
                    // Steps are Count times column count divided by 50,000, clamped to 5..100, so
                    // 0.5 to 10 seconds. Example: 200,000 rows of 10 columns give 2,000,000 /
                    // 50,000 = 40 steps, about 4 seconds; 1,000 rows of 10 columns give 0, raised
                    // to 5.
                    int delay = Math.Min(Math.Max(Count * Columns.Count / 50000, 5), 100);
                    for(int i = 0; i < delay; i++) {
                        // Cuts the wait short once, the first time the table is seen past 100 rows
                        // while lastCount is still under 100, so that pass delivers without the
                        // full delay. Example: lastCount 0 and Count 150 breaks at once and stores
                        // 150, after which this test stays false.
                        if(lastCount < 100 && Count > 100) {
                            lastCount = Count;
                            break;
                        } else {
                            lock(signalThreadLock) {
                                // A departed last subscriber ends the wait early; the check after
                                // the loop then stops the thread.
                                if(listChanged == null) {
                                    break;
                                }
                            }
                        }
                        Thread.Sleep(100);
                    }

                    lock(signalThreadLock) {
                        if(listChanged == null) {
                            signalThread = null;
                            break;
                        }

                        // SignalChanged runs while signalThreadLock is held; with a created form
                        // it only posts InternalListChanged to that form's thread, otherwise the
                        // subscribers run on this thread under the lock.
                        if(pendingUpdate != 0 && !suspendNotification) {
                            SignalChanged();
                        }

                        // Wait releases the lock until pulsed; false after 10 seconds without a
                        // pulse ends the thread.
                        if(!Monitor.Wait(signalThreadLock, 10000)) {
                            signalThread = null;
                            break;
                        }

                        if(listChanged == null) {
                            signalThread = null;
                            break;
                        }
                    }
                }
            } catch(System.Threading.ThreadAbortException) {
                // The abort comes from Dispose; if the exception arrives while this thread owns
                // signalThreadLock, Exit releases it, and when it does not own it the
                // SynchronizationLockException is ignored.
                try {
                    Monitor.Exit(signalThreadLock);
                } catch(System.Threading.SynchronizationLockException) {
                }
            } catch(Exception exc) {
                // Any other failure is written to the console and the thread slot is cleared under
                // the lock, so the next forced signal starts a new thread.
                Console.WriteLine("Exception updating table");
                Console.WriteLine("{0}: {1}", exc.GetType().FullName, exc.Message);
                lock(signalThreadLock) {
                    signalThread = null;
                }
            }
        }

        /// <summary>
        /// Returns a row position or -1. When the table is sorted on this column, a probe row
        /// holding only the key is binary-searched with the sort comparer, which may hit any one of
        /// several equal rows; otherwise rows are scanned in order and the first whose value Equals
        /// the key, or is null when the key is null, is located again by reference with IndexOf.
        /// </summary>
        private int Find(int index, object key) {
            lock(currentRows) {
                if(sortProperty != null && sortProperty.index == index) {
                    object[] search = new object[columns.Count];
                    search[index] = key;
                    index = currentRows.BinarySearch(search, new TableComparer(index, sortDirection));
                    return index >= 0 ? index : -1;
                }

                object[] row = currentRows.Find(data => data[index] != null ? data[index].Equals(key) : key == null);
                if(row != null) {
                    return currentRows.IndexOf(row);
                }
            }
            return -1;
        }

        /// <summary>
        /// Values of rows removed since the last accept: the row array itself for an unchanged row,
        /// the saved earlier values for a modified row, and nothing for a row added since the
        /// accept. It is built without an owner table and so never spools.
        /// </summary>
        private readonly FastTable.RowCollection deletedRows;

        /// <summary>
        /// Reshapes every live row when a column is added or removed so slot positions keep
        /// matching column positions. It refuses structure changes while deletions or tracked
        /// changes are unaccepted, except PropertyDescriptorChanged, because those saved arrays are
        /// not reshaped. Each row gets a new array, so open edit sessions are repointed and a
        /// RowMoved carrying new and old arrays is raised per row.
        /// </summary>
        private void columns_ListChanged(object sender, ListChangedEventArgs e) {
            lock(currentRows) {
                // Cached descriptors are rebuilt on the next GetItemProperties, picking up the new
                // column set.
                propertyDescriptor = null;
                if((deletedRows.Count > 0 || originalRows.Count > 0) && e.ListChangedType != ListChangedType.PropertyDescriptorChanged)
                    throw new InvalidOperationException("Can't change columns with unaccepted changes");
                switch(e.ListChangedType) {
                    case ListChangedType.ItemAdded: {
                            // Example: columns A, B gaining X at position 1 (NewIndex 1, newCount
                            // 3): the old row [a, b] becomes [a, null, b], slots before NewIndex
                            // copied as they are and the rest shifted up by one.
                            int newCount = columns.Count;
                            for(int i = 0; i < currentRows.Count; i++) {
                                object[] oldObjects = currentRows[i];
                                object[] newObjects = new object[newCount];
                                for(int j = 0; j < e.NewIndex; j++) {
                                    newObjects[j] = oldObjects[j];
                                }
                                for(int j = e.NewIndex; j < newCount - 1; j++) {
                                    newObjects[j + 1] = oldObjects[j];
                                }
                                currentRows[i] = newObjects;
                                // Only open edit sessions need the new reference here, since the
                                // guard above leaves originalRows empty; the session's snapshot is
                                // widened the same way so EndEdit and CancelEdit compare and
                                // restore arrays of the new length.
                                if(editingRows != null) {
                                    for(int j = 0; j < editingRows.Count; j++) {
                                        ChangedData change = editingRows[j];
                                        if(change.Data == oldObjects) {
                                            change.Data = newObjects;
                                            object[] original = change.OriginalData;
                                            change.OriginalData = new object[newCount];
                                            for(int k = 0; k < e.NewIndex; k++) {
                                                change.OriginalData[k] = original[k];
                                            }
                                            for(int k = e.NewIndex; k < newCount - 1; k++) {
                                                change.OriginalData[k + 1] = original[k];
                                            }
                                            // ChangedData is a struct, so the modified copy has to
                                            // be written back into the list.
                                            editingRows[j] = change;
                                        }
                                    }
                                }
                                OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowMoved, newObjects, oldObjects));
                            }
                            if(sortProperty != null) {
                                // A sort column at or after the new position moves one slot right;
                                // e.g. sorted on position 2 with a column added at 1, the sort
                                // position becomes 3.
                                if(sortProperty.index >= e.NewIndex) {
                                    sortProperty.index++;
                                }
                            }
                        }
                        break;
                    case ListChangedType.ItemDeleted: {
                            // Example: columns A, B, C losing B (NewIndex 1, newCount 2): [a, b,
                            // c] becomes [a] from the first copy, then [a, c] from copying
                            // newCount - NewIndex = 1 slot starting after the removed one.
                            int newCount = columns.Count;
                            for(int i = 0; i < currentRows.Count; i++) {
                                object[] oldObjects = currentRows[i];
                                object[] newObjects = new object[newCount];
                                Array.Copy(oldObjects, newObjects, e.NewIndex);
                                Array.Copy(oldObjects, e.NewIndex + 1, newObjects, e.NewIndex, newCount - e.NewIndex);
                                currentRows[i] = newObjects;
                                if(editingRows != null) {
                                    for(int j = 0; j < editingRows.Count; j++) {
                                        ChangedData change = editingRows[j];
                                        if(change.Data == oldObjects) {
                                            object[] original = change.OriginalData;
                                            change.Data = newObjects;
                                            change.OriginalData = new object[newCount];
                                            Array.Copy(original, change.OriginalData, e.NewIndex);
                                            Array.Copy(original, e.NewIndex + 1, change.OriginalData, e.NewIndex, newCount - e.NewIndex);
                                            editingRows[j] = change;
                                        }
                                    }
                                }
                                OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowMoved, newObjects, oldObjects));
                            }
                            if(sortProperty != null) {
                                // A sort on a later column shifts left; a sort on the removed
                                // column is dropped without reordering rows.
                                if(sortProperty.index > e.NewIndex) {
                                    sortProperty.index--;
                                } else if(sortProperty.index == e.NewIndex) {
                                    sortProperty = null;
                                }
                            }
                        }
                        break;
                    // A Reset of the column list leaves row arrays untouched; only the sort is
                    // dropped and row listeners are told to rebuild.
                    case ListChangedType.Reset:
                        sortProperty = null;
                        OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.Reset));
                        break;
                }
                // Runs for every change kind, PropertyDescriptorChanged included: the serializer
                // cache is rebuilt on next use and a Properties notice goes to the background
                // thread.
                serializers = null;
                InternalSignalChanged(true, true);
            }
        }

        /// <summary>
        /// Takes the flags and clears them before raising, so notices recorded by handlers during
        /// these calls are kept for the next delivery. Reset is raised before
        /// PropertyDescriptorChanged when both are set; with no subscribers the flags are still
        /// cleared.
        /// </summary>
        private void InternalListChanged() {
            UpdateTypeEnum type = pendingUpdate;
            pendingUpdate = UpdateTypeEnum.Nothing;
            if((type & UpdateTypeEnum.Reset) == UpdateTypeEnum.Reset && listChanged != null) {
                listChanged(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
            }
            if((type & UpdateTypeEnum.Properties) == UpdateTypeEnum.Properties && listChanged != null) {
                listChanged(this, new ListChangedEventArgs(ListChangedType.PropertyDescriptorChanged, -1));
            }
        }

        /// <summary>
        /// Subscribing ends spooling for the live rows: DontSpool reads any spooled chunks back
        /// into memory and switches spooling off for good, so a table with row listeners keeps all
        /// its rows in memory.
        /// </summary>
        public event FastRowChangedHandler RowChanged {
            add {
                lock(currentRows) {
                    // indexes go first, so that a view rebuilding through them on a Reset finds them rebuilt
                    rowChanged = value.Target is FastIndex ? value + rowChanged : rowChanged + value;
                    currentRows.DontSpool();
                }
            }
            remove {
                lock(currentRows) {
                    rowChanged -= value;
                }
            }
        }

        /// <summary>
        /// Set that owns this table, assigned through SetToadSet; ChildRelations and
        /// ParentRelations read relations from it and are empty while it is null.
        /// </summary>
        [NonSerialized]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private FastSet fastSet;

        /// <summary>
        /// Result of the last BeginInvoke of InternalListChanged; while it has not completed,
        /// SignalChanged posts nothing more, leaving the queued call to pick up flags recorded
        /// meanwhile.
        /// </summary>
        private IAsyncResult changeSignal;

        private event FastRowChangedHandler rowChanged;

        /// <summary>
        /// Raises RowChanged synchronously on the calling thread, in most callers while currentRows
        /// is locked, so handlers run inside that lock.
        /// </summary>
        internal void OnRowChanged(FastRowChangedArgs args) {
            if(rowChanged != null) {
                rowChanged(this, args);
            }
        }

        /// <summary>
        /// When the first open form exists, is created and this call comes from another thread,
        /// InternalListChanged is posted to that form's thread; otherwise it runs here at once. A
        /// post is skipped while the previous one is unfinished, so flags recorded after a queued
        /// call has taken its snapshot wait for the next signal.
        /// </summary>
        public void SignalChanged() {
            if(Application.OpenForms.Count > 0 && Application.OpenForms[0].Created && Application.OpenForms[0].InvokeRequired) {
                if(changeSignal == null || changeSignal.IsCompleted)
                    changeSignal = Application.OpenForms[0].BeginInvoke(new MethodInvoker(InternalListChanged));
            } else
                InternalListChanged();
        }

        /// <summary>
        /// Lets the selection answer in one step through RowsIncluded; a null answer falls back to
        /// testing each live row with RowIncluded, in row order, all under the row lock.
        /// </summary>
        internal List<object[]> FindRows(IFastViewSelection selection) {
            lock(currentRows) {
                List<object[]> result = selection.RowsIncluded(this);
                if(result == null) {
                    result = new List<object[]>();
                    foreach(object[] data in currentRows)
                        if(selection.RowIncluded(this, data))
                            result.Add(data);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns true only when a new FastIndex is built; an existing index on the column gains a
        /// reference instead and false is returned.
        /// </summary>
        public bool AddIndex(FastColumn column) {
            int columnIndex = columns.IndexOf(column);
            foreach(FastIndex index in indexes) {
                if(index.IndexColumn == columnIndex) {
                    index.AddReference();
                    return false;
                }
            }
            FastIndex newIndex = new FastIndex(this, columnIndex);
            newIndex.AddReference();
            indexes.Add(newIndex);
            return true;
        }

        /// <summary>
        /// Returns true only when RemoveReference returns true and the index is taken off the list;
        /// a false from RemoveReference leaves it registered, and a column without an index also
        /// gives false.
        /// </summary>
        public bool RemoveIndex(FastColumn column) {
            int columnIndex = columns.IndexOf(column);
            foreach(FastIndex index in indexes) {
                if(index.IndexColumn == columnIndex) {
                    if(!index.RemoveReference()) {
                        break;
                    }
                    indexes.Remove(index);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lookup by column position; null when no index has been added for the column.
        /// </summary>
        public FastIndex GetColumnIndex(FastColumn column) {
            int columnIndex = Columns.IndexOf(column);
            foreach(FastIndex index in indexes) {
                if(index.IndexColumn == columnIndex) {
                    return index;
                }
            }
            return null;
        }

        /// <summary>
        /// Process-wide setting shared by every table; the default "G" is the general date and long
        /// time pattern.
        /// </summary>
        public static string DateTimeFormat {
            get { return dateTimeFormat; }
            set { dateTimeFormat = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string dateTimeFormat = "G";

        /// <summary>
        /// Creates a table that keeps all rows in memory.
        /// </summary>
        public FastTable() : this(false) {
        }

        /// <summary>
        /// Deleted rows never spool; live rows spool to a temporary file only when requested. The
        /// columns use currentRows as SyncRoot, so column changes and row changes lock the same
        /// object, and columns_ListChanged is hooked only after the collections it touches exist.
        /// </summary>
        public FastTable(bool spoolToDisk) {
            this.deletedRows = new RowCollection((FastTable)null);
            this.currentRows = new RowCollection(spoolToDisk ? this : null);
            this.originalRows = new OriginalRowsCollection(this);
            columns = new FastColumnCollection();
            columns.SyncRoot = currentRows;
            columns.ListChanged += columns_ListChanged;
        }

        /// <summary>
        /// Reads what SaveToStream writes, in the same order: a length-prefixed BinaryFormatter
        /// blob of the columns, a flag saying whether the saved table spooled, then the row count
        /// and rows. The reader leaves the stream open, so the caller can go on reading after the
        /// table.
        /// </summary>
        public FastTable(Stream stream) {
            BinaryFormatter formatter = new BinaryFormatter();
            using(BinaryReader reader = new UnclosedBinaryReader(stream)) {
                int length = reader.ReadInt32();
                MemoryStream colData = new MemoryStream(reader.ReadBytes(length));
                columns = (FastColumnCollection)formatter.Deserialize(colData);
                // currentRows does not exist yet, so the columns lock on themselves until it is
                // built and SyncRoot is switched below.
                columns.SyncRoot = columns;
                this.deletedRows = new RowCollection((FastTable)null);
                // Rows read here are added directly and not tracked, so the loaded table has no
                // pending changes; spooling resumes only if the saved table spooled.
                this.currentRows = new RowCollection(reader, this, reader.ReadBoolean());
                this.originalRows = new OriginalRowsCollection(this);
                columns.SyncRoot = currentRows;
                columns.ListChanged += columns_ListChanged;
            }
        }

        /// <summary>
        /// BinaryWriter whose Close flushes and detaches instead of closing the stream, and whose
        /// Dispose does the same without calling the base, so SaveToStream's using block leaves the
        /// caller's stream open.
        /// </summary>
        private sealed class UnclosedBinaryWriter : BinaryWriter {
            public UnclosedBinaryWriter(Stream output) : base(output) {
            }

            public override void Close() {
                if(OutStream != null) {
                    this.Flush();
                    OutStream = null;
                }
            }

            protected override void Dispose(bool disposing) {
                this.Close();
            }
        }

        /// <summary>
        /// Reading counterpart: Close and Dispose do nothing, so disposing the reader keeps the
        /// caller's stream open.
        /// </summary>
        private sealed class UnclosedBinaryReader : BinaryReader {
            public UnclosedBinaryReader(Stream input) : base(input) {
            }

            public override void Close() {
            }

            protected override void Dispose(bool disposing) {
                this.Close();
            }
        }

        /// <summary>
        /// Adds the table to the container, which can give it a Site; from then on TableName is the
        /// site name.
        /// </summary>
        public FastTable(IContainer parent) : this() {
            parent.Add(this);
        }

        /// <summary>
        /// Copies the DataTable's columns, extended properties and row values. Rows go straight
        /// into currentRows without tracking, so the new table has no pending changes whatever the
        /// DataRow states were. Columns are added before columns_ListChanged is hooked, so no
        /// reshaping or notice happens during the copy, and the name lands in tableName because no
        /// Site exists yet.
        /// </summary>
        public FastTable(DataTable table) {
            this.deletedRows = new FastTable.RowCollection((FastTable)null);
            this.currentRows = new RowCollection((FastTable)null);
            originalRows = new OriginalRowsCollection(this);
            TableName = table.TableName;
            columns = new FastColumnCollection();
            columns.SyncRoot = currentRows;
            foreach(DataColumn column in table.Columns) {
                columns.Add(new FastColumn(column));
            }
            foreach(DictionaryEntry entry in table.ExtendedProperties) {
                extendedProperties[entry.Key] = entry.Value;
            }
            foreach(DataRow row in table.Rows) {
                currentRows.Add(row.ItemArray);
            }
            columns.ListChanged += columns_ListChanged;
        }

        public FastSet FastSet {
            get { return fastSet; }
        }

        /// <summary>
        /// Assigning null always succeeds; assigning a set when one is already assigned throws, so
        /// a table moves between sets only by being cleared first.
        /// </summary>
        internal void SetToadSet(FastSet value) {
            if(value != null && fastSet != null)
                throw new FastDataException("Tried to assign FastSet to a table that already had one assigned.");
            fastSet = value;
        }

        public string TableName {
            get { return Site == null ? tableName : Site.Name; }
            set {
                if(Site == null) {
                    tableName = value;
                } else {
                    Site.Name = value;
                }
            }
        }

        public bool ConvertAdded {
            get { return convertAdded; }
            set { convertAdded = value; }
        }

        /// <summary>
        /// Builds a new collection on every call by scanning all relations of the owning set for
        /// this table as parent; the IRelationList members call it per request, so each of them
        /// scans the set again.
        /// </summary>
        public FastRelationCollection ChildRelations {
            get {
                FastRelationCollection result = new FastRelationCollection(false);
                if(fastSet != null) {
                    foreach(FastRelation relation in fastSet.Relations) {
                        if(relation.ParentTable == this) {
                            result.Add(relation);
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Same scan as ChildRelations, keeping relations whose child table is this one.
        /// </summary>
        public FastRelationCollection ParentRelations {
            get {
                FastRelationCollection result = new FastRelationCollection(false);
                if(fastSet != null) {
                    foreach(FastRelation relation in fastSet.Relations) {
                        if(relation.ChildTable == this) {
                            result.Add(relation);
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Undoes everything since the last accept, and only when there is something to undo:
        /// deleted values return to the end of the live rows, added rows leave, and modified rows
        /// get their earlier values copied back into the same array, so references held elsewhere
        /// still point at the live row. Open edit sessions are not touched.
        /// </summary>
        public void RejectChanges() {
            if(HasChanges) {
                lock(currentRows) {
                    currentRows.AddRange(deletedRows);
                    foreach(ChangedData change in originalRows) {
                        if(change.OriginalData == null) {
                            currentRows.Remove(change.Data);
                        } else {
                            for(int i = 0; i < change.OriginalData.Length; i++) {
                                change.Data[i] = change.OriginalData[i];
                            }
                        }
                    }
                    deletedRows.Clear();
                    originalRows.Clear();
                    // Restored rows were appended at the end, so an active sort is applied again
                    // to put them in place.
                    if(sortProperty != null) {
                        ((IBindingList)this).ApplySort(sortProperty, sortDirection);
                    }
                    OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.Reset));
                    // The list notice is raised synchronously here rather than batched, on
                    // whatever thread called this method.
                    pendingUpdate |= UpdateTypeEnum.Reset;
                    InternalListChanged();
                }
            }
        }

        /// <summary>
        /// Clears open edit sessions too, so a later EndEdit or CancelEdit of such a row finds no
        /// snapshot and leaves its values as they are.
        /// </summary>
        public void AcceptChanges() {
            lock(currentRows) {
                deletedRows.Clear();
                originalRows.Clear();
                if(editingRows != null) {
                    editingRows.Clear();
                }
            }
        }

        /// <summary>
        /// Tracked changes since the last accept: each entry's Data is the live row array and
        /// OriginalData its values before the first change, or null for a row added since the
        /// accept.
        /// </summary>
        private OriginalRowsCollection originalRows;

        /// <summary>
        /// Accepts one row. A deleted array is simply forgotten; otherwise the row's tracking entry
        /// is dropped, and if the row is also in an open edit session, that session's snapshot is
        /// replaced by a copy of the current values, so cancelling the edit now returns to the
        /// accepted state rather than to values from before the accept.
        /// </summary>
        internal void AcceptChanges(object[] row) {
            lock(currentRows) {
                if(!deletedRows.Remove(row)) {
                    foreach(ChangedData change in originalRows) {
                        if(change.Data == row) {
                            originalRows.Remove(change);
                            if(editingRows == null) {
                                break;
                            }
                            foreach(ChangedData editChange in editingRows) {
                                if(editChange.Data == row) {
                                    object[] copyRow = new object[row.Length];
                                    row.CopyTo(copyRow, 0);
                                    editingRows.Remove(editChange);
                                    editingRows.Add(new ChangedData(copyRow, row, editChange.Added));
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rejects one row: a deleted array goes back to the end of the live rows without
        /// re-sorting, and a tracked row is removed if added or restored in place if modified. Both
        /// levels of listeners get a Reset, raised synchronously, even when the row had nothing to
        /// reject.
        /// </summary>
        internal void RejectChanges(object[] row) {
            lock(currentRows) {
                if(deletedRows.Contains(row)) {
                    currentRows.Add(row);
                    deletedRows.Remove(row);
                } else {
                    foreach(ChangedData change in originalRows) {
                        if(change.Data == row) {
                            if(change.OriginalData == null) {
                                currentRows.Remove(change.Data);
                            } else {
                                for(int i = 0; i < change.OriginalData.Length; i++) {
                                    change.Data[i] = change.OriginalData[i];
                                }
                            }
                            originalRows.Remove(change);
                            break;
                        }
                    }
                }
                OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.Reset));
                pendingUpdate |= UpdateTypeEnum.Reset;
                InternalListChanged();
            }
        }

        /// <summary>
        /// Open edit sessions do not count; only deletions and tracked changes do.
        /// </summary>
        public bool HasChanges {
            get {
                lock(currentRows) {
                    return !(deletedRows.Count == 0
                        && originalRows.Count == 0);
                }
            }
        }

        /// <summary>
        /// Goes through IList.Add, so the new row is tracked as added and lands at its sorted
        /// position when a sort is active; the FastRow is built from the returned position while
        /// the lock is still held, so it is the row just added.
        /// </summary>
        public FastRow AddRowEmpty() {
            lock(currentRows) {
                int index = ((IList)this).Add(new object[Columns.Count]);
                return currentRows.GetFastRow(this, index);
            }
        }

        IFastRow IFastTable.AddRowEmpty() {
            return AddRowEmpty();
        }

        /// <summary>
        /// Same path as AddRowEmpty with caller values; with ConvertAdded set and any value
        /// non-null, the stored array is a converted copy, so the caller's array is not the table's
        /// row.
        /// </summary>
        public FastRow AddRow(object[] data) {
            lock(currentRows) {
                int index = ((IList)this).Add(data);
                return currentRows.GetFastRow(this, index);
            }
        }

        IFastRow IFastTable.AddRow(object[] data) {
            return AddRow(data);
        }

        /// <summary>
        /// Only suspends list notices; RowChanged keeps firing for every change.
        /// </summary>
        public void BeginLoadData() {
            suspendNotification = true;
        }

        /// <summary>
        /// Delivers what was recorded while suspended, posted to the form's thread when called from
        /// elsewhere and a form exists.
        /// </summary>
        public void EndLoadData() {
            suspendNotification = false;
            SignalChanged();
        }

        /// <summary>
        /// Builds a DataTable holding only pending changes: deleted values are loaded and then
        /// marked deleted, added rows load with no original, and modified rows load with both
        /// original and current values. Every column is set to allow DBNull before loading. Unlike
        /// GetDataTable, conversion must not be null and the table name is left to CreateDataTable.
        /// </summary>
        public DataTable GetChanges(IFastConversion conversion) {
            DataTable result = conversion.CreateDataTable(this);
            result.BeginLoadData();
            foreach(DataColumn col in result.Columns) {
                col.AllowDBNull = true;
            }
            lock(currentRows) {
                DataRow row;
                foreach(object[] data in deletedRows) {
                    row = conversion.LoadDataRow(result, this, data, null);
                    row.Delete();
                }
                foreach(ChangedData change in originalRows) {
                    if(change.OriginalData == null) {
                        conversion.LoadDataRow(result, this, null, change.Data);
                    } else {
                        conversion.LoadDataRow(result, this, change.OriginalData, change.Data);
                    }
                }
                foreach(DictionaryEntry entry in extendedProperties) {
                    result.ExtendedProperties[entry.Key] = entry.Value;
                }
            }
            result.EndLoadData();
            return result;
        }

        /// <summary>
        /// Rows added since the last accept, as live FastRows in tracking order; read without the
        /// row lock.
        /// </summary>
        public List<FastRow> GetRowsForInsert() {
            List<FastRow> result = new List<FastRow>();
            foreach(ChangedData change in originalRows) {
                if(change.OriginalData == null) {
                    result.Add(new FastRow(this, change.Data));
                }
            }
            return result;
        }

        /// <summary>
        /// Added and modified rows first, as live rows in tracking order, then the deleted values
        /// wrapped as deleted rows.
        /// </summary>
        public List<FastRow> GetChanges() {
            List<FastRow> result = new List<FastRow>();
            lock(currentRows) {
                foreach(ChangedData change in originalRows) {
                    result.Add(new FastRow(this, change.Data));
                }
                result.AddRange(GetDeletedRows());
            }
            return result;
        }

        /// <summary>
        /// Total progress units for GetDataTable: a changed row is counted once in originalRows and
        /// once in currentRows, matching the two units GetDataTable adds per changed row. Example:
        /// 3 deleted and 10 live rows of which 2 changed give 3 + 2 + 10 = 15, and GetDataTable
        /// reports 3 + 2 x 2 + 8 = 15.
        /// </summary>
        internal int ConvertSteps() {
            lock(currentRows) {
                return deletedRows.Count + originalRows.Count + currentRows.Count;
            }
        }

        /// <summary>
        /// Converts the whole table, holding the row lock throughout. A ConvertBackgroundTask
        /// passed in through task is reused; otherwise one is created, handed back through task and
        /// announced through started, whose returned handle is disposed when the conversion ends. A
        /// cancel seen after any row returns null.
        /// </summary>
        public DataTable GetDataTable(IFastConversion conversion, ref IFastTask task, FastDataTaskStartedHandled started) {
            if(conversion == null) {
                conversion = new DefaultFastConversion();
            }
            DataTable result = conversion.CreateDataTable(this);
            // The name is set here even if CreateDataTable already gave one.
            result.TableName = TableName;
            result.BeginLoadData();
            IDisposable taskDone = null;
            try {
                lock(currentRows) {
                    FastTable.ConvertBackgroundTask convertTask = task as ConvertBackgroundTask;
                    if(convertTask == null) {
                        convertTask = new ConvertBackgroundTask(ConvertSteps());
                        task = convertTask;
                        if(started != null) {
                            taskDone = started(this, convertTask);
                        }
                    }
                    DataRow row;
                    foreach(object[] data in deletedRows) {
                        row = conversion.LoadDataRow(result, this, data, null);
                        row.Delete();
                        convertTask.FinishedSteps++;
                        if(convertTask.Cancelled) {
                            return null;
                        }
                    }
                    // With tracked changes, rows are emitted as deleted, then changed, then
                    // unchanged, so the DataTable's order differs from the table's; without them
                    // the live order is kept.
                    if(originalRows.Count > 0) {
                        // A non-spooling copy of the live rows from which each changed row is
                        // removed by reference, leaving the unchanged ones in order.
                        RowCollection unchangedRows = new RowCollection(currentRows);
                        foreach(ChangedData change in originalRows) {
                            unchangedRows.Remove(change.Data);
                            if(change.OriginalData == null) {
                                conversion.LoadDataRow(result, this, null, change.Data);
                            } else {
                                conversion.LoadDataRow(result, this, change.OriginalData, change.Data);
                            }
                            convertTask.FinishedSteps += 2;
                            if(convertTask.Cancelled) {
                                return null;
                            }
                        }
                        foreach(object[] data in unchangedRows) {
                            conversion.LoadDataRow(result, this, data, null);
                            convertTask.FinishedSteps++;
                            if(convertTask.Cancelled) {
                                return null;
                            }
                        }
                    } else {
                        foreach(object[] data in currentRows) {
                            conversion.LoadDataRow(result, this, data, null);
                            convertTask.FinishedSteps++;
                            if(convertTask.Cancelled) {
                                return null;
                            }
                        }
                    }
                    foreach(DictionaryEntry entry in extendedProperties) {
                        result.ExtendedProperties[entry.Key] = entry.Value;
                    }
                }
                result.EndLoadData();
            } finally {
                if(taskDone != null) {
                    taskDone.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Runs without progress reporting; the task slot is a local that nothing reads afterwards.
        /// </summary>
        public DataTable GetDataTable(IFastConversion conversion) {
            IFastTask fakeBackgroundTask = null;
            return GetDataTable(conversion, ref fakeBackgroundTask, null);
        }

        /// <summary>
        /// Writes the format the Stream constructor reads: an int length and the BinaryFormatter
        /// bytes of the columns, then whether the live rows spool, then the row count and each row
        /// through the column serializers. Tracked changes, deleted rows, sort and name are not
        /// written, so a reload starts with no pending changes.
        /// </summary>
        public void SaveToStream(Stream stream) {
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream colData = new MemoryStream();
            formatter.Serialize(colData, columns);
            using(BinaryWriter writer = new UnclosedBinaryWriter(stream)) {
                byte[] bytes = colData.ToArray();
                writer.Write(bytes.Length);
                writer.Write(bytes);
                lock(currentRows) {
                    writer.Write(currentRows.Spooling);
                    currentRows.SaveToStream(writer, this);
                }
                // Close on the unclosing writer only flushes and detaches, leaving the stream
                // open.
                writer.Close();
            }
        }

        /// <summary>
        /// Empties live rows, tracking and open edit sessions but keeps columns and the sort;
        /// clearing the live rows also deletes their spool file. Notices are raised after the lock
        /// is released: a RowChanged Reset whenever there was something to clear, and a list Reset
        /// only when ListChanged has subscribers.
        /// </summary>
        public void Clear() {
            bool notify = false;
            lock(currentRows) {
                if(originalRows.Count + currentRows.Count + deletedRows.Count != 0 || editingRows != null) {
                    originalRows.Clear();
                    currentRows.Clear();
                    deletedRows.Clear();
                    if(editingRows != null) editingRows = null;
                    notify = true;
                }
            }
            if(notify) {
                OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.Reset));
            }
            if(notify && listChanged != null) {
                pendingUpdate |= UpdateTypeEnum.Reset;
                SignalChanged();
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly FastColumnCollection columns;

        public FastColumnCollection Columns {
            get { return columns; }
        }

        /// <summary>
        /// A new FastRowCollection wrapper on each call.
        /// </summary>
        public FastRowCollection Rows {
            get { return new FastRowCollection(false, this); }
        }

        IFastRowCollection IFastTable.Rows {
            get { return Rows; }
        }

        /// <summary>
        /// One line per live row from FastRow.ToString, in row order, with no header line.
        /// </summary>
        public string ToCsv() {
            StringBuilder result = new StringBuilder();
            foreach(FastRow row in Rows) {
                result.AppendLine(row.ToString());
            }
            return result.ToString();
        }

        /// <summary>
        /// Accepts a FastRow or a raw row array and matches by array reference, so an equal array
        /// that is not the stored one is not found.
        /// </summary>
        bool IList.Contains(object value) {
            FastRow row = value as FastRow;
            object[] data = row != null ? row.ItemArray : value as object[];
            lock(currentRows) {
                return currentRows.Contains(data);
            }
        }

        void IList.Clear() {
            Clear();
        }

        /// <summary>
        /// Same reference matching as Contains; -1 when the array is not a live row.
        /// </summary>
        int IList.IndexOf(object value) {
            FastRow row = value as FastRow;
            object[] data = row != null ? row.ItemArray : value as object[];
            lock(currentRows) {
                return currentRows.IndexOf(data);
            }
        }

        /// <summary>
        /// Puts the row at exactly the given position and tracks it as added; because that can
        /// break the order, an active sort is forgotten rather than reapplied. Unlike Add, it does
        /// not check open edit sessions.
        /// </summary>
        void IList.Insert(int index, object value) {
            lock(currentRows) {
                object[] row = (object[])value;
                if(convertAdded) row = ConvertRow(row);

                currentRows.Insert(index, row);
                originalRows.Add(new ChangedData(null, row));

                sortProperty = null;
                OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowAdd, row));
                InternalSignalChanged(false, false);
            }
        }

        /// <summary>
        /// Removes one row under the lock, then notifies outside it. From a thread other than that
        /// of a created first form, a batched Reset is signaled instead of an ItemDeleted;
        /// otherwise ItemDeleted carries the removed position. While suspended or without
        /// subscribers, a Reset is recorded for the next delivery.
        /// </summary>
        void IList.Remove(object value) {
            FastRow row = value as FastRow;
            object[] data = row != null ? row.ItemArray : value as object[];
            int index; lock(currentRows) {
                index = currentRows.IndexOf(data);
                if(index >= 0)
                    RemoveAt(index);
            }
            if(index < 0) {
                return;
            }
            if(listChanged != null && !suspendNotification) {
                if(Application.OpenForms.Count > 0 && Application.OpenForms[0].Created && Application.OpenForms[0].InvokeRequired) {
                    InternalSignalChanged(false, false);
                } else {
                    listChanged(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index, index));
                }
            } else {
                pendingUpdate |= UpdateTypeEnum.Reset;
            }
        }

        /// <summary>
        /// Like Remove but without the suspension check, and with no subscribers nothing is
        /// recorded.
        /// </summary>
        void IList.RemoveAt(int index) {
            lock(currentRows) {
                RemoveAt(index);
            }
            if(listChanged != null) {
                if(Application.OpenForms.Count > 0 && Application.OpenForms[0].Created && Application.OpenForms[0].InvokeRequired) {
                    InternalSignalChanged(false, false);
                } else {
                    listChanged(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index, index));
                }
            }
        }
        /// <summary>
        /// Caller holds the row lock. Decides what deletedRows receives: an untracked row goes in
        /// as it is, a modified row contributes its saved earlier values, and a row added since the
        /// accept contributes nothing because its saved values are null. Example: a row now [1,
        /// "b"] that was [1, "a"] leaves [1, "a"] in deletedRows and its tracking entry is dropped.
        /// </summary>
        private void RemoveAt(int index) {
            object[] row = currentRows[index];
            currentRows.RemoveAt(index);

            object[] deleted = row;
            foreach(ChangedData change in originalRows) {
                if(change.Data == row) {
                    deleted = change.OriginalData;
                    originalRows.Remove(change);
                    break;
                }
            }
            if(deleted != null) deletedRows.Add(deleted);
            OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowRemoved, row));
        }

        /// <summary>
        /// Hands out a FastRow wrapper for the position. When GetFastRow throws FastDataException,
        /// a Reset is forced through the background thread before rethrowing, so bound lists
        /// re-read the rows.
        /// </summary>
        object IList.this[int index] {
            get {
                lock(currentRows) {
                    try {
                        return currentRows.GetFastRow(this, index);
                    } catch(FastDataException) {
                        InternalSignalChanged(true, false);
                        throw;
                    }
                }
            }
            set { throw new NotSupportedException("You can't set a row through the IList interface of the FastTable"); }
        }

        bool IList.IsReadOnly {
            get { return false; }
        }

        bool IList.IsFixedSize {
            get { return false; }
        }

        /// <summary>
        /// The row collection itself, so code locking SyncRoot excludes the table's own row
        /// operations.
        /// </summary>
        object ICollection.SyncRoot {
            get { return currentRows; }
        }

        bool ICollection.IsSynchronized {
            get { return true; }
        }

        /// <summary>
        /// The enumerator is created under the lock but used after it is released; each step locks
        /// the row collection on its own and follows rows by position.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            lock(currentRows) {
                return new TableEnumerator(this, currentRows);
            }
        }

        /// <summary>
        /// A FastRow[] target gets row wrappers; any other array gets the raw row arrays, starting
        /// at index.
        /// </summary>
        void ICollection.CopyTo(Array array, int index) {
            lock(currentRows) {
                if(typeof(FastRow[]) == array.GetType()) {
                    for(int i = 0; i < currentRows.Count; i++) {
                        array.SetValue(currentRows.GetFastRow(this, i), i + index);
                    }
                } else {
                    for(int i = 0; i < currentRows.Count; i++) {
                        array.SetValue(currentRows[i], i + index);
                    }
                }
            }
        }

        /// <summary>
        /// Appends when unsorted, or inserts at the sorted position found by binary search. A row
        /// that already belongs to an open edit session, as with AddNew, returns early, untracked
        /// and without notices; EndEdit later tracks it and raises RowAdd, and CancelEdit removes
        /// it. Other rows raise RowAdd and a list notice and are tracked as added.
        /// </summary>
        int IList.Add(object value) {
            FastRow row = value as FastRow;
            object[] data = row != null ? row.ItemArray : value as object[];
            // a row without values, as AddNew adds, keeps the array that its edit session holds
            if(convertAdded && Array.Exists(data, item => item != null)) data = ConvertRow(data);
            int pos;
            lock(currentRows) {
                if(sortProperty == null) {
                    currentRows.Add(data);
                    if(editingRows != null) {
                        foreach(ChangedData editData in editingRows) {
                            if(editData.Data == data) {
                                return currentRows.Count - 1;
                            }
                        }
                    }
                    OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowAdd, data));
                    InternalSignalChanged(false, false);
                    originalRows.Add(new ChangedData(null, data));
                    return currentRows.Count - 1;
                }

                // A miss returns the complement of the insertion point. Example: ascending ints 1,
                // 3, 5 and a new 4 give ~2, so pos is 2 and the row lands between 3 and 5; an
                // exact hit inserts at the matching row's position.
                pos = currentRows.BinarySearch(data, new TableComparer(sortProperty.index, sortDirection));
                if(pos < 0) pos = ~pos;
                currentRows.Insert(pos, data);
                if(editingRows != null) {
                    foreach(ChangedData editData in editingRows) {
                        if(editData.Data == data) {
                            return pos;
                        }
                    }
                }
                OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowAdd, data));
                InternalSignalChanged(false, false);
                originalRows.Add(new ChangedData(null, data));
            }
            return pos;
        }

        /// <summary>
        /// Adds a row as already accepted: it is stored and placed like IList.Add but never
        /// tracked, so it counts as unchanged and RejectChanges keeps it. Notices are the
        /// RowAddAccepted row event and a forced, batched list Reset. With ConvertAdded set every
        /// row is converted, even one holding no values.
        /// </summary>
        public int AddRowAccepted(object[] data) {
            lock(currentRows) {
                if(convertAdded) data = ConvertRow(data);
                try {
                    int pos;
                    if(sortProperty == null) {
                        currentRows.Add(data);
                        OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowAddAccepted, data));
                        InternalSignalChanged(true, false);
                        return currentRows.Count - 1;
                    }
                    pos = currentRows.BinarySearch(data, new TableComparer(sortProperty.index, sortDirection));
                    if(pos < 0) pos = ~pos;
                    currentRows.Insert(pos, data);
                    OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowAddAccepted, data));
                    InternalSignalChanged(true, false);
                    return pos;
                } catch {
                    // Any failure while adding resets row listeners and forces a list Reset, so
                    // views rebuild from the rows as they stand, then the error is rethrown.
                    OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.Reset, null));
                    InternalSignalChanged(true, false);
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes rows, tracking and columns and clears the sort. Rows and tracking are cleared
        /// before the columns, so if clearing the columns raises a column change, the
        /// unaccepted-changes guard in columns_ListChanged finds nothing pending. Open edit
        /// sessions are not cleared and no list notice is raised here.
        /// </summary>
        public void Reset() {
            lock(currentRows) {
                currentRows.Clear();
                deletedRows.Clear();
                originalRows.Clear();
                columns.Clear();
                OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.Reset));
                sortProperty = null;
                sortDirection = ListSortDirection.Ascending;
            }
        }

        /// <summary>
        /// Descriptor of the sort column, null when unsorted; only its position is used for
        /// ordering, and column additions and removals adjust or drop it.
        /// </summary>
        private FastTable.TableProperty sortProperty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ListSortDirection sortDirection;
        /// <summary>
        /// Non-null while a background notifier thread exists; read and written under
        /// signalThreadLock.
        /// </summary>
        private System.Threading.Thread signalThread;

        /// <summary>
        /// The live hashtable, not a copy; changes through it show up in later conversions, clones
        /// and serialization.
        /// </summary>
        public Hashtable ExtendedProperties {
            get { return extendedProperties; }
        }

        public int TableIndex {
            get { return tableIndex; }
            set { tableIndex = value; }
        }

        public int Count {
            get {
                lock(currentRows) {
                    return currentRows.Count;
                }
            }
        }

        /// <summary>
        /// Names only the first accessor, and only when it is a TableProperty; every other case
        /// gives null.
        /// </summary>
        string ITypedList.GetListName(PropertyDescriptor[] listAccessors) {
            if(listAccessors != null && listAccessors.Length > 0) {
                TableProperty prop = listAccessors[0] as TableProperty;
                if(prop != null) {
                    return prop.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// One TableProperty per column, built once and cached until columns_ListChanged clears it;
        /// listAccessors is ignored, so every request gets this table's columns.
        /// </summary>
        PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors) {
            lock(currentRows) {
                if(propertyDescriptor == null) {
                    PropertyDescriptor[] props = new PropertyDescriptor[columns.Count];
                    for(int i = 0; i < props.Length; i++) {
                        props[i] = new TableProperty(columns[i].ColumnName, columns[i].Caption, i, this);
                    }
                    this.propertyDescriptor = new PropertyDescriptorCollection(props);
                }
            }
            return propertyDescriptor;
        }

        /// <summary>
        /// Opens an edit session for an empty row, marked as added, before adding it, so IList.Add
        /// finds the session and leaves tracking and RowAdd to EndEdit.
        /// </summary>
        object IBindingList.AddNew() {
            object[] data = new object[columns.Count];
            try {
                FastRow result = new FastRow(false, this, data);
                BeginEdit(result, true);
                ((IList)this).Add(data);
                return result;
            } finally {
                // Clearing the flag here also ends a load that BeginLoadData started.
                suspendNotification = false;
            }
        }

        /// <summary>
        /// Expects a TableProperty; any other descriptor type makes the cast throw.
        /// </summary>
        void IBindingList.AddIndex(PropertyDescriptor property) {
            TableProperty prop = (TableProperty)property;
            AddIndex(columns[prop.index]);
        }

        /// <summary>
        /// Sorts the live rows with Array.Sort, which does not keep the order of equal keys, and
        /// rebuilds all chunks in memory; afterwards IList.Add and AddRowAccepted keep the order by
        /// binary insertion. A forced Reset goes to the background thread.
        /// </summary>
        void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction) {
            lock(currentRows) {
                sortProperty = (TableProperty)property;
                sortDirection = direction;
                currentRows.Sort(new TableComparer(sortProperty.index, direction));
                InternalSignalChanged(true, false);
            }
        }

        int IBindingList.Find(PropertyDescriptor property, object key) {
            return Find(((TableProperty)property).index, key);
        }

        void IBindingList.RemoveIndex(PropertyDescriptor property) {
            TableProperty prop = (TableProperty)property;
            RemoveIndex(columns[prop.index]);
        }

        /// <summary>
        /// Only forgets the sort: rows keep their current order and no notice is raised.
        /// </summary>
        void IBindingList.RemoveSort() {
            sortProperty = null;
        }

        bool IBindingList.AllowNew {
            get {
                return true;
            }
        }

        bool IBindingList.AllowEdit {
            get {
                return true;
            }
        }

        bool IBindingList.AllowRemove {
            get {
                return true;
            }
        }

        bool IBindingList.SupportsChangeNotification {
            get {
                return true;
            }
        }

        bool IBindingList.SupportsSearching {
            get {
                return true;
            }
        }

        bool IBindingList.SupportsSorting {
            get {
                return true;
            }
        }

        public bool IsSorted {
            get { return sortProperty != null; }
        }

        /// <summary>
        /// Cached descriptor set for ITypedList; null means it is rebuilt on the next request.
        /// </summary>
        private PropertyDescriptorCollection propertyDescriptor;
        private event ListChangedEventHandler listChanged;

        /// <summary>
        /// Subscriber changes are made under signalThreadLock, the lock under which SignalThread
        /// checks for subscribers.
        /// </summary>
        public event ListChangedEventHandler ListChanged {
            add {
                lock(signalThreadLock) {
                    listChanged += value;
                }
            }
            remove {
                lock(signalThreadLock) {
                    listChanged -= value;
                    // With no subscribers left, every waiting thread is woken, so SignalThread
                    // sees the empty list and ends at once instead of after its 10-second wait.
                    if(listChanged == null) {
                        Monitor.PulseAll(signalThreadLock);
                    }
                }
            }
        }

        PropertyDescriptor IBindingList.SortProperty {
            get {
                return sortProperty;
            }
        }

        public int Find(FastColumn column, object key) {
            return Find(columns.IndexOf(column), key);
        }

        public int Find(string name, object key) {
            return Find(columns.IndexOf(name), key);
        }

        /// <summary>
        /// The row lock spans both the search and building the FastRow, so the position found
        /// cannot shift before it is used; null when nothing matches.
        /// </summary>
        public FastRow FindFirstRow(FastColumn column, object key) {
            lock(currentRows) {
                int index = Find(columns.IndexOf(column), key);
                if(index >= 0) return currentRows.GetFastRow(this, index);
            }
            return null;
        }

        public FastRow FindFirstRow(string name, object key) {
            lock(currentRows) {
                int index = Find(columns.IndexOf(name), key);
                if(index >= 0) return currentRows.GetFastRow(this, index);
            }
            return null;
        }

        /// <summary>
        /// Reading gives the column at the sort position. Setting a column of this table sorts by
        /// it in the current direction; a column from elsewhere throws; null forgets the sort
        /// without reordering or notifying.
        /// </summary>
        public FastColumn SortColumn {
            get {
                return sortProperty == null ? null : columns[sortProperty.index];
            }
            set {
                if(value != null) {
                    int index = columns.IndexOf(value);
                    if(index >= 0) {
                        ((IBindingList)this).ApplySort(
                            new TableProperty(columns[index].ColumnName, value.Caption, index, this),
                            sortDirection);
                    } else
                        throw new IndexOutOfRangeException("Column not in table");
                } else
                    sortProperty = null;
            }
        }

        /// <summary>
        /// Re-sorts only when sorted and the direction actually changes; otherwise the value is
        /// just stored for the next sort applied through SortColumn.
        /// </summary>
        public ListSortDirection SortDirection {
            get { return sortDirection; }
            set {
                if(sortProperty != null && sortDirection != value) {
                    ((IBindingList)this).ApplySort(sortProperty, value);
                } else {
                    sortDirection = value;
                }
            }
        }

        /// <summary>
        /// Copies name, type, caption, nullability, default, uniqueness, extended properties
        /// (shallowly) and maximum length into a new DataColumn; any other DataColumn setting stays
        /// at its default.
        /// </summary>
        public static DataColumn CloneColumn(DataColumn column) {
            DataColumn result = new DataColumn(column.ColumnName, column.DataType);
            result.Caption = column.Caption;
            result.AllowDBNull = column.AllowDBNull;
            result.DefaultValue = column.DefaultValue;
            result.Unique = column.Unique;
            foreach(DictionaryEntry entry in column.ExtendedProperties) {
                result.ExtendedProperties[entry.Key] = entry.Value;
            }
            result.MaxLength = column.MaxLength;
            return result;
        }

        /// <summary>
        /// Drops both event chains and aborts the notifier thread under signalThreadLock, then,
        /// under the row lock, disposes the live rows, the deleted rows and the columns; disposing
        /// a row collection clears it and deletes its spool file.
        /// </summary>
        protected override void Dispose(bool disposing) {
            lock(signalThreadLock) {
                listChanged = null;
                rowChanged = null;
                if(signalThread != null)
                    signalThread.Abort();
                signalThread = null;
            }
            if(currentRows != null) lock(currentRows) {
                if(currentRows != null) currentRows.Dispose();
                if(currentRows != null) deletedRows.Dispose();
                if(currentRows != null) columns.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Restores what GetObjectData wrote. Columns come first because reading rows depends on
        /// them, and the live rows before the tracked changes, which name their rows by position in
        /// the live list. Rows restored here are held in memory without spooling.
        /// </summary>
        public FastTable(SerializationInfo info, StreamingContext context) {
            try {
                // When present, the saved serializers are used as they are instead of being
                // rebuilt from the column types.
                serializers = (FastSerialize[])info.GetValue("serializers", typeof(FastSerialize[]));
            } catch(SerializationException) {
                // this error is ok, it just means that the serializers were not saved in the file
            }

            columns = (FastColumnCollection)info.GetValue("columns", typeof(FastColumnCollection));
            // currentRows is not built yet, so the columns lock on themselves until the switch
            // just after it.
            columns.SyncRoot = columns;

            currentRows = new FastTable.RowCollection(this, (byte[])info.GetValue("currentRows", typeof(byte[])));
            columns.SyncRoot = currentRows;
            deletedRows = new FastTable.RowCollection(this, (byte[])info.GetValue("deletedRows", typeof(byte[])));
            originalRows = new OriginalRowsCollection(this, (byte[])info.GetValue("originalRows", typeof(byte[])));

            // -1 marks an unsorted table; any other value rebuilds the sort descriptor for that
            // column without re-sorting the rows.
            int sortIndex = info.GetInt32("sortColumn");
            if(sortIndex >= 0) {
                sortProperty = new TableProperty(
                    columns[sortIndex].ColumnName,
                    columns[sortIndex].Caption,
                    sortIndex, this);
            }

            sortDirection = (ListSortDirection)info.GetValue("sortDirection", typeof(ListSortDirection));
            tableIndex = info.GetInt32("index");
            // No Site exists during deserialization, so the name goes to tableName.
            TableName = info.GetString("tableName");
            extendedProperties = (Hashtable)info.GetValue("extendedProperties", typeof(Hashtable));
            // Hooked last, after every collection the handler touches is restored.
            columns.ListChanged += columns_ListChanged;
        }

        /// <summary>
        /// Writes everything under the row lock. Tracked changes are stored as a flag byte, the
        /// earlier values when present and the position of the live row, so they only make sense
        /// together with the live rows written here.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
            lock(currentRows) {
                info.AddValue("serializers", Serializers);
                info.AddValue("columns", columns);

                info.AddValue("currentRows", currentRows.SerializeCollection(this));
                info.AddValue("originalRows", originalRows.GetObjectData());
                info.AddValue("deletedRows", deletedRows.SerializeCollection(this));
                if(sortProperty != null) {
                    info.AddValue("sortColumn", sortProperty.index);
                } else {
                    info.AddValue("sortColumn", -1);
                }
                info.AddValue("sortDirection", sortDirection);
                info.AddValue("index", tableIndex);
                info.AddValue("tableName", TableName);

                // Keeps an entry only when its key type carries SerializableAttribute and its
                // value is null, or is not a delegate, has a type carrying the attribute and, if
                // enumerable, holds only elements whose types carry it; other entries are left out
                // without notice.
                Hashtable serializableProperties = new Hashtable();
                foreach(DictionaryEntry entry in extendedProperties) {
                    // With inherit false, GetCustomAttributes looks at the declared type itself
                    // and not at its base classes.
                    object[] attribs = entry.Key.GetType().GetCustomAttributes(typeof(SerializableAttribute), false);
                    if(attribs == null || attribs.Length == 0) {
                        continue;
                    }
                    if(entry.Value != null) {
                        if(entry.Value is Delegate) {
                            continue;
                        }
                        attribs = entry.Value.GetType().GetCustomAttributes(typeof(SerializableAttribute), false);
                        if(attribs == null || attribs.Length == 0) {
                            continue;
                        }
                        IEnumerable enumerable = entry.Value as IEnumerable;
                        if(enumerable != null) {
                            bool skip = false;
                            foreach(object testSerial in enumerable) {
                                if(testSerial != null) {
                                    attribs = testSerial.GetType().GetCustomAttributes(typeof(SerializableAttribute), false);
                                    if(attribs == null || attribs.Length == 0) {
                                        skip = true;
                                        break;
                                    }
                                }
                            }
                            if(skip)
                                continue;
                        }
                    }
                    serializableProperties.Add(entry.Key, entry.Value);
                }
                info.AddValue("extendedProperties", serializableProperties);
            }
        }

        /// <summary>
        /// Copies structure only: columns as new FastColumns, extended properties shallowly, sort
        /// settings, name and index; no rows. Columns are added while the new table is empty, so
        /// its column handler has no rows to reshape, and the sort descriptor is rebuilt to point
        /// at the new table.
        /// </summary>
        public FastTable Clone(bool spool) {
            FastTable result = new FastTable(spool);
            foreach(FastColumn prop in Columns) {
                result.Columns.Add(new FastColumn(prop));
            }
            foreach(DictionaryEntry entry in extendedProperties) {
                result.extendedProperties[entry.Key] = entry.Value;
            }
            if(sortProperty != null) {
                result.sortProperty = new TableProperty(
                    columns[sortProperty.index].ColumnName,
                    sortProperty.DisplayName,
                    sortProperty.index, result);
            }
            result.sortDirection = sortDirection;
            result.TableName = TableName;
            result.tableIndex = tableIndex;
            return result;
        }

        public FastTable Clone() {
            return Clone(false);
        }

        IFastTable IFastTable.Clone() {
            return Clone();
        }

        object ICloneable.Clone() {
            return Clone();
        }

        /// <summary>
        /// Clone plus copies of every row array, whose values are shared rather than deep-copied.
        /// Tracked changes are rebuilt by position: each entry's live row is found in this table
        /// and its copy taken at the same position in the new one, so live rows must be copied
        /// first. Rows go straight into the collections, bypassing tracking and notices; open edit
        /// sessions are not copied.
        /// </summary>
        public FastTable Copy() {
            FastTable result = Clone();
            foreach(object[] data in currentRows) {
                object[] copy = new object[data.Length];
                data.CopyTo(copy, 0);
                result.currentRows.Add(copy);
            }
            foreach(ChangedData oldChange in originalRows) {
                object[] newOrig;
                if(oldChange.OriginalData != null) {
                    newOrig = new object[oldChange.OriginalData.Length];
                    oldChange.OriginalData.CopyTo(newOrig, 0);
                } else {
                    newOrig = null;
                }
                result.originalRows.Add(new ChangedData(newOrig, result.currentRows[currentRows.IndexOf(oldChange.Data)]));
            }
            foreach(object[] data in deletedRows) {
                object[] copy = new object[data.Length];
                data.CopyTo(copy, 0);
                result.deletedRows.Add(copy);
            }
            return result;
        }

        IFastTable IFastTable.Copy() {
            return Copy();
        }

        /// <summary>
        /// Replaces the target's rows and columns with this table's column structure and adds this
        /// table's extended properties, sort settings and name to it; the target is cleared first
        /// so its column guard finds no pending changes. The table index is not copied, unlike
        /// Clone.
        /// </summary>
        public void CloneTo(FastTable table) {
            table.Clear();
            table.Columns.Clear();
            foreach(FastColumn prop in Columns) {
                table.Columns.Add(new FastColumn(prop));
            }
            foreach(DictionaryEntry entry in extendedProperties) {
                table.extendedProperties[entry.Key] = entry.Value;
            }
            if(sortProperty != null) {
                table.sortProperty = new TableProperty(
                    columns[sortProperty.index].ColumnName,
                    sortProperty.DisplayName,
                    sortProperty.index, table);
            }
            table.sortDirection = sortDirection;
            table.TableName = TableName;
        }

        /// <summary>
        /// Builds a one-row table from chosen columns of a source row: each key names a source
        /// column to copy and its value becomes the new caption. Columns follow the dictionary's
        /// enumeration order, and the row is added as accepted, so the result has no pending
        /// changes.
        /// </summary>
        public static FastTable CreateTable(FastRow sourceRow, Dictionary<string, string> columnNames) {
            FastTable result = new FastTable();
            List<object> columns = new List<object>(columnNames.Count);
            foreach(KeyValuePair<string, string> pair in columnNames) {
                FastColumn sourceColumn = sourceRow.Table.Columns[pair.Key];
                FastColumn resultCol = new FastColumn(sourceColumn);
                resultCol.Caption = pair.Value;
                result.Columns.Add(resultCol);
                columns.Add(sourceRow[pair.Key]);
            }
            result.AddRowAccepted(columns.ToArray());
            return result;
        }

        /// <summary>
        /// The row index is ignored; the name depends only on the relation's position among this
        /// table's child relations.
        /// </summary>
        string IRelationList.GetRelationName(int index, int relationIndex) {
            return ChildRelations[relationIndex].Name;
        }

        bool IRelationList.IsMasterRowEmpty(int index, int relationIndex) {
            return false;
        }

        /// <summary>
        /// Out-of-range rows give null; otherwise the relation builds a view for that row.
        /// </summary>
        IList IRelationList.GetDetailList(int index, int relationIndex) {
            if(index < 0 || index >= Count) {
                return null;
            }
            return ChildRelations[relationIndex].GetView(Rows[index]);
        }

        int IRelationList.RelationCount {
            get { return ChildRelations.Count; }
        }

        /// <summary>
        /// Open edit sessions, null when none is open: each entry holds a snapshot copy of the row
        /// taken at BeginEdit, the live array, and whether the session began as an add.
        /// </summary>
        private OriginalRowsCollection editingRows;

        /// <summary>
        /// Opens a session unless the row already has one, in which case the first snapshot is
        /// kept. Before that, if the background notifier exists and notices are pending, a Reset is
        /// signaled right away instead of being left to that thread. Locks currentRows and then
        /// signalThreadLock.
        /// </summary>
        internal void BeginEdit(FastRow row, bool added) {
            lock(currentRows) {
                lock(signalThreadLock) {
                    if(signalThread != null && pendingUpdate != 0) {
                        InternalSignalChanged(false, false);
                    }
                }
                if(editingRows == null) {
                    editingRows = new OriginalRowsCollection(this);
                }

                object[] data = row.ItemArray;
                foreach(ChangedData change in editingRows) {
                    if(change.Data == data) {
                        return;
                    }
                }
                // The snapshot is a shallow copy; EndEdit compares against it and CancelEdit
                // copies it back.
                object[] copy = new object[data.Length];
                data.CopyTo(copy, 0);
                editingRows.Add(new ChangedData(copy, data, added));
            }
        }

        /// <summary>
        /// Closes the row's session and turns it into tracking. A row added through the session
        /// that is not tracked yet becomes an added row with a RowAdd event. Otherwise values are
        /// compared with the snapshot, and at the first difference the session entry becomes the
        /// tracked change if the row had none, and RowUpdated is raised with the snapshot; with no
        /// difference nothing is recorded. Example: snapshot [1, "a"] and values [1, "b"] differ at
        /// slot 1, so the row is tracked as modified with original [1, "a"].
        /// </summary>
        internal void EndEdit(FastRow row) {
            lock(currentRows) {
                if(editingRows == null) {
                    return;
                }

                object[] data = row.ItemArray;
                foreach(ChangedData change in editingRows) {
                    if(change.Data == data) {
                        editingRows.Remove(change);
                        if(editingRows.Count == 0) {
                            editingRows = null;
                        }
                        // True when the row has no tracked change yet; an existing entry keeps its
                        // older original values, which are the ones a reject restores.
                        bool changedData = true;
                        foreach(ChangedData change2 in originalRows) {
                            if(change2.Data == data) {
                                changedData = false;
                                break;
                            }
                        }
                        if(change.Added) {
                            if(changedData) {
                                originalRows.Add(new ChangedData(null, change.Data));
                                OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowAdd, data));
                                break;
                            }
                        }
                        for(int i = 0; i < change.Data.Length; i++) {
                            // A slot counts as changed when a value became null, or when it holds
                            // a value CompareValues finds unequal to the snapshot; null to null is
                            // unchanged.
                            if(change.Data[i] == null && change.OriginalData[i] != null
                                || change.Data[i] != null && !CompareValues(change.Data[i], change.OriginalData[i])) {
                                if(changedData) {
                                    originalRows.Add(change);
                                }
                                OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowUpdated, data, change.OriginalData));
                                break;
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Nulls equal only each other; otherwise Equals decides. If Equals throws
        /// ArgumentOutOfRangeException, the values' Value properties are compared instead, which
        /// requires both types to have one.
        /// </summary>
        private static bool CompareValues(object o1, object o2) {
            try {
                if((o1 == null) != (o2 == null)) {
                    return false;
                }
                if(o1 == null) return true;

                return o1.Equals(o2);
            } catch(ArgumentOutOfRangeException) {
                return o1.GetType().GetProperty("Value").GetValue(o1, null).Equals(o2.GetType().GetProperty("Value").GetValue(o2, null));
            }
        }

        /// <summary>
        /// Undoes the row's session: a row added through it is removed from the live rows outright,
        /// untracked and without entering deletedRows, and any other row gets its snapshot copied
        /// back into the same array. The ItemDeleted for a removed row is raised after the lock is
        /// released.
        /// </summary>
        internal void CancelEdit(FastRow row) {
            ListChangedEventArgs args = null;
            lock(currentRows) {
                if(editingRows == null) {
                    return;
                }

                object[] data = row.ItemArray;
                foreach(ChangedData change in editingRows) {
                    if(change.Data == data) {
                        editingRows.Remove(change);
                        if(change.Added) {
                            int index = currentRows.IndexOf(change.Data);
                            currentRows.RemoveAt(index);
                            OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowRemoved, change.Data));
                            args = new ListChangedEventArgs(ListChangedType.ItemDeleted, index, index);
                        } else {
                            change.OriginalData.CopyTo(change.Data, 0);
                        }
                        break;
                    }
                }
                if(editingRows.Count == 0) {
                    editingRows = null;
                }
                // Ends any load suspension whether or not a session was found, and may deliver
                // pending list notices before the ItemDeleted below.
                EndLoadData();
            }
            if(args != null && listChanged != null) listChanged(this, args);
        }

        /// <summary>
        /// Finds the row by array reference; a row not in the live list gives -1, which the range
        /// check turns into null.
        /// </summary>
        internal IList GetDetailList(FastRow row, int index) {
            int rowIndex = currentRows.IndexOf(row.ItemArray);
            return ((IRelationList)this).GetDetailList(rowIndex, index);
        }

        public override string ToString() {
            return TableName;
        }

        /// <summary>
        /// Closes and deletes every spool file still open in the process, from any table.
        /// </summary>
        public static void CleanupSpool() {
            RowCollection.CleanupSpool();
        }

        /// <summary>
        /// Compares column definitions and live rows in order, value by value; tracked changes,
        /// deleted rows, sort and name are ignored. Locks this table and then the other one. This
        /// overload does not replace object.Equals.
        /// </summary>
        public bool Equals(FastTable other) {
            lock(currentRows) {
                lock(other.currentRows) {
                    if(other.currentRows.Count != currentRows.Count) {
                        return false;
                    }
                    if(other.columns.Count != columns.Count) {
                        return false;
                    }
                    for(int i = 0; i < columns.Count; i++) {
                        if(!CompareColumns(columns[i], other.columns[i])) {
                            return false;
                        }
                    }
                    IEnumerator<object[]> rows = currentRows.GetEnumerator();
                    IEnumerator<object[]> otherRows = other.currentRows.GetEnumerator();
                    rows.Reset();
                    otherRows.Reset();
                    while(rows.MoveNext() && otherRows.MoveNext()) {
                        if(!CompareRows(rows.Current, otherRows.Current)) {
                            return false;
                        }
                    }
                    return true;
                }
            }
        }

        private static bool CompareColumns(FastColumn column, FastColumn other) {
            return column.AllowDBNull == other.AllowDBNull
                && column.Caption == other.Caption
                && column.ColumnName == other.ColumnName
                && column.DataType == other.DataType
                && column.MaxLength == other.MaxLength
                && column.ReadOnly == other.ReadOnly
                && column.Unique == other.Unique;
        }

        /// <summary>
        /// Both arrays are expected to have the same length; the callers' tables already matched in
        /// column count.
        /// </summary>
        private static bool CompareRows(object[] current, object[] objects) {
            for(int i = 0; i < current.Length; i++) {
                if(!CompareValues(current[i], objects[i])) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Binding descriptor for one column, addressed by position: reads go through the FastRow
        /// indexer, writes update the row array with change tracking. The index field is public and
        /// is updated in place when columns are added or removed before it.
        /// </summary>
        private sealed class TableProperty : PropertyDescriptor {
            public TableProperty(string name, string caption, int index, FastTable table) : base(SanitizeName(name, index), null) {
                this.index = index;
                this.table = table;
                this.caption = caption;
            }

            /// <summary>
            /// Names containing a dot, and empty names, are replaced by a dot and the position:
            /// column 3 named "a.b" becomes ".3".
            /// </summary>
            private static string SanitizeName(string name, int index) {
                if(name.Contains(".") || name.Length == 0) return "." + index;
                return name;
            }

            public override string DisplayName {
                get { return caption; }
            }

            public override bool CanResetValue(object component) {
                return true;
            }

            public override object GetValue(object component) {
                return ((FastRow)component)[index];
            }

            /// <summary>
            /// Column position; for the sort descriptor, columns_ListChanged shifts it as columns
            /// are inserted or removed before it.
            /// </summary>
            public int index;

            /// <summary>
            /// Rejects all pending changes of the whole row, not just this column's value.
            /// </summary>
            public override void ResetValue(object component) {
                ((FastRow)component).RejectChanges();
            }

            /// <summary>
            /// Converts the value to the column type and writes it into the row array in place. A
            /// row in an open edit session is neither tracked nor announced here, as EndEdit does
            /// both. An untracked row first gets a snapshot as its original; an already tracked row
            /// keeps its older original. Example: untracked [1, "a"] set at slot 1 to "b" tracks
            /// original [1, "a"] and raises RowUpdated with that snapshot. Setting an equal value
            /// still tracks the row as modified.
            /// </summary>
            public override void SetValue(object component, object value) {
                lock(table.currentRows) {
                    FastRow row = (FastRow)component;
                    value = FastTable.ConvertValue(table.Columns[index], value);
                    // the row is changed in place, which a spooled chunk would lose
                    table.currentRows.DontSpool();
                    object[] data = row.ItemArray;
                    bool foundData = false;
                    bool notify = true;
                    if(table.editingRows != null) {
                        foreach(ChangedData change in table.editingRows) {
                            if(data == change.Data) {
                                foundData = true;
                                notify = false;
                                break;
                            }
                        }
                    }
                    if(!foundData) {
                        foreach(ChangedData change in table.originalRows) {
                            if(data == change.Data) {
                                foundData = true;
                                break;
                            }
                        }
                    }
                    // This copy is the pre-write snapshot for the event even when the row already
                    // has an older tracked original.
                    object[] original = new object[data.Length];
                    data.CopyTo(original, 0);
                    if(!foundData) {
                        table.originalRows.Add(new ChangedData(original, data));
                    }
                    data[index] = value;
                    if(notify)
                        table.OnRowChanged(new FastRowChangedArgs(FastRowChangedArgs.RowOperation.RowUpdated, data, original));
                }
            }

            public readonly string caption;

            public override bool ShouldSerializeValue(object component) {
                return false;
            }

            public override Type ComponentType {
                get { return typeof(FastTable); }
            }

            /// <summary>
            /// Reports the column's ReadOnly flag at call time; SetValue itself does not check it.
            /// </summary>
            public override bool IsReadOnly {
                get { return table.columns[index].ReadOnly; }
            }

            public override Type PropertyType {
                get { return table.columns[index].DataType; }
            }

            public readonly FastTable table;
        }

        /// <summary>
        /// Orders row arrays by one column. Null and DBNull are equal to each other and come before
        /// any value when ascending; other values are compared through IComparable, so they must be
        /// comparable with each other. Descending negates the result. Example: x null and y 5 give
        /// 0 - 1 = -1 ascending, and +1 descending.
        /// </summary>
        private sealed class TableComparer : IComparer<object[]> {
            public TableComparer(int column, ListSortDirection direction) {
                this.column = column;
                this.direction = direction;
            }

            public int Compare(object[] x, object[] y) {
                bool xNull = x[column] == null || x[column] is DBNull;
                bool yNull = y[column] == null || y[column] is DBNull;
                int result = xNull || yNull ? (xNull ? 0 : 1) - (yNull ? 0 : 1) : ((IComparable)x[column]).CompareTo(y[column]);
                return direction == ListSortDirection.Ascending ? result : -result;
            }

            private readonly int column;

            private readonly ListSortDirection direction;
        }

        /// <summary>
        /// Turns the raw row arrays of a row collection into FastRows as the walk proceeds.
        /// </summary>
        private sealed class TableEnumerator : IEnumerator {
            private readonly IEnumerator listEnum;
            private readonly FastTable.RowCollection.RowCollectionEnumerator rowEnum;
            private readonly FastTable table;

            public TableEnumerator(FastTable table, IEnumerable list) {
                this.table = table;
                this.listEnum = list.GetEnumerator();
                this.rowEnum = listEnum as FastTable.RowCollection.RowCollectionEnumerator;
            }

            public bool MoveNext() {
                return listEnum.MoveNext();
            }

            public object Current {
                // C# evaluates arguments left to right, so Current, which loads the chunk, runs
                // before CurrentChunkData is read, and the FastRow gets the chunk its row came
                // from.
                get { return rowEnum != null ? new FastRow(table, (object[])listEnum.Current, rowEnum.CurrentChunkData) : new FastRow(false, table, (object[])listEnum.Current); }
            }

            public void Reset() {
                listEnum.Reset();
            }
        }

        /// <summary>
        /// Value type: changing a copy taken from a list does not change the list, so code that
        /// edits an entry writes it back. List.Remove finds an entry by default struct equality,
        /// meaning the same arrays by reference and the same flag.
        /// </summary>
        private struct ChangedData {
            public readonly bool Added;
            public object[] OriginalData;
            public object[] Data;

            public ChangedData(object[] originalData, object[] data) {
                OriginalData = originalData;
                Data = data;
                Added = false;
            }

            public ChangedData(object[] originalData, object[] data, bool added) {
                OriginalData = originalData;
                Data = data;
                Added = added;
            }
        }

        /// <summary>
        /// List of tracked changes with a byte form used by serialization.
        /// </summary>
        private sealed class OriginalRowsCollection : List<ChangedData> {
            private readonly FastTable table;

            public OriginalRowsCollection(FastTable table) {
                this.table = table;
            }

            public OriginalRowsCollection(FastTable table, IEnumerable<ChangedData> data) : base(data) {
                this.table = table;
            }

            /// <summary>
            /// Reads entries until the bytes end: a 0 flag gives an added entry for the live row at
            /// the stored position, a 1 flag reads the earlier values and then the position.
            /// table.currentRows must already be restored. Entries written with a 0 flag come back
            /// with Added set, which GetRowState reports as Added just as it does for a null
            /// original.
            /// </summary>
            public OriginalRowsCollection(FastTable table, byte[] array) {
                this.table = table;
                MemoryStream stream = new MemoryStream(array, false);
                BinaryReader reader = new BinaryReader(stream);
                while(stream.Position != array.Length) {
                    if(reader.ReadByte() == 0) {
                        Add(new ChangedData(null, table.currentRows[reader.ReadInt32()], true));
                    } else {
                        object[] original = table.DeserializeRow(reader);
                        Add(new ChangedData(original, table.currentRows[reader.ReadInt32()]));
                    }
                }
            }

            /// <summary>
            /// Per entry: a 0 byte for an added row, or a 1 byte and the earlier values, then the
            /// live row's position found by reference.
            /// </summary>
            public byte[] GetObjectData() {
                MemoryStream stream = new MemoryStream(1000);
                BinaryWriter writer = new BinaryWriter(stream);
                foreach(ChangedData change in this) {
                    if(change.OriginalData == null) {
                        writer.Write((byte)0);
                    } else {
                        writer.Write((byte)1);
                        table.SerializeRow(change.OriginalData, writer);
                    }
                    writer.Write(table.currentRows.IndexOf(change.Data));
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// List of row arrays split into chunks. Each chunk records the position of its first row
        /// in the whole list and its row count; chunks are in order and each first position equals
        /// the total rows before it, which Insert and RemoveAt maintain. Without an owner table
        /// every chunk holds its array directly. With one, rows past the first 2048 go into chunks
        /// held only through a WeakReference once written to a temporary file, and are read back
        /// from the file after the garbage collector drops them.
        /// </summary>
        internal sealed class RowCollection : IList<object[]>, IList, ICollection, IEnumerable, IDisposable {
            /// <summary>
            /// Walks rows by position. It remembers the first position of the chunk it is in; when
            /// that changes because rows were inserted or removed earlier in the list, it moves to
            /// the chunk now holding its position, so after such a change the same position can
            /// give a different row.
            /// </summary>
            internal class RowCollectionEnumerator : IEnumerator<object[]> {
                public RowCollectionEnumerator(RowCollection list) {
                    this.list = list;
                    this.chunkIndex = this.firstIndex = this.index = -1;
                }

                /// <summary>
                /// Locks the collection, re-finds the chunk if its first position moved, loads the
                /// chunk's rows on first use and caches them until the walk leaves the chunk.
                /// </summary>
                public object[] Current {
                    get {
                        lock(list) {
                            Chunk chunk = list.list[chunkIndex];
                            if(chunk.FirstIndex != firstIndex) {
                                if(chunk.FirstIndex > index) {
                                    do {
                                        chunk = list.list[--chunkIndex];
                                        this.chunkData = null;
                                    } while(chunk.FirstIndex > index);
                                } else if(chunk.FirstIndex + chunk.Length <= index) {
                                    do {
                                        chunk = list.list[++chunkIndex];
                                        this.chunkData = null;
                                    } while(chunk.FirstIndex + chunk.Length <= index);
                                }
                                firstIndex = chunk.FirstIndex;
                            }

                            int offset = this.index - chunk.FirstIndex;
                            if(chunkData == null)
                                chunkData = list.DeserializeChunk(chunk);
                            return chunkData[offset];
                        }
                    }
                }

                public void Dispose() {
                    this.list = null;
                }

                /// <summary>
                /// The first call positions at row 0 and reports whether there are rows; later
                /// calls advance one position and step to the next chunk at a chunk's end. Example:
                /// chunks of 2048 and 10 rows: advancing from 2047 to 2048 passes the first chunk,
                /// so the walk moves to chunk 1; advancing from 2057 to 2058 passes the last chunk
                /// and returns false.
                /// </summary>
                public bool MoveNext() {
                    lock(list) {
                        if(chunkIndex < 0) {
                            index = 0;
                            chunkIndex = 0;
                            this.chunkData = null;
                            firstIndex = 0;
                            return list.length > 0;
                        }
                        Chunk chunk = list.list[chunkIndex];
                        if(chunk.FirstIndex != firstIndex) {
                            if(chunk.FirstIndex > index) {
                                do {
                                    chunk = list.list[--chunkIndex];
                                    chunkData = null;
                                } while(chunk.FirstIndex > index);
                            } else if(chunk.FirstIndex + chunk.Length <= index && chunkIndex + 1 < list.list.Count) {
                                // Unlike the search in Current, this one stops at the last chunk.
                                do {
                                    chunk = list.list[++chunkIndex];
                                } while(chunk.FirstIndex + chunk.Length <= index && chunkIndex + 1 < list.list.Count);
                            }
                            firstIndex = chunk.FirstIndex;
                            chunkData = null;
                        }

                        index++;
                        if(chunk.FirstIndex + chunk.Length <= index) {
                            chunkIndex++;
                            chunkData = null;
                            if(list.list.Count == chunkIndex) {
                                return false;
                            }
                            firstIndex = list.list[chunkIndex].FirstIndex;
                        }
                    }
                    return true;
                }

                public void Reset() {
                    index = chunkIndex = -1;
                    chunkData = null;
                }

                object IEnumerator.Current {
                    get { return Current; }
                }

                /// <summary>
                /// Array of the chunk the current row came from; null until Current has been read
                /// in that chunk.
                /// </summary>
                public object[][] CurrentChunkData {
                    get { return chunkData; }
                }
                object[][] chunkData = null;
                RowCollection list;

                private int chunkIndex;
                private int firstIndex;

                private int index;
            }

            /// <summary>
            /// Temporary file holding spooled chunks, created on the first write; reads and writes
            /// share its position.
            /// </summary>
            private FileStream spooledData;
            private BinaryReader binaryReader;
            private BinaryWriter binaryWriter;
            /// <summary>
            /// Total row count over all chunks.
            /// </summary>
            private int length;
            /// <summary>
            /// True while a thread reads a chunk with the monitor released; writers and other
            /// readers wait until it clears.
            /// </summary>
            private bool seeking;
            /// <summary>
            /// Set when a read moved the file position, so the next write first seeks back to the
            /// end.
            /// </summary>
            private bool hasSeeked;
            /// <summary>
            /// Owner whose column serializers write and read spooled rows; null means no spooling,
            /// and DontSpool and RemoveSpooled set it to null for good.
            /// </summary>
            private FastTable table;
            public bool Spooling {
                get { return table != null; }
            }

            /// <summary>
            /// Writes the row count and then every row in order through the owning table's
            /// serializers; spooled chunks are read back as the walk reaches them.
            /// </summary>
            public void SaveToStream(BinaryWriter writer, FastTable owningTable) {
                writer.Write(length);
                foreach(object[] data in this) {
                    owningTable.SerializeRow(data, writer);
                }
            }

            /// <summary>
            /// Reads every chunk into memory, holding it directly, then deletes the spool file. The
            /// finally switches spooling off even when reading fails; with no spool file it only
            /// switches spooling off.
            /// </summary>
            public void DontSpool() {
                try {
                    if(spooledData == null)
                        return;
                    foreach(Chunk chunk in this.list) {
                        chunk.RowData = DeserializeChunk(chunk);
                    }
                    CloseSpool();
                } finally {
                    this.table = null;
                }
            }

            /// <summary>
            /// Reads a chunk's rows from the spool file. Callers hold the collection's monitor;
            /// only one thread reads at a time, others wait and return the data if the reader left
            /// it reachable. The monitor is released during the read itself and reacquired in the
            /// finally, where any rows not yet read are read with it held. The pulse then wakes one
            /// waiter.
            /// </summary>
            private object[][] TemporaryDeserialize(Chunk chunk) {
                object[][] data;
                while(seeking) {
                    System.Threading.Monitor.Wait(this);
                    WeakReference weakRef = chunk.RowData as WeakReference;
                    if(weakRef != null) {
                        data = weakRef.Target as object[][];
                    } else {
                        data = chunk.RowData as object[][];
                    }
                    if(data != null) {
                        return data;
                    }
                }
                // At least 2048 slots and at least the chunk's row count, so a chunk that grew
                // past 2048 still fits.
                data = new object[Math.Max(InitialChunkSize, chunk.Length)][];

                // A chunk's rows lie contiguously from its SpoolIndex, so a seek is needed only
                // when the file position is elsewhere.
                if(chunk.SpoolIndex != binaryReader.BaseStream.Position) {
                    hasSeeked = true;
                    binaryReader.BaseStream.Seek(chunk.SpoolIndex, SeekOrigin.Begin);
                }
                int i = 0;
                int length = chunk.Length;
                seeking = true;
                // Exit releases one level of the monitor; a caller that has locked the collection
                // more than once keeps other threads blocked during the read.
                System.Threading.Monitor.Exit(this);
                try {
                    for(; i < length; i++) {
                        data[i] = table.DeserializeRow(binaryReader);
                    }
                } finally {
                    System.Threading.Monitor.Enter(this);
                    try {
                        for(; i < chunk.Length; i++) {
                            data[i] = table.DeserializeRow(binaryReader);
                        }
                    } finally {
                        seeking = false;
                        System.Threading.Monitor.Pulse(this);
                    }
                }
                return data;
            }

            /// <summary>
            /// Returns a chunk's rows, reading the spool only when needed. A directly held array is
            /// returned as it is. A weakly held array still alive is returned unless it looks
            /// incomplete, shorter than the row count or with its last used slot empty, in which
            /// case the file copy fills the gaps or, if sized differently, replaces it. With
            /// nothing alive the rows are read from the file and held weakly again.
            /// </summary>
            private object[][] DeserializeChunk(Chunk chunk) {
                object[][] data = chunk.RowData as object[][];
                if(data != null) {
                    return data;
                }
                WeakReference weakRef = chunk.RowData as WeakReference;
                if(weakRef != null) {
                    data = weakRef.Target as object[][];
                    if(data != null) {
                        if(chunk.Length > data.Length || data[chunk.Length - 1] == null) {
                            object[][] temporaryData = TemporaryDeserialize(chunk);
                            if(temporaryData.Length != data.Length) {
                                chunk.RowData = new WeakReference(temporaryData);
                                return temporaryData;
                            }
                            for(int i = 0; i < temporaryData.Length && i < chunk.Length; i++) {
                                if(data[i] == null) {
                                    data[i] = temporaryData[i];
                                }
                            }
                        }
                    }
                    if(data != null) {
                        return data;
                    }
                }
                data = TemporaryDeserialize(chunk);
                if(data != chunk.RowData) {
                    chunk.RowData = new WeakReference(data);
                }
                return data;
            }

            /// <summary>
            /// Appends one row to the spool file, creating the file on first use and registering it
            /// for CleanupSpool, and returns the offset where the row starts, or -1 when a column
            /// serializer reports it cannot write its value.
            /// </summary>
            private long SerializeRowData(object[] data) {
                long pos;
                if(spooledData == null) {
                    // GetTempFileName creates an empty file, opened here for exclusive random
                    // access with a 64 KB buffer.
                    spooledData = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.RandomAccess);
                    lock(allSpools)
                        allSpools.Add(spooledData);
                    binaryReader = new BinaryReader(spooledData);
                    binaryWriter = new BinaryWriter(spooledData);
                }
                // A read may have left the position mid-file; writes go to the end so each chunk's
                // rows stay contiguous.
                if(hasSeeked) {
                    this.hasSeeked = false;
                    pos = spooledData.Seek(0, SeekOrigin.End);
                } else {
                    pos = spooledData.Position;
                }
                // Bytes already written for this row stay in the file; the caller then keeps the
                // chunk in memory instead.
                if(!table.SerializeRow(data, binaryWriter))
                    return -1;

                return pos;
            }

            /// <summary>
            /// Closes and deletes the spool file and drops it from the process-wide list; does
            /// nothing without one.
            /// </summary>
            private void CloseSpool() {
                if(spooledData == null)
                    return;

                spooledData.Close();
                File.Delete(spooledData.Name);
                lock(allSpools)
                    allSpools.Remove(spooledData);
                spooledData = null;
            }

            public static void CleanupSpool() {
                lock(allSpools) {
                    foreach(FileStream spool in allSpools) {
                        spool.Close();
                        File.Delete(spool.Name);
                    }
                }
            }

            /// <summary>
            /// Every open spool file in the process, guarded by locking the list itself.
            /// </summary>
            private static readonly List<FileStream> allSpools = new List<FileStream>();

            /// <summary>
            /// RowData is the row array itself or a WeakReference to it; SpoolIndex is the file
            /// offset of the first row, -1 for a spooling chunk not written yet; FirstIndex is the
            /// list position of the first row; Length is the rows in use, which can be less than
            /// the array size.
            /// </summary>
            private class Chunk {
                public object RowData;
                public long SpoolIndex;
                public int FirstIndex;
                public int Length;
            }

            private readonly List<Chunk> list = new List<Chunk>();
            /// <summary>
            /// Row capacity of a new chunk, and the row count kept in memory before spooling
            /// begins.
            /// </summary>
            private const int InitialChunkSize = 2048;

            /// <summary>
            /// A null table gives a plain in-memory collection; the first Add creates the first
            /// chunk.
            /// </summary>
            public RowCollection(FastTable table) {
                this.table = table;
            }

            /// <summary>
            /// Copies an enumeration into full in-memory chunks: 5000 rows give chunks of 2048,
            /// 2048 and 904 rows starting at 0, 2048 and 4096; an empty source gives one empty
            /// chunk.
            /// </summary>
            public RowCollection(IEnumerable<object[]> list) {
                Chunk newChunk = new Chunk();
                newChunk.RowData = new object[InitialChunkSize][];
                this.list.Add(newChunk);
                int pos = 0;
                foreach(object[] data in list) {
                    // counting iteratively will prevent chunks from ever being larger than 2048
                    if(pos == InitialChunkSize) {
                        this.length += InitialChunkSize;
                        newChunk.Length = pos;
                        newChunk = new Chunk();
                        newChunk.RowData = new object[InitialChunkSize][];
                        newChunk.FirstIndex = this.length;
                        this.list.Add(newChunk);
                        pos = 0;
                    }
                    ((object[][])newChunk.RowData)[pos] = data;
                    pos++;
                }
                newChunk.Length = pos;
                this.length += pos;
            }

            /// <summary>
            /// Deletes the spool file if the collection was never disposed; Dispose suppresses
            /// this.
            /// </summary>
            ~RowCollection() {
                CloseSpool();
            }

            /// <summary>
            /// Reads rows from a byte array until it ends, filling chunks of up to 2048 rows held
            /// in memory; 3000 rows give chunks of 2048 and 952. No owner is set, so the result
            /// never spools, and SpoolIndex holds a byte-array offset that no file read uses. An
            /// empty array gives no chunks.
            /// </summary>
            public RowCollection(FastTable table, byte[] data) {
                using(MemoryStream stream = new MemoryStream(data, false)) {
                    BinaryReader reader = new BinaryReader(stream);
                    while(stream.Position != data.Length) {
                        Chunk newChunk = new Chunk();
                        newChunk.FirstIndex = length;
                        newChunk.SpoolIndex = stream.Position;
                        newChunk.Length = InitialChunkSize;
                        int i = 0;
                        object[][] chunkData = new object[Math.Max(InitialChunkSize, newChunk.Length)][];
                        newChunk.RowData = chunkData;
                        while(i < newChunk.Length) {
                            chunkData[i] = table.DeserializeRow(reader);
                            i++;
                            // some row datatypes use more lenient streaming
                            if(reader.BaseStream.Position == data.Length) {
                                newChunk.Length = i;
                                break;
                            }
                        }
                        list.Add(newChunk);
                        length += newChunk.Length;
                    }
                }
            }

            /// <summary>
            /// Reads a row count and that many rows, adding each through Add, so with spooling
            /// allowed rows past the first 2048 spool while loading.
            /// </summary>
            public RowCollection(BinaryReader reader, FastTable table, bool allowSpool) {
                if(allowSpool)
                    this.table = table;
                int length = reader.ReadInt32();
                for(int i = 0; i < length; i++) {
                    Add(table.DeserializeRow(reader));
                }
            }

            /// <summary>
            /// All rows in order with no count in front; the byte-array constructor relies on the
            /// end of the data instead.
            /// </summary>
            internal byte[] SerializeCollection(FastTable serializeTable) {
                byte[] output;
                using(MemoryStream stream = new MemoryStream(1024)) {
                    BinaryWriter writer = new BinaryWriter(stream);
                    foreach(object[] objects in this) {
                        serializeTable.SerializeRow(objects, writer);
                    }
                    output = stream.ToArray();
                }
                return output;
            }

            /// <summary>
            /// Matches by array reference. Chunks whose weakly held array has been collected are
            /// skipped; rows read back from the file would be new arrays, so they could not match
            /// the searched reference anyway.
            /// </summary>
            public int IndexOf(object[] item) {
                foreach(Chunk chunk in list) {
                    object[][] chunkData = chunk.RowData as object[][];
                    if(chunkData == null) {
                        WeakReference weakRef = chunk.RowData as WeakReference;
                        if(weakRef != null) {
                            chunkData = weakRef.Target as object[][];
                        }
                    }
                    if(chunkData != null) {
                        for(int i = 0; i < chunk.Length; i++) {
                            if(chunkData[i] == item) {
                                return chunk.FirstIndex + i;
                            }
                        }
                    }
                }
                return -1;
            }

            /// <summary>
            /// At the end this is just an Add. Inside, the chunk holding the position is loaded and
            /// from then on held directly; when full, its rows move to an array twice the size,
            /// otherwise later rows shift up one, and each later chunk's first position grows by
            /// one. Example: chunks of 2048 and 1000 rows, insert at 2500: chunk 1 starts at 2048,
            /// offset 452, capacity 2048 exceeds 1000, so rows at offsets 452 to 999 move up.
            /// </summary>
            public void Insert(int index, object[] item) {
                if(index == length) {
                    Add(item);
                    return;
                }
                // estimate which should be the item's chunk
                int chunkIndex = index / InitialChunkSize;
                if(chunkIndex >= this.list.Count)
                    chunkIndex = list.Count - 1;
                Chunk chunk = this.list[chunkIndex];

                // correcting estimate in the case of non standard chunk size
                if(chunk.FirstIndex > index) {
                    do {
                        chunk = this.list[--chunkIndex];
                    } while(chunk.FirstIndex > index);
                } else if(chunk.FirstIndex + chunk.Length <= index) {
                    do {
                        chunk = this.list[++chunkIndex];
                    } while(chunk.FirstIndex + chunk.Length <= index);
                }

                object[][] chunkData = chunk.RowData as object[][];
                if(chunkData == null) {
                    chunk.RowData = chunkData = DeserializeChunk(chunk);
                }
                index -= chunk.FirstIndex;

                if(chunk.Length == chunkData.Length) {
                    object[][] newChunkData = new object[chunkData.Length * 2][];
                    if(index > 0) {
                        Array.Copy(chunkData, 0, newChunkData, 0, index);
                    }
                    if(index < chunk.Length) {
                        Array.Copy(chunkData, index, newChunkData, index + 1, chunk.Length - index);
                    }

                    newChunkData[index] = item;
                    chunk.RowData = newChunkData;
                } else {
                    for(int i = chunk.Length; i > index; i--) {
                        chunkData[i] = chunkData[i - 1];
                    }
                    chunkData[index] = item;
                }
                chunkIndex++;
                while(chunkIndex < list.Count) {
                    list[chunkIndex].FirstIndex++;
                    chunkIndex++;
                }
                chunk.Length++;
                length++;
            }

            /// <summary>
            /// Shifts the chunk's later rows down one, drops the chunk once it is empty, and lowers
            /// each later chunk's first position by one; the chunk is loaded and then held
            /// directly. Example: chunks of 2048 and 1 row, removing position 2048 empties chunk 1,
            /// which is removed.
            /// </summary>
            public void RemoveAt(int index) {
                // estimate which should be the item's chunk
                int chunkIndex = index / InitialChunkSize;
                if(chunkIndex >= this.list.Count)
                    chunkIndex = list.Count - 1;
                Chunk chunk = this.list[chunkIndex];

                // correct for estimate in the case of non standard chunk size
                if(chunk.FirstIndex > index) {
                    do {
                        chunk = this.list[--chunkIndex];
                    } while(chunk.FirstIndex > index);
                } else if(chunk.FirstIndex + chunk.Length <= index) {
                    do {
                        chunk = this.list[++chunkIndex];
                    } while(chunk.FirstIndex + chunk.Length <= index);
                }
                chunk.Length--;

                object[][] chunkData = chunk.RowData as object[][];
                if(chunkData == null) {
                    chunk.RowData = chunkData = DeserializeChunk(chunk);
                }
                for(int i = index - chunk.FirstIndex; i < chunk.Length; i++) {
                    chunkData[i] = chunkData[i + 1];
                }

                if(chunk.Length == 0) { // if the chunk is empty get rid of the wasted resources
                    this.list.Remove(chunk);
                } else {
                    // When the chunk was removed, chunkIndex already points at the next one, so it
                    // is advanced only when the chunk stays.
                    chunkIndex++;
                }
                while(chunkIndex < list.Count) {
                    list[chunkIndex].FirstIndex--;
                    chunkIndex++;
                }
                length--;
            }

            /// <summary>
            /// Same chunk search as the indexer, but the loaded chunk is not pinned: a spooled
            /// chunk stays weakly held, and the FastRow gets the chunk array along with its row.
            /// </summary>
            public FastRow GetFastRow(FastTable fastTable, int index) {
                int chunkIndex = index / InitialChunkSize;
                if(chunkIndex >= this.list.Count)
                    chunkIndex = list.Count - 1;
                Chunk chunk = this.list[chunkIndex];

                if(chunk.FirstIndex > index) {
                    do {
                        chunk = this.list[--chunkIndex];
                    } while(chunk.FirstIndex > index);
                } else if(chunk.FirstIndex + chunk.Length <= index) {
                    do {
                        chunk = this.list[++chunkIndex];
                    } while(chunk.FirstIndex + chunk.Length <= index);
                }
                object[][] chunkData = DeserializeChunk(chunk);
                return new FastRow(fastTable, chunkData[index - chunk.FirstIndex], chunkData);
            }

            /// <summary>
            /// Reading by position stores the loaded chunk directly in RowData, so from then on it
            /// stays in memory and is not read from the spool again.
            /// </summary>
            public object[] this[int index] {
                get {
                    // estimate which should be the item's chunk
                    int chunkIndex = index / InitialChunkSize;
                    if(chunkIndex >= this.list.Count)
                        chunkIndex = list.Count - 1;
                    Chunk chunk = this.list[chunkIndex];

                    // correct for estimate in the case of non standard chunk size
                    if(chunk.FirstIndex > index) {
                        do {
                            chunk = this.list[--chunkIndex];
                        } while(chunk.FirstIndex > index);
                    } else if(chunk.FirstIndex + chunk.Length <= index) {
                        do {
                            chunk = this.list[++chunkIndex];
                        } while(chunk.FirstIndex + chunk.Length <= index);
                    }

                    object[][] chunkData = DeserializeChunk(chunk);
                    chunk.RowData = chunkData;
                    return chunkData[index - chunk.FirstIndex];
                }
                // Replaces the array at a position, loading and directly holding its chunk; the
                // old array is no longer in the list.
                set {
                    // estimate which should be the item's chunk
                    int chunkIndex = index / InitialChunkSize;
                    if(chunkIndex >= this.list.Count)
                        chunkIndex = list.Count - 1;
                    Chunk chunk = this.list[chunkIndex];

                    // correct for estimate in the case of non standard chunk size
                    if(chunk.FirstIndex > index) {
                        do {
                            chunk = this.list[--chunkIndex];
                        } while(chunk.FirstIndex > index);
                    } else if(chunk.FirstIndex + chunk.Length <= index) {
                        do {
                            chunk = this.list[++chunkIndex];
                        } while(chunk.FirstIndex + chunk.Length <= index);
                    }

                    object[][] chunkData = chunk.RowData as object[][];
                    if(chunkData == null) {
                        chunk.RowData = chunkData = DeserializeChunk(chunk);
                    }
                    chunkData[index - chunk.FirstIndex] = value;
                }
            }

            /// <summary>
            /// The only direct reference to the array of the chunk being filled while spooling; the
            /// chunk itself holds it through a WeakReference, so once this field moves on, the old
            /// chunk's array can be collected and later reread from the spool.
            /// </summary>
            private object[][] newChunkData;

            /// <summary>
            /// Without spooling, or for the first 2048 rows, rows fill the last chunk up to its
            /// array size and a new 2048-row chunk starts when it is full. When spooling, rows fill
            /// the chunk being built; a full one is written to the spool file once, when the next
            /// row arrives, and a new weakly held chunk starts with that row.
            /// </summary>
            public void Add(object[] item) {
                if(table == null || length < InitialChunkSize) {
                    // there is nobody to manage the spool so if there ever is more
                    // than 2K rows don't let this build up.  i.e. spool
                    Chunk chunk;
                    object[][] chunkData;
                    if(list.Count == 0) {
                        chunk = new Chunk();
                        chunk.RowData = chunkData = new object[InitialChunkSize][];
                        list.Add(chunk);
                    } else {
                        chunk = list[list.Count - 1];
                        chunkData = chunk.RowData as object[][];
                        if(chunk.Length == chunkData.Length) {
                            chunk = new Chunk();
                            chunk.FirstIndex = length;
                            chunk.RowData = chunkData = new object[InitialChunkSize][];
                            list.Add(chunk);
                        }
                    }
                    chunkData[chunk.Length] = item;
                    chunk.Length++;
                    length++;
                    return;
                }
                // Example with spooling on: row 2049 finds the first chunk full but not a spooling
                // chunk, so nothing is written and a new chunk starts; row 4097 finds that chunk
                // full with SpoolIndex -1, so its 2048 rows go to the file before the next chunk
                // starts.
                try {
                    Chunk lastChunk = list[list.Count - 1];
                    if(lastChunk.Length != InitialChunkSize) {
                        newChunkData[lastChunk.Length] = item;
                        lastChunk.Length++;
                        length++;
                        return;
                    }

                    // write out the data when the chunk is full
                    if(lastChunk.SpoolIndex < 0 && newChunkData != null && lastChunk.Length > 0) {
                        CheckDiskSpace();
                        // Reads and writes share the file position, so a write waits while another
                        // thread is reading with the monitor released.
                        while(seeking) {
                            Monitor.Wait(this);
                        }
                        lastChunk.SpoolIndex = SerializeRowData(this.newChunkData[0]);
                        // A row that cannot be written, first or later, leaves the whole chunk
                        // held directly in memory instead.
                        if(lastChunk.SpoolIndex >= 0) {
                            for(int i = 1; i < lastChunk.Length; i++) {
                                if(SerializeRowData(this.newChunkData[i]) < 0) {
                                    lastChunk.RowData = newChunkData;
                                    break;
                                }
                            }
                        } else {
                            lastChunk.RowData = newChunkData;
                        }
                    }

                    lastChunk = new Chunk();
                    newChunkData = new object[RowCollection.InitialChunkSize][];
                    newChunkData[0] = item;
                    lastChunk.RowData = new WeakReference(newChunkData);
                    lastChunk.Length = 1;
                    lastChunk.FirstIndex = length;
                    lastChunk.SpoolIndex = -1;
                    list.Add(lastChunk);
                    length++;
                } catch(DontSerializeException) {
                    // Switches spooling off and retries the row in memory.
                    DontSpool();
                    Add(item);
                } catch(LowOnDiskException) {
                    // The refusal at the disk-space prompt becomes a FastDataException whose
                    // constructor gets true.
                    throw new FastDataException(true, "Cancelling query because of low disk space.");
                } catch(Exception exc) {
                    // Other failures with a spool open drop every chunk no longer in memory, stop
                    // spooling, add the row in memory and, if rows were lost, report how many
                    // through a FastDataException; without a spool file the error is rethrown.
                    if(spooledData != null) {
                        int deletedChunks = RemoveSpooled();
                        Add(item);
                        if(deletedChunks > 0) {
                            throw new FastDataException(string.Format("Encountered problem with spooling data to disk.\r\nClosing result spool file.\r\n{0} rows lost from the current result.", deletedChunks), exc);
                        }
                    } else {
                        throw;
                    }
                }
            }

            /// <summary>
            /// Checks free space on the temp drive once per collection, before the first write.
            /// Under 50 MB free, the user is asked whether to go on and shown the free space in
            /// megabytes, e.g. 31457280 bytes shown as 30; answering No throws LowOnDiskException.
            /// </summary>
            private void CheckDiskSpace() {
                if(!warnedSpace) {
                    string path = Path.GetTempPath();
                    DriveInfo info = new DriveInfo(path);
                    warnedSpace = true;
                    if(info.AvailableFreeSpace < (50 * 1024 * 1024)
                        && ConfirmDialog.ShowThisDialog(info.AvailableFreeSpace / 1024.0 / 1024.0) == DialogResult.No) {
                        throw new LowOnDiskException();
                    }
                }
            }

            private bool warnedSpace;

            private class LowOnDiskException : Exception {
            }

            /// <summary>
            /// Keeps chunks whose array is still in memory, holding them directly, drops the rest,
            /// renumbers first positions, closes the spool and switches spooling off; returns the
            /// number of rows dropped. Example: chunks of 2048 in memory, 2048 collected and 500 in
            /// memory leave 2548 rows in chunks starting at 0 and 2048, and return 2048.
            /// </summary>
            private int RemoveSpooled() {
                int total = 0;
                int i = 0;
                int firstIndex = 0;
                while(i < list.Count) {
                    Chunk chunk = list[i];
                    WeakReference weak = chunk.RowData as WeakReference;
                    if(weak != null) {
                        chunk.RowData = weak.Target as object[][];
                    }
                    if(!(chunk.RowData is object[][])) {
                        length -= chunk.Length;
                        total += chunk.Length;
                        list.RemoveAt(i);
                    } else {
                        i++;
                        chunk.FirstIndex = firstIndex;
                        firstIndex += chunk.Length;
                    }
                }
                CloseSpool();
                table = null;
                return total;
            }

            /// <summary>
            /// Also closes and deletes the spool file; spooling itself stays enabled for later
            /// adds.
            /// </summary>
            public void Clear() {
                list.Clear();
                length = 0;
                CloseSpool();
            }

            public bool Contains(object[] item) {
                return IndexOf(item) >= 0;
            }

            /// <summary>
            /// Loads each chunk in turn and copies only its used rows.
            /// </summary>
            public void CopyTo(object[][] array, int arrayIndex) {
                int arrayOff = arrayIndex;
                foreach(Chunk chunk in list) {
                    Array.Copy(DeserializeChunk(chunk), 0, array, arrayOff, chunk.Length);
                    arrayOff += chunk.Length;
                }
            }

            public bool Remove(object[] item) {
                int index = IndexOf(item);
                if(index >= 0) {
                    RemoveAt(index);
                    return true;
                }
                return false;
            }

            public int Count {
                get { return length; }
            }

            bool IList.IsReadOnly {
                get { return false; }
            }

            public bool IsReadOnly {
                get { return false; }
            }

            /// <summary>
            /// Reports Count - 1, which is where Add put the row.
            /// </summary>
            int IList.Add(object value) {
                Add((object[])value);
                return Count - 1;
            }

            bool IList.Contains(object value) {
                return this.Contains((object[])value);
            }

            int IList.IndexOf(object value) {
                return IndexOf((object[])value);
            }

            void IList.Insert(int index, object value) {
                Insert(index, (object[])value);
            }

            void IList.Remove(object value) {
                this.Remove((object[])value);
            }

            object IList.this[int index] {
                get {
                    return this[index];
                }
                set {
                    this[index] = (object[])value;
                }
            }

            bool IList.IsFixedSize {
                get { return false; }
            }

            /// <summary>
            /// Goes through the indexer, so every chunk ends up held directly in memory.
            /// </summary>
            void ICollection.CopyTo(Array array, int index) {
                for(int i = 0; i < length; i++) {
                    array.SetValue(this[i], i + index);
                }
            }

            object ICollection.SyncRoot {
                get { return this; }
            }

            /// <summary>
            /// Callers lock the collection themselves; the table does so through its row lock.
            /// </summary>
            bool ICollection.IsSynchronized {
                get { return false; }
            }

            public IEnumerator<object[]> GetEnumerator() {
                return new RowCollectionEnumerator(this);
            }

            IEnumerator IEnumerable.GetEnumerator() {
                return new RowCollectionEnumerator(this);
            }

            /// <summary>
            /// Copies all rows into one array on every call, so each search costs a full pass, then
            /// uses Array.BinarySearch; rows must already be in comparer order, and a miss returns
            /// the complement of the insertion point.
            /// </summary>
            internal int BinarySearch(object[] search, IComparer<object[]> comparer) {
                object[][] rows = new object[this.length][];
                int pos = 0;
                foreach(Chunk chunk in list) {
                    Array.Copy(DeserializeChunk(chunk), 0, rows, pos, chunk.Length);
                    pos += chunk.Length;
                }

                return Array.BinarySearch(rows, search, comparer);
            }

            public void AddRange(IEnumerable<object[]> rows) {
                foreach(object[] row in rows) {
                    Add(row);
                }
            }

            private class DontSerializeException : Exception {
            }

            /// <summary>
            /// Flattens, sorts with the comparer and rebuilds the list as in-memory chunks of 2048
            /// rows starting at multiples of 2048; chunks that were spooled end up held directly.
            /// </summary>
            public void Sort(IComparer<object[]> comparer) {
                object[][] rows = new object[this.length][];
                int pos = 0;
                foreach(Chunk chunk in list) {
                    Array.Copy(DeserializeChunk(chunk), 0, rows, pos, chunk.Length);
                    pos += chunk.Length;
                }
                Array.Sort(rows, comparer);
                list.Clear();
                for(int i = 0; i < length; i += InitialChunkSize) {
                    Chunk chunk = new Chunk();
                    chunk.RowData = new object[RowCollection.InitialChunkSize][];
                    chunk.Length = Math.Min(length - i, InitialChunkSize);
                    chunk.FirstIndex = i;
                    Array.Copy(rows, i, (object[][])chunk.RowData, 0, chunk.Length);
                    list.Add(chunk);
                }
            }

            /// <summary>
            /// First match in list order; every chunk up to the match is loaded.
            /// </summary>
            public object[] Find(Predicate<object[]> match) {
                foreach(Chunk chunk in list) {
                    object[][] chunkData = DeserializeChunk(chunk);
                    for(int i = 0; i < chunk.Length; i++) {
                        if(match(chunkData[i]))
                            return chunkData[i];
                    }
                }
                return null;
            }

            /// <summary>
            /// Clears the rows and deletes the spool file, so the finalizer has nothing left to do.
            /// </summary>
            public void Dispose() {
                Clear();
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Progress record for GetDataTable: total steps fixed at creation, finished steps advanced
        /// by the conversion, and a cancel flag the conversion checks after each row.
        /// </summary>
        internal sealed class ConvertBackgroundTask : IFastTask {
            private int finishedSteps;
            private readonly int totalSteps;
            private bool cancelled;

            public ConvertBackgroundTask(int totalSteps) {
                this.totalSteps = totalSteps;
            }

            public bool Cancelled {
                get { return cancelled; }
            }

            public string Description {
                get { return Properties.Resources.ConvertingTable; }
            }

            public bool CanCancel {
                get { return true; }
            }

            public int TotalSteps {
                get { return totalSteps; }
            }

            public bool Processing {
                get { return true; }
            }

            public int FinishedSteps {
                get { return finishedSteps; }
                set { finishedSteps = value; }
            }

            public void Cancel() {
                cancelled = true;
            }
        }

        /// <summary>
        /// Bit flags so both kinds can be pending at once: Reset | Properties is 3, and
        /// InternalListChanged raises Reset first, then PropertyDescriptorChanged.
        /// </summary>
        [Flags]
        private enum UpdateTypeEnum {
            Nothing = 0,
            Reset = 1,
            Properties = 1 << 1,
        }
    }
}
