using System.Data;

namespace Quest.FastData
{
    /// <summary>
    /// A table of rows that an adapter can fill and write back.
    /// </summary>
    public interface IFastTable
    {
        IFastRow AddRowEmpty();

        IFastRow AddRow(object[] data);

        IFastRowCollection Rows { get; }

        IFastTable Clone();

        IFastTable Copy();

        DataTable GetChanges(IFastConversion conversion);
    }
}
