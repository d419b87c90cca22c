using System.Collections.Generic;

namespace Quest.FastData
{
    /// <summary>
    /// An adapter that fills tables from a data source.
    /// </summary>
    public interface IFastDataAdapter
    {
        List<IFastTable> FillSchema();

        List<IFastTable> Fill();
    }
}
