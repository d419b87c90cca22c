namespace Quest.FastData
{
    /// <summary>
    /// One row of an IFastTable.
    /// </summary>
    public interface IFastRow
    {
        object[] ItemArray { get; }

        IFastTable Table { get; }
    }
}
