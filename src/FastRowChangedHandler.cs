/*
 * Signature for handlers of a table's row-change notifications.
 */
namespace Quest.FastData
{
    public delegate void FastRowChangedHandler(object sender, FastRowChangedArgs args);
}
