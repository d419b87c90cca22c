using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Quest.FastData
{
    /// ----------------------------------------------------------------------------------
    /// <summary>
    /// Class for object serialization using the .Net framework
    /// </summary>
    /// ----------------------------------------------------------------------------------
    [Serializable()]
    internal sealed class FastSerializeSerialize : FastSerialize
    {
        [NonSerialized]
        private BinaryFormatter formatter;

        public FastSerializeSerialize()
        {
            formatter = new BinaryFormatter();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            formatter = new BinaryFormatter();
        }

        public override object Deserialize(BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    return formatter.Deserialize(inStream.BaseStream);
            }
        }

        public override bool Serialize(BinaryWriter outStream, Object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is System.DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                formatter.Serialize(outStream.BaseStream, obj);
            }
            return true;
        }
    }
}
