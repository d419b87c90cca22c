namespace Quest.FastData
{
    /// <summary>
    /// Links the rows of a parent table to the rows of a child table whose child columns hold
    /// the parent row's values in the parent columns.
    /// </summary>
    public sealed class FastRelation
    {
        private readonly string name;
        private readonly FastTable parentTable;
        private readonly FastColumn[] parentColumns;
        private readonly FastTable childTable;
        private readonly FastColumn[] childColumns;

        public FastRelation(string name, FastTable parentTable, FastColumn[] parentColumns, FastTable childTable, FastColumn[] childColumns)
        {
            this.name = name;
            this.parentTable = parentTable;
            this.parentColumns = parentColumns;
            this.childTable = childTable;
            this.childColumns = childColumns;
        }

        public string Name
        {
            get { return name; }
        }

        public FastTable ParentTable
        {
            get { return parentTable; }
        }

        public FastColumn[] ParentColumns
        {
            get { return parentColumns; }
        }

        public FastTable ChildTable
        {
            get { return childTable; }
        }

        public FastColumn[] ChildColumns
        {
            get { return childColumns; }
        }

        /// <summary>
        /// Gets a live view of the child rows of a parent row
        /// </summary>
        public FastView GetView(FastRow parentRow)
        {
            int[] columns = new int[childColumns.Length];
            object[] values = new object[childColumns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = childTable.Columns.IndexOf(childColumns[i]);
                values[i] = parentRow[parentColumns[i]];
            }
            return new FastView(childTable, columns, values);
        }
    }
}
