using System;
using System.IO;

namespace Quest.FastData
{
    /// ----------------------------------------------------------------------------------
    /// <summary>
    /// Serializer for values that cannot be serialized; only null values are accepted.
    /// </summary>
    /// ----------------------------------------------------------------------------------
    [Serializable]
    public sealed class FastCantSerialize : FastSerialize
    {
        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Returns DBNull without reading any input.
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public override object Deserialize(BinaryReader inStream)
        {
            return System.DBNull.Value;
        }

        /// ----------------------------------------------------------------------------------
        /// <summary>
        /// Writes nothing; returns true only for null and DBNull values.
        /// </summary>
        /// ----------------------------------------------------------------------------------
        public override bool Serialize(BinaryWriter outStream, Object obj)
        {
            if (obj == null || obj is System.DBNull)
            {
                return true;
            }
            return false;
        }
    }
}
