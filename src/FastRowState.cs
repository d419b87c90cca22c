/*
 * The change-tracking states that a row can report.
 */
namespace Quest.FastData
{
    public enum FastRowState
    {
        Current,
        Added,
        Modified,
        Deleted
    }
}
