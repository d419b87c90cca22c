/*
 * Writes an array as a marker byte, a 32-bit element count and then each element through one
 * element serializer, and reads that layout back. Null and DBNull are written as a single marker
 * byte with no count. Both directions use the element serializer fixed at construction, so the
 * reader must be built for the same type as the writer.
 */
using System;
using System.Collections;
using System.IO;

namespace Quest.FastData
{
    //-----------------------------------------------------------------------
    /// <summary>
    /// Serializer/deserializer for Array instances
    /// </summary>
    [Serializable]
    public sealed class FastArraySerialize : FastSerialize 
    {
        private Type type;
        private FastSerialize actualSerializer;
        
        //-----------------------------------------------------------------------
        public FastArraySerialize( Type t )
        {
            this.type = t;
            // The same t is used later as the element type for Array.CreateInstance, so it names
            // the element type rather than the array type.
            this.actualSerializer = GetSerializer( t );
        }

        //-----------------------------------------------------------------------
        public override object Deserialize(BinaryReader inStream)
        {
            byte marker = inStream.ReadByte();
            // Any marker other than the two null markers falls through and is treated as the start
            // of a count.
            switch( marker )
            {
                case (byte)PrimitiveType.NullObject:
                    {
                        return null;
                    }
                case (byte)PrimitiveType.DBNullObject:
                    {
                        return DBNull.Value;
                    }
            }

            uint len = inStream.ReadUInt32();
            ArrayList items = new ArrayList();
            for ( uint i = 0 ; i < len ; i++ )
            {
                items.Add( this.actualSerializer.Deserialize( inStream ) );
            }
            // Elements are buffered first and then copied, so a count of 3 yields a length-3 array
            // of this.type.
            Array n = Array.CreateInstance( this.type, items.Count );
            for ( int i = 0 ; i < items.Count ; i++ )
            {
                n.SetValue( items[i], i );
            }
            return n;
        }

        //-----------------------------------------------------------------------
        public override bool Serialize(BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write( (byte)PrimitiveType.NullObject );
            }
            else if ( obj is DBNull )
            {
                outStream.Write( (byte)PrimitiveType.DBNullObject );
            }
            else
            {
                Array n = (Array) obj;
                outStream.Write( (byte)PrimitiveType.SerializedObject );
                // The length is written as unsigned 32 bits to match ReadUInt32 in Deserialize.
                outStream.Write((UInt32)n.Length);
                foreach (object o in n)
                {
                    this.actualSerializer.Serialize(outStream, o);
                }
            }
            return true;
        }
    }
}
