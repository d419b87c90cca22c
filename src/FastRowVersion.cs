/*
 * Selects which stored values of a row are read.
 */
namespace Quest.FastData
{
    public enum FastRowVersion
    {
        Current,
        Original,
        Deleted
    }
}
