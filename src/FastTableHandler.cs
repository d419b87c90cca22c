/*
 * Signature for handlers of events that pass a FastTableArgs.
 */
namespace Quest.FastData
{
    public delegate void FastTableHandler(object sender, FastTableArgs args);
}
