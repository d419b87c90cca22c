namespace Quest.FastData
{
    /// <summary>
    /// Options for reading rows from a data reader into a FastTable.
    /// </summary>
    public sealed class FastReadOptions
    {
        private readonly bool spoolResults;
        private readonly bool readLobs;

        public FastReadOptions(bool spoolResults, bool readLobs)
        {
            this.spoolResults = spoolResults;
            this.readLobs = readLobs;
        }

        /// <summary>
        /// Gets a value indicating whether the created tables spool their rows to disk
        /// </summary>
        public bool SpoolResults
        {
            get { return spoolResults; }
        }

        /// <summary>
        /// Gets a value indicating whether binary columns are read
        /// </summary>
        public bool ReadLobs
        {
            get { return readLobs; }
        }
    }
}
