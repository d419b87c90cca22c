/*
 * Runs the select command of a wrapped DbDataAdapter through an IDataReader and turns each result
 * set that has fields into a FastTable through an IFastConversion, either on the caller's thread
 * (FillSchema, Fill) or on a worker thread (FillBackground). Each entry point first calls
 * SetActive, so one adapter runs one query at a time, and clears alive when it ends. The
 * background path reads ReadRows rows per result set, raises PausingRead, then waits on the
 * adapter's monitor until ReadRows is raised or Cancel pulses it. Reader, flags and counters are
 * shared between threads and guarded by lock(this).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Windows.Forms;
using Quest.FastData.Properties;

namespace Quest.FastData
{
    /// ----------------------------------------------------------------------------------
    /// <summary>
    ///     A data adapter for fast filling and updating of data tables.
    /// </summary>
    /// ----------------------------------------------------------------------------------
    public sealed class FastDataAdapter : IFastDataAdapter, IDisposable, IFastTask
    {
        #region Members

        /// <summary>
        /// Set to null by Dispose; Description checks this to show a placeholder instead of the
        /// command text.
        /// </summary>
        private DbDataAdapter adapter;

        /// <summary>
        /// Builds every table from the reader schema and converts every row; Update also hands it
        /// to GetChanges.
        /// </summary>
        private IFastConversion conversion;

        /// <summary>
        /// Row limit per result set; a negative value means no limit, and the start value of -1
        /// makes a new adapter read everything.
        /// </summary>
        private int readRows = -1;

        /// <summary>
        /// Set by FillBackground; the worker calls it once the reader is open and disposes what it
        /// returns when reading ends.
        /// </summary>
        private FastDataTaskStartedHandled started;

        private object tag;

        /// <summary>
        /// Rows read from the current result set; reset to zero at the start of each one, so the
        /// limit applies to each result set rather than to the total.
        /// </summary>
        private int rowsRead;

        /// <summary>
        /// Non-null only while a background fill runs; InternalFillBackground clears it in its
        /// finally block.
        /// </summary>
        private Thread backgroundThread;

        /// <summary>
        /// Set by Cancel and reset by each fill entry point; the read loops check it before each
        /// row and between result sets.
        /// </summary>
        private bool cancel;

        /// <summary>
        /// The open reader, stored and cleared under the lock; each Internal method closes and
        /// disposes it in its finally block.
        /// </summary>
        private IDataReader activeReader;

        private EventHandler done;

        private FastTableHandler schemaReady;

        private FastTableHandler pausingRead;

        /// <summary>
        /// Table being filled; FillBackground seeds it with the caller's table, which
        /// InternalReadBackground captures as the table to load into.
        /// </summary>
        private FastTable activeTable;

        /// <summary>
        /// True from SetActive until the operation finishes; a second start while it is true
        /// throws.
        /// </summary>
        private bool alive;

        /// <summary>
        /// Passed as the first FastReadOptions argument for every table created and every row read.
        /// </summary>
        private bool spoolData = false;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the FastDataAdapter class.
        /// </summary>
        public FastDataAdapter(DbDataAdapter adapter, IFastConversion conversion)
        {
            this.adapter = adapter;
            this.conversion = conversion;
        }

        /// <summary>
        ///     Initializes a new instance of the FastDataAdapter class.
        /// </summary>
        public FastDataAdapter(DbDataAdapter adapter)
            : this(adapter, new DefaultFastConversion())
        {
        }

        /// <summary>
        /// Only the first call does anything, because adapter is nulled afterwards. Cancel runs
        /// first so a running read is told to stop before the adapter is disposed, and the handlers
        /// are dropped so no event reaches them later.
        /// </summary>
        public void Dispose()
        {
            if (adapter != null)
            {
                Cancel();
                adapter.Dispose();
                adapter = null;
                done = null;
                schemaReady = null;
                pausingRead = null;
            }
        }
        
        #endregion

        #region Properties

        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Gets the conversion used to create tables and read rows
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public IFastConversion Conversion
        {
            get
            {
                return conversion;
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Gets the DbDataAdapter
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public IDbDataAdapter DbDataAdapter
        {
            get
            {
                return adapter;
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Gets a value indicating whether fill or fillschema has been run using a 
        ///     background thread.
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public bool BackgroundProcessing
        {
            get
            {
                return backgroundThread != null;
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Gets or sets a user defined value that can be used to recognize the object
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                tag = value;
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Gets or sets the maximum number of rows to fetch on each run
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public int ReadRows
        {
            get
            {
                return readRows;
            }
            set
            {
                if (readRows != value)
                {
                    // Raising the limit, or making it negative, wakes a worker waiting at the
                    // limit; e.g. paused at rowsRead 100, setting ReadRows to 200 lets it read
                    // rows 101 to 200. Lowering it pulses nothing and the worker pauses at its
                    // next check.
                    lock (this)
                    {
                        readRows = value;
                        if (readRows < 0 || readRows > rowsRead)
                        {
                            Monitor.Pulse(this);
                        }
                    }
                }
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Gets a value indicating wether the adapter is waiting for more rows to be read
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public bool IsPaused
        {
            get
            {
                // Running but not Processing, which means rowsRead equals ReadRows.
                return IsAlive && !((IFastTask) this).Processing;
            }
        }

        /// ----------------------------------------------------------------------------------
        ///     Gets a value indicating wether the load has been cancelled
        /// ----------------------------------------------------------------------------------
        public bool Cancelled
        {
            get
            {
                return cancel;
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Gets a value indicating wether the adapter is running.
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public bool IsAlive
        {
            get
            {
                lock (this)
                {
                    return alive;
                }
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Gets or sets a value indicating wether to store all data fetched from Fill commands.
        /// This enables the GetChanges method after filling tables.
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public bool SpoolData
        {
            get { return spoolData; }
            set { spoolData = value; }
        }

        #endregion

        #region Events

        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Event that is raised after all rows are fetched
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public event EventHandler Done
        {
            add
            {
                done += value;
            }
            remove
            {
                done -= value;
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Event that is raised at regular intervals while rows are being fetched.
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public event FastTableHandler PausingRead
        {
            add
            {
                pausingRead += value;
            }
            remove
            {
                pausingRead -= value;
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Event that is raised after the table schema is defined but before any rows 
        ///     are fetched.
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public event FastTableHandler SchemaReady
        {
            add
            {
                schemaReady += value;
            }
            remove
            {
                schemaReady -= value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Opens the reader and creates one table per result set that has fields, numbering each by
        /// its position in the returned list; no rows are read.
        /// </summary>
        private List<FastTable> InternalFillSchema()
        {
            FastTable oldTable = activeTable;
            IDataReader reader = adapter.SelectCommand.ExecuteReader();
            // Stored under the lock, as the finally block clears it, because Cancel and the
            // property getters run on other threads.
            lock (this)
            {
                activeReader = reader;
            }
            List<FastTable> ret;
            try
            {
                ret = new List<FastTable>();

                do
                {
                    // A result set with no fields yields no table and takes no index.
                    if (activeReader.FieldCount > 0)
                    {
                        activeTable = conversion.CreateTable(activeReader, new FastReadOptions(spoolData, true));
                        activeTable.TableIndex = ret.Count;
                        // FillSchema clears activeTable first, so oldTable is null and every table
                        // is kept; with a previous table, only higher indexes would be added.
                        if (oldTable == null || activeTable.TableIndex > oldTable.TableIndex)
                        {
                            ret.Add(activeTable);
                        }
                    }
                } while (!cancel && activeReader.NextResult());

                // A cancel ends the loop early; throwing here stops a partial list from being
                // returned as if it were complete.
                CheckCancel();
            }
            finally
            {
                if (activeReader != null)
                {
                    // Close and Dispose sit in their own try so activeReader is cleared even if
                    // closing throws.
                    try
                    {
                        activeReader.Close();
                        activeReader.Dispose();
                    }
                    finally
                    {
                        lock (this)
                        {
                            activeReader = null;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Synchronous fill for Fill: for each result set with fields it creates a table, raises
        /// SchemaReady, reads up to ReadRows rows (all when negative) and appends the table to ret.
        /// It never waits; reaching the limit just moves on to the next result set.
        /// </summary>
        private void InternalFill(List<FastTable> ret)
        {
            FastTable oldTable = activeTable;
            IDataReader reader = adapter.SelectCommand.ExecuteReader();
            lock (this)
            {
                activeReader = reader;
            }
            try
            {
                do
                {
                    // Counted per result set, so ReadRows 10 over two result sets reads up to 10
                    // rows from each.
                    rowsRead = 0;

                    if (activeReader.FieldCount > 0)
                    {
                        FastReadOptions options = new FastReadOptions(spoolData, true);
                        activeTable = conversion.CreateTable(activeReader, options);
                        // The index is the position the table will take in ret.
                        activeTable.TableIndex = ret.Count;

                        // Fill sets activeTable to null before calling, so from Fill this branch
                        // is skipped and the else branch raises SchemaReady for every table.
                        if (oldTable != null)
                        {
                            if (activeTable.TableIndex == oldTable.TableIndex)
                            {
                                bool reuse = false;
                                if (activeTable.Columns.Count == oldTable.Columns.Count)
                                {
                                    for (int column = 0; column < activeTable.Columns.Count; column++)
                                    {
                                        if (activeTable.Columns[column].DataType != oldTable.Columns[column].DataType)
                                        {
                                            reuse = false;
                                            break;
                                        }
                                    }
                                }

                                if (reuse)
                                {
                                    activeTable = oldTable;
                                    activeTable.Rows.Clear();
                                }
                                else
                                {
                                    RaiseSchemaReady(this, new FastTableArgs(activeTable));
                                }
                                oldTable = null;
                            }
                            else
                            {
                                activeTable = null;
                            }
                        }
                        else
                        {
                            RaiseSchemaReady(this, new FastTableArgs(activeTable));
                        }

                        if (activeTable != null)
                        {
                            while (true)
                            {
                                // Limit and cancel flag are read under the lock because ReadRows
                                // and Cancel can change them from another thread; e.g. ReadRows 3
                                // reads rows while rowsRead is 0, 1 and 2, then stops, and
                                // ReadRows 0 adds the table with no rows.
                                lock (this)
                                {
                                    if (cancel || readRows >= 0 && rowsRead >= readRows)
                                    {
                                        break;
                                    }
                                }
                                if (!activeReader.Read())
                                {
                                    break;
                                }
                                rowsRead++;
                                conversion.ReadRow(activeReader, activeTable, options);
                            }

                            ret.Add(activeTable);
                        }
                    }

                } while (!cancel && activeReader.NextResult());

                CheckCancel();
            }
            finally
            {
                if (activeReader != null)
                {
                    try
                    {
                        activeReader.Close();
                        activeReader.Dispose();
                    }
                    finally
                    {
                        lock (this)
                        {
                            activeReader = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a caller's table from the one result set whose position among result sets with
        /// fields equals table.TableIndex; the others are passed over. An empty table first takes
        /// that result set's schema through CloneTo, so its columns match what ReadRow adds.
        /// </summary>
        private void InternalFill(FastTable table)
        {
            IDataReader reader = adapter.SelectCommand.ExecuteReader();
            lock (this)
            {
                activeReader = reader;
            }
            try
            {
                int resultIndex = 0;
                do
                {
                    rowsRead = 0;

                    if (activeReader.FieldCount > 0)
                    {
                        // resultIndex counts only result sets with fields and advances on every
                        // one of them, matching or not; e.g. TableIndex 1 skips the first such set
                        // and reads the second.
                        if (table.TableIndex == resultIndex++)
                        {
                            FastReadOptions options = new FastReadOptions(spoolData, true);
                            if (table.Columns.Count == 0)
                            {
                                FastTable newTable = conversion.CreateTable(reader, options);
                                newTable.CloneTo(table);
                            }

                            while (true)
                            {
                                lock (this)
                                {
                                    if (cancel || readRows >= 0 && rowsRead >= readRows)
                                    {
                                        break;
                                    }
                                }
                                if (!activeReader.Read())
                                {
                                    break;
                                }
                                rowsRead++;
                                conversion.ReadRow(activeReader, table, options);
                            }
                        }
                    }
                } while (!cancel && activeReader.NextResult());

                CheckCancel();
            }
            finally
            {
                if (activeReader != null)
                {
                    try
                    {
                        activeReader.Close();
                        activeReader.Dispose();
                    }
                    finally
                    {
                        lock (this)
                        {
                            activeReader = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Worker-thread body of FillBackground. After opening the reader and calling the started
        /// callback, it creates a table for each result set with fields and either loads into the
        /// caller's table or announces a new one through SchemaReady. Rows come in batches of
        /// ReadRows: after each batch the table is signalled, PausingRead is raised, and the thread
        /// waits until ReadRows is raised or Cancel pulses it.
        /// </summary>
        private void InternalReadBackground()
        {
            // The table passed to FillBackground, or null; its TableIndex picks the result set to
            // load into it.
            FastTable oldTable = activeTable;
            IDisposable handleBusy = null;
            try
            {
                IDataReader reader = adapter.SelectCommand.ExecuteReader();
                lock (this)
                {
                    activeReader = reader;
                }

                if (started != null)
                {
                    // The callback runs on this worker thread after the reader opens; its
                    // IDisposable is disposed in finally, whether reading ends normally or fails.
                    handleBusy = started(this, this);
                }

                int resultIndex = 0;
                do
                {
                    rowsRead = 0;

                    if (activeReader.FieldCount > 0)
                    {
                        FastReadOptions options = new FastReadOptions(spoolData, true);
                        activeTable = conversion.CreateTable(activeReader, options);
                        activeTable.TableIndex = resultIndex++;

                        // With a caller's table, result sets before the matching index are skipped
                        // because activeTable becomes null; once the match is handled, oldTable is
                        // cleared, so later result sets are read into new tables announced by
                        // SchemaReady.
                        if (oldTable != null)
                        {
                            if (activeTable.TableIndex == oldTable.TableIndex)
                            {
                                // The caller's table is reused only when the column count and
                                // every column's data type match; its rows are then cleared and no
                                // SchemaReady is raised, since its schema is unchanged.
                                bool reuse = true;
                                if (activeTable.Columns.Count == oldTable.Columns.Count)
                                {
                                    for (int column = 0; column < activeTable.Columns.Count; column++)
                                    {
                                        if (activeTable.Columns[column].DataType != oldTable.Columns[column].DataType)
                                        {
                                            reuse = false;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    reuse = false;
                                }


                                if (reuse)
                                {
                                    activeTable = oldTable;
                                    activeTable.Rows.Clear();
                                }
                                else
                                {
                                    // A caller's table with no columns takes the new schema
                                    // through CloneTo, so the caller's own object is filled; a
                                    // table with different columns is left alone and the new table
                                    // is filled instead. Either way SchemaReady announces the
                                    // table being filled.
                                    if (oldTable.Columns.Count == 0)
                                    {
                                        activeTable.CloneTo(oldTable);
                                        activeTable = oldTable;
                                    }
                                    RaiseSchemaReady(this, new FastTableArgs(activeTable));
                                }
                                oldTable = null;
                            }
                            else
                            {
                                activeTable = null;
                            }
                        }
                        else
                        {
                            RaiseSchemaReady(this, new FastTableArgs(activeTable));
                        }

                        if (activeTable != null)
                        {
                            while (true)
                            {
                                lock (this)
                                {
                                    // A batch is complete. The lock is released around
                                    // SignalChanged and PausingRead because the handler may run
                                    // synchronously on the UI thread and set ReadRows or call
                                    // Cancel, both of which take this lock. Exit and Enter pair
                                    // with the lock statement's own enter and exit.
                                    if (readRows >= 0 && rowsRead >= readRows)
                                    {
                                        Monitor.Exit(this);
                                        try
                                        {
                                            activeTable.SignalChanged();
                                            RaisePausingRead(this, new FastTableArgs(activeTable));
                                        }
                                        finally
                                        {
                                            Monitor.Enter(this);
                                        }

                                        // Rechecked after reacquiring the lock: a handler that
                                        // already raised ReadRows or cancelled pulsed while nobody
                                        // waited, so waiting now would miss it. E.g. with ReadRows
                                        // 50, a handler that sets 100 lets the thread read on
                                        // without waiting.
                                        if (rowsRead >= readRows && readRows >= 0 && !cancel)
                                        {
                                            Monitor.Wait(this);
                                        }
                                    }
                                    // Checked before every row and after every wake-up, so a
                                    // cancel stops reading before the next Read call.
                                    if (cancel)
                                    {
                                        break;
                                    }
                                }

                                if (!activeReader.Read())
                                {
                                    break;
                                }
                                rowsRead++;
                                conversion.ReadRow(activeReader, activeTable, options);
                            }
                        }
                    }
                } while (!cancel && activeReader.NextResult());

                CheckCancel();
            }
            catch
            {
                // On failure activeTable points back at the caller's table rather than a partly
                // built new one.
                if (oldTable != null)
                {
                    activeTable = oldTable;
                }
                throw;
            }
            finally
            {
                if (handleBusy != null)
                {
                    handleBusy.Dispose();
                }
                if (activeReader != null)
                {
                    try
                    {
                        activeReader.Close();
                        activeReader.Dispose();
                    }
                    finally
                    {
                        lock (this)
                        {
                            activeReader = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancel only sets a flag; here it becomes a FastDataException for the synchronous caller,
        /// or for InternalFillBackground on the worker.
        /// </summary>
        private void CheckCancel()
        {
            if (cancel)
            {
                throw new FastDataException(Resources.CommandCancelled);
            }
        }

        /// <summary>
        /// Thread entry point. Exceptions, including the one a cancel produces, are written to the
        /// console and not rethrown. Done is raised in every case before alive is cleared, so a
        /// Done handler still sees IsAlive as true, and starting another fill on this adapter from
        /// that handler throws in SetActive.
        /// </summary>
        private void InternalFillBackground()
        {
            try
            {
                InternalReadBackground();
            }
            catch (Exception exc)
            {
                // the worker thread has no caller to hand the failure to; Cancelled tells a cancel apart
                Console.WriteLine("Exception filling table");
                Console.WriteLine("{0}: {1}", exc.GetType().FullName, exc.Message);
            }
            finally
            {
                RaiseDone(this, new EventArgs());
                lock (this)
                {
                    backgroundThread = null;
                    alive = false;
                }
            }
        }
        
        /// <summary>
        /// When a form is open and this runs on another thread, the call is repeated on that form's
        /// thread through synchronous Invoke, where InvokeRequired is false and the handlers run;
        /// the worker blocks until they return. With no open form the handlers run on the calling
        /// thread.
        /// </summary>
        private void RaisePausingRead(object sender, FastTableArgs args)
        {
            if (pausingRead != null)
            {
                if (Application.OpenForms.Count > 0 && Application.OpenForms[0].Created && Application.OpenForms[0].InvokeRequired)
                {
                    Application.OpenForms[0].Invoke(new FastTableHandler(RaisePausingRead), new object[] { this, args });
                }
                else
                {
                    pausingRead(this, args);
                }
            }
        }

        /// <summary>
        /// Marshalled like RaisePausingRead, so Done handlers run on the first open form's thread
        /// when there is one.
        /// </summary>
        private void RaiseDone(object sender, EventArgs args)
        {
            if (done != null)
            {
                if (Application.OpenForms.Count > 0 && Application.OpenForms[0].Created && Application.OpenForms[0].InvokeRequired)
                {
                    Application.OpenForms[0].Invoke(new EventHandler(RaiseDone), new object[] { this, args });
                }
                else
                {
                    done(this, args);
                }
            }
        }

        /// <summary>
        /// Marshalled like RaisePausingRead; on the background path the worker blocks here until
        /// the handlers return, before any row of that table is read.
        /// </summary>
        private void RaiseSchemaReady(object sender, FastTableArgs args)
        {
            if (schemaReady != null)
            {
                if (Application.OpenForms.Count > 0 && Application.OpenForms[0].Created && Application.OpenForms[0].InvokeRequired)
                {
                    Application.OpenForms[0].Invoke(new FastTableHandler(RaiseSchemaReady), new object[] { this, args });
                }
                else
                {
                    schemaReady(this, args);
                }
            }
        }

        /// <summary>
        /// Test and set of alive happen together under the lock, so two threads cannot both start a
        /// query; the loser gets a FastDataException.
        /// </summary>
        private void SetActive()
        {
            lock (this)
            {
                if (alive)
                {
                    throw new FastDataException("Tried executing query an already active adapter");
                }
                alive = true;
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Fills the schema of a table and returns it. Does not fetch any rows.
        /// </summary>
        /// <remarks>
        ///     This method is synchronized and uses the current thread.
        /// </remarks>
        /// ----------------------------------------------------------------------------------
        public List<FastTable> FillSchema()
        {
            SetActive();
            // With no active table, InternalFillSchema keeps every table it creates. FillSchema
            // raises no Done event.
            activeTable = null;
            cancel = false;
            try
            {
                return InternalFillSchema();
            }
            finally
            {
                alive = false;
            }
        }

        /// <summary>
        /// Copies into a list of the interface type, because a List&lt;FastTable&gt; cannot be
        /// returned as a List&lt;IFastTable&gt;.
        /// </summary>
        List<IFastTable> IFastDataAdapter.FillSchema()
        {
            List<IFastTable> ret = new List<IFastTable>();
            foreach (FastTable table in FillSchema())
            {
                ret.Add(table);
            }
            return ret;
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Fetches all rows in the data source and returns the created tables.
        /// </summary>
        /// <remarks>
        ///     This method is synchronized and uses the current thread.
        /// </remarks>
        /// ----------------------------------------------------------------------------------
        public List<FastTable> Fill()
        {
            SetActive();
            activeTable = null;
            cancel = false;
            try
            {
                List<FastTable> ret = new List<FastTable>();
                InternalFill(ret);
                return ret;
            }
            finally
            {
                // Done is raised even when the fill throws or is cancelled; Cancelled tells the
                // handler which happened.
                RaiseDone(this, new EventArgs());
                alive = false;
            }
        }

        List<IFastTable> IFastDataAdapter.Fill()
        {
            List<IFastTable> ret = new List<IFastTable>();
            foreach (FastTable table in Fill())
            {
                ret.Add(table);
            }
            return ret;
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        ///     Fetches all rows in the data source and returns them in the table object.
        /// </summary>
        /// <param name="table">
        ///     FastTable that will be populated with data. <br />
        ///     If the table contains columns no new schema will be fetched.<br />
        ///     If the table is empty this method will carry out a schemafill first.<br />
        /// </param>
        /// <remarks>
        ///     This method is synchronized and uses the current thread.
        /// </remarks>
        /// ----------------------------------------------------------------------------------
        public void Fill(IFastTable table)
        {
            SetActive();
            activeTable = null;
            cancel = false;
            try
            {
                // The cast admits only FastTable instances; any other IFastTable throws
                // InvalidCastException here, and Done is still raised.
                InternalFill((FastTable)table);
            }
            finally
            {
                RaiseDone(this, new EventArgs());
                alive = false;
            }
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Updates the data source with the changes in the table without batched updates.
        /// </summary>
        /// <param name="table">FastTable holding the changes.</param>
        /// <remarks>This method is synchronized and uses the current thread.</remarks>
        /// ----------------------------------------------------------------------------------
        public int Update(IFastTable table)
        {
            // GetChanges builds a DataTable through this adapter's conversion; when it is null or
            // has no rows the database is not contacted and 0 is returned, otherwise the
            // DbDataAdapter's count is returned.
            DataTable changes = table.GetChanges(conversion);
            if (changes == null || changes.Rows.Count == 0)
            {
                return 0;
            }
            return adapter.Update(changes);
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Fetches all rows in the data source and runs the Done event when the fetch is
        /// completed.
        /// </summary>
        /// <remarks>This method executes the process in another thread.</remarks>
        /// ----------------------------------------------------------------------------------
        public void FillBackground()
        {
            FillBackground(null, null);
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Fetches all rows in the data source and runs the Done event when the fetch is
        /// completed.
        /// </summary>
        /// <param name="table">Table to load data to. If empty the first table is created and loaded.</param>
        /// <remarks>This method executes the process in another thread.</remarks>
        /// ----------------------------------------------------------------------------------
        public void FillBackground(IFastTable table)
        {
            FillBackground(table, null);
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Fetches all rows in the data source and runs the Done event when the fetch is
        /// completed.
        /// </summary>
        /// <param name="table">Table to load data to. If empty the first table is created and loaded.</param>
        /// <param name="started">Delegate to be executed in the background worker.</param>
        /// <remarks>
        /// This method executes the delegate and the load process in a seperate thread.
        /// Database calls cannot be used inside this delegate.
        /// </remarks>
        /// ----------------------------------------------------------------------------------
        public void FillBackground(IFastTable table, FastDataTaskStartedHandled started)
        {
            SetActive();
            // A null table is allowed; the worker then creates a new table for each result set.
            activeTable = (FastTable) table;
            this.started = started;
            cancel = false;
            // Created and started under the lock so Cancel, which reads backgroundThread under the
            // same lock, sees it as soon as it exists.
            lock (this)
            {
                backgroundThread = new Thread(InternalFillBackground);
                backgroundThread.Name = "Context = Quest.FastData.FastTable; Method = SignalThread";
                // A background thread does not keep the process running at exit.
                backgroundThread.IsBackground = true;
                backgroundThread.Start();
            }
        }

        /// <summary>
        /// Progress text built from resource format strings: the select command text, or a
        /// placeholder once disposed, the rows read in the current result set, and whether the read
        /// runs on a worker thread.
        /// </summary>
        public string Description
        {
            get
            {
                string query;
                if (adapter != null)
                {
                    IDbCommand cmd = adapter.SelectCommand;
                    query = cmd.CommandText;
                }
                else
                {
                    query = Resources.UnknownStatement;
                }

                string running;
                // Processing is false while stopped at the row limit, which picks the paused
                // wording.
                if (((IFastTask) this).Processing)
                {
                    running = string.Format(Resources.RowsRead, rowsRead);
                }
                else
                {
                    running = string.Format(Resources.PausedRead, rowsRead);
                }

                if (backgroundThread != null)
                {
                    return string.Format(Resources.BackgroundQuery, query, running);
                }
                return string.Format(Resources.ActiveQuery, query, running);
            }
        }


        bool IFastTask.CanCancel
        {
            get
            {
                return true;
            }
        }

        int IFastTask.TotalSteps
        {
            get
            {
                return -1;
            }
        }

        /// <summary>
        /// True while running and not stopped at the limit; e.g. ReadRows 100 with rowsRead 40 is
        /// processing and rowsRead 100 is paused. A ReadRows of -1 never equals rowsRead, so an
        /// unlimited read counts as processing while alive.
        /// </summary>
        bool IFastTask.Processing
        {
            get
            {
                lock (this)
                {
                    if (alive)
                    {
                        return readRows != rowsRead;
                    }
                    return false;
                }
            }
        }

        int IFastTask.FinishedSteps
        {
            get
            {
                return 0;
            }
        }


        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Cancels the load of data.
        /// </summary>
        /// <remarks>
        /// This method will tell the adapter to stop reading rows and terminate the active 
        /// query. Depending on the provider and DBMS this command may be unavailable or 
        /// ignored.
        /// </remarks>
        /// ----------------------------------------------------------------------------------
        public void Cancel()
        {
            // Only the first call after a fill starts acts; later calls do nothing until the next
            // fill resets the flag. The provider is asked to cancel the command only while a query
            // runs, and the pulse wakes a worker waiting at the row limit so it sees the flag,
            // leaves the loop and ends through CheckCancel.
            lock (this)
            {
                if (!cancel)
                {
                    cancel = true;
                    if (IsAlive)
                    {
                        adapter.SelectCommand.Cancel();
                    }
                    Monitor.Pulse(this);
                    if (backgroundThread != null)
                    {
                        lock (backgroundThread)
                        {
                            Monitor.Pulse(backgroundThread);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
