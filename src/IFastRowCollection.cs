namespace Quest.FastData
{
    /// <summary>
    /// The rows of an IFastTable, by position.
    /// </summary>
    public interface IFastRowCollection
    {
        IFastRow this[int index] { get; }
    }
}
