/*
 * Stand-in for DevExpress.Data.IRelationList from the commercial DevExpress package, which no
 * registry here serves. It holds only the members that Quest.FastData implements: a list whose
 * rows can each give a detail list for one of its relations.
 */
using System.Collections;

namespace DevExpress.Data
{
    public interface IRelationList
    {
        string GetRelationName(int index, int relationIndex);

        bool IsMasterRowEmpty(int index, int relationIndex);

        IList GetDetailList(int index, int relationIndex);

        int RelationCount { get; }
    }
}
