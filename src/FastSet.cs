/*
 * Groups tables and the relations between them. The table collection is given the set, so each
 * added table can report it as its FastSet.
 */
namespace Quest.FastData
{
    /// <summary>
    /// A set of tables and the relations between them.
    /// </summary>
    public sealed class FastSet
    {
        private readonly FastTableCollection tables;
        private readonly FastRelationCollection relations = new FastRelationCollection();

        public FastSet()
        {
            tables = new FastTableCollection(this);
        }

        public FastTableCollection Tables
        {
            get { return tables; }
        }

        public FastRelationCollection Relations
        {
            get { return relations; }
        }
    }
}
