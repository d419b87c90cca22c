/*
 * Converts column values to and from a compact binary form through BinaryReader and BinaryWriter,
 * with one serializer object per column type. GetSerializer first tries the built-in primitive
 * serializers, then a shared registry keyed by type, then a readable and writable Value property,
 * the Serializable attribute, IXmlSerializable and finally a match on the simple type name,
 * caching whatever it finds. Each primitive serializer except the byte-array one starts a value
 * with a marker byte that separates null, DBNull and a real value; the byte-array one uses a
 * signed length prefix instead. Nothing in the format marks where a value ends, so each
 * Deserialize must read exactly the bytes its matching Serialize wrote.
 */
using System;
using System.Data;
using System.Text;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Quest.FastData
{
    /**
     * This class handles all the transformations from an object to
     * binary output to be written by an {@link AdonetSerializableSerializer}
     * @exclude
     */
    [Serializable]
    public abstract class FastSerialize
    {
        /**
         * @exclude
         * Reads a specified type from a BinaryReader
         * @param inStream
         * The stream to read from
         * @returns
         * The object read in from the stream
         */
        public abstract object Deserialize(BinaryReader inStream);

        /**
         * @exclude
         * Writes an object to a BinaryWriter
         * @param outStream
         *  The stream to write to
         * @param obj
         *  The object to write
         * @returns
         *  true if object wrote successfully
         */
        public abstract bool Serialize(BinaryWriter outStream, object obj);

        /// <summary>
        /// Registry shared by all callers, holding explicit registrations and every serializer
        /// GetSerializer has resolved by reflection, so each type is looked up the slow way only
        /// once. Every access takes a lock on this dictionary itself.
        /// </summary>
        private static readonly Dictionary<System.Type, FastSerialize> fastSerializers = new Dictionary<System.Type, FastSerialize>();

        /// <summary>
        /// Matches the built-in types by exact Type equality and returns a new serializer instance
        /// on each call; null means the type is not a primitive here, letting GetSerializer fall
        /// through to its other strategies. A nullable type such as int? is a different Type and is
        /// not matched.
        /// </summary>
        private static FastSerialize ValueSerializer(System.Type type)
        {
            if (type == typeof(bool))
                return new FastBooleanSerialize();
            if (type == typeof(byte))
                return new FastByteSerialize();
            if (type == typeof(sbyte))
                return new FastSByteSerialize();
            if (type == typeof(short))
                return new FastInt16Serialize();
            if (type == typeof(ushort))
                return new FastUInt16Serialize();
            if (type == typeof(int))
                return new FastInt32Serialize();
            if (type == typeof(uint))
                return new FastUInt32Serialize();
            if (type == typeof(long))
                return new FastInt64Serialize();
            if (type == typeof(ulong))
                return new FastUInt64Serialize();
            if (type == typeof(decimal))
                return new FastDecimalSerialize();
            if (type == typeof(double))
                return new FastDoubleSerialize();
            if (type == typeof(float))
                return new FastSingleSerialize();
            if (type == typeof(string))
                return new FastStringSerialize();
            if (type == typeof(DateTime))
                return new FastDateTimeSerialize();
            // byte[] and string are the only reference types handled here.
            if (type == typeof(byte[]))
                return new FastByteArraySerialize();
            // unhandled types:
            // char, Guid, TimeSpan, DateTimeOffset, SqlDecimal, SqlGuid
            return null;
        }

        /**
         * Declare a new serializer for a patricular type
         * @param type
         *  the type that serializer will handle
         * @param serializer
         *  the serializer itself
         */
        public static void RegisterTypeSerializer(System.Type type, FastSerialize serializer)
        {
            // Replaces any earlier entry, including one GetSerializer has cached, so registering
            // after a lookup changes later lookups. Entries for the types listed in
            // ValueSerializer are stored but never returned, because GetSerializer checks
            // ValueSerializer first.
            lock (fastSerializers)
            {
                fastSerializers[type] = serializer;
            }
        }

        /// <summary>
        /// Runs before the class is first used, so the registry always holds an entry for object
        /// and a column typed as object resolves to FastCantSerialize straight from the dictionary.
        /// </summary>
        static FastSerialize()
        {
            RegisterTypeSerializer(typeof(object), new FastCantSerialize());
        }

        /// <summary>
        /// Primitive results are not cached and come back as new instances; every other result is
        /// cached. When no strategy fits, FastDataException is thrown and nothing is stored, so a
        /// later RegisterTypeSerializer call can still supply a serializer for that type.
        /// </summary>
        internal static FastSerialize GetSerializer(System.Type type)
        {
            // Handle the basic null value types.
            FastSerialize fs = ValueSerializer(type);
            if (fs != null)
                return fs;
            // Dictionary Serializers
            lock (fastSerializers)
            {
                // Return quickly if type is known.
                if (fastSerializers.ContainsKey(type))
                {
                    // A registered or cached entry wins over every reflection strategy below.
                    return fastSerializers[type];
                }
                // Try an INullable object...
                // If it has a 'Value' property capable of being returned as
                // one of the basic types then use that to serialize it.
                PropertyInfo pi = type.GetProperty("Value");
                // A type with a readable and writable Value property never reaches the
                // Serializable or IXmlSerializable checks, even when that property's type is not a
                // primitive; fs then stays null and only the name match below can help.
                if (pi != null && pi.CanRead && pi.CanWrite)
                {
                    // For example, a type whose Value is an int gets a FastValueSerialize wrapping
                    // FastInt32Serialize, so its bytes are the same as those of a plain int
                    // column.
                    fs = ValueSerializer(pi.PropertyType);
                    if (fs != null)
                        fs = new FastValueSerialize(type, pi, fs);
                }
                else
                {
                    // Handle Serializable Objects 
                    object[] o = type.GetCustomAttributes(typeof(SerializableAttribute), false);
                    // Serializable is checked before IXmlSerializable, so a type carrying both
                    // uses FastSerializeSerialize.
                    if (o != null && o.Length > 0)
                    {
                        fs = new FastSerializeSerialize(type);
                    }
                    else
                    {
                        // Handle XML Serializable Objects
                        foreach (System.Type x in type.GetInterfaces())
                        {
                            if (x == typeof(IXmlSerializable))
                            {
                                fs = new FastXmlSerialize(type);
                                break;
                            }
                        }
                    }
                }
                // Try using duck typing to find a serializer
                // In certain cases the framework doesn't use
                // the same assembly for runtime type determination
                // as it does for design type determination.
                if (fs == null)
                {
                    // Compares only Type.Name, without namespace or assembly, so a type named
                    // Point takes the serializer of whichever registered type named Point is met
                    // first. Dictionary enumeration order is unspecified, so with several
                    // same-named entries the choice is not predictable.
                    foreach (KeyValuePair<System.Type, FastSerialize> pair in fastSerializers)
                    {
                        if (pair.Key.Name.Equals(type.Name))
                        {
                            fs = pair.Value;
                            break;
                        }
                    }
                }

                if (fs == null)
                    throw new FastDataException(string.Format("Couldn't find serializer for type {0} please specify by using the FastSerializer.RegisterTypeSerializer call", type.FullName));
                // Name-matched and reflection-built serializers are stored under the requested
                // type, so the search runs once per type.
                fastSerializers[type] = fs;
                return fs;
            }
        }
    }

    /**
     * This is the builtin serializer for string
     * @exclude
     */
    [Serializable]
    internal sealed class FastStringSerialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            // Any marker other than the null and DBNull ones is taken as a value, so the
            // SerializedObject marker itself is not checked when reading.
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        // ReadString expects the length-prefixed form that
                        // BinaryWriter.Write(string) produces below.
                        return inStream.ReadString();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                // The cast throws InvalidCastException for a value that is not a string.
                outStream.Write((string)obj);
            }
            // Returns true on every path; failures reach the caller as exceptions rather than as
            // false.
            return true;
        }
    }
    /**
     * This is the builtin serializer for byte
     * @exclude
     */
    [Serializable]
    internal sealed class FastByteSerialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        // One payload byte, so a non-null byte takes two bytes in the stream.
                        return inStream.ReadByte();
                    }
            }
        }
        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                // Unboxing needs the exact boxed type: a boxed int holding 5 throws
                // InvalidCastException here instead of being converted.
                outStream.Write((byte)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for sbyte
     * @exclude
     */
    [Serializable]
    internal sealed class FastSByteSerialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        return inStream.ReadSByte();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                outStream.Write((sbyte)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for Int16
     * @exclude
     */
    [Serializable]
    internal sealed class FastInt16Serialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        // Two-byte little-endian payload, three bytes in all with the marker.
                        return inStream.ReadInt16();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                outStream.Write((short)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for UInt16
     * @exclude
     */
    [Serializable]
    internal sealed class FastUInt16Serialize : FastSerialize
    {

        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        return inStream.ReadUInt16();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                outStream.Write((ushort)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for UInt32
     * @exclude
     */
    [Serializable]
    internal sealed class FastUInt32Serialize : FastSerialize
    {

        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        return inStream.ReadUInt32();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                outStream.Write((uint)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for Int32
     * @exclude
     */
    [Serializable]
    internal sealed class FastInt32Serialize : FastSerialize
    {

        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        // Four-byte payload; the value 1 is written as the marker followed by 01
                        // 00 00 00.
                        return inStream.ReadInt32();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                outStream.Write((int)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for UInt64
     * @exclude
     */
    [Serializable]
    internal sealed class FastUInt64Serialize : FastSerialize
    {

        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        return inStream.ReadUInt64();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                outStream.Write((ulong)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for Int64
     * @exclude
     */
    [Serializable]
    internal sealed class FastInt64Serialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        // Eight-byte payload after the marker.
                        return inStream.ReadInt64();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                outStream.Write((long)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for Decimal
     * @exclude
     */
    [Serializable]
    internal sealed class FastDecimalSerialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        // ReadDecimal reads the 16-byte form that Write(decimal) produces.
                        return inStream.ReadDecimal();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                // Goes through the value's text instead of a cast, so a boxed int 5 becomes "5"
                // and then 5m; both ToString and Convert.ToDecimal use the current culture.
                outStream.Write(Convert.ToDecimal(obj.ToString()));
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for Boolean
     * @exclude
     */
    [Serializable]
    internal sealed class FastBooleanSerialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            // The value lives in the marker byte itself, so a bool takes one byte. C# switch
            // labels must be distinct, so neither null marker can equal 2.
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                case 2:
                    return true;
                default:
                    // Any byte other than the null markers and 2 reads as false, including the 3
                    // that Serialize writes for false.
                    return false;
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else if (((bool)obj) == true)
            {
                outStream.Write((byte)2);
            }
            else
            {
                outStream.Write((byte)3);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for byte[]
     * @exclude
     */
    [Serializable]
    internal sealed class FastByteArraySerialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            // The signed 32-bit prefix doubles as the marker: -1 is null, -2 is DBNull and any
            // other value is the byte count.
            int i = inStream.ReadInt32();
            switch (i)
            {
                case -1:
                    return null;
                case -2:
                    return DBNull.Value;
                default:
                    {
                        // A count of 0 yields an empty array, which stays distinct from null.
                        // ReadBytes returns fewer bytes than asked when the stream ends early.
                        return inStream.ReadBytes(i);
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((int)-1);
                return true;
            }

            if (obj is DBNull)
            {
                outStream.Write((int)-2);
                return true;
            }

            byte[] ba = (byte[])obj;
            // A three-byte array is written as 03 00 00 00 followed by its three bytes, seven
            // bytes in all; a length is never negative, so it cannot clash with -1 or -2.
            outStream.Write(ba.Length);
            outStream.Write(ba);
            return true;
        }
    }
    /**
     * This is the builtin serializer for Double
     * @exclude
     */
    [Serializable]
    internal sealed class FastDoubleSerialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        // Eight-byte IEEE 754 payload after the marker.
                        return inStream.ReadDouble();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                // A boxed float reaching this cast throws InvalidCastException; only a boxed
                // double is accepted.
                outStream.Write((Double)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for Single
     * @exclude
     */
    [Serializable]
    internal sealed class FastSingleSerialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            switch (inStream.ReadByte())
            {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                default:
                    {
                        // Four-byte IEEE 754 payload after the marker.
                        return inStream.ReadSingle();
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
            }
            else if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
            }
            else
            {
                outStream.Write((byte)PrimitiveType.SerializedObject);
                outStream.Write((Single)obj);
            }
            return true;
        }
    }
    /**
     * This is the builtin serializer for DateTime
     * @exclude
     */
    [Serializable]
    internal sealed class FastDateTimeSerialize : FastSerialize
    {
        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            // Uses the literal bytes 0 and 2 instead of PrimitiveType constants; any other byte,
            // including the 1 Serialize writes, is followed by eight bytes of ToBinary data.
            switch (inStream.ReadByte())
            {
                case 0:
                    return null;
                case 2:
                    return DBNull.Value;
            }
            // FromBinary restores the ticks together with the DateTimeKind; a Local value is
            // converted back into the time zone of the machine that reads it.
            return DateTime.FromBinary(inStream.ReadInt64());
        }

        /**
         * @exclude
         * Writes 0 for null, 2 for DBNull and 1 before a value, so that streams written
         * before DBNull had its own marker still read.
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            if (obj == null || obj is DBNull)
            {
                outStream.Write((byte)(obj == null ? 0 : 2));
                return true;
            }
            outStream.Write((byte)1);
            outStream.Write(((DateTime)obj).ToBinary());
            return true;
        }
    }

    /**
     * This is the serializer for XmlSerializable objects
     * @exclude
     */
    [Serializable]
    internal sealed class FastXmlSerialize : FastSerialize
    {
        /// <summary>
        /// Needed on the reading side to construct an instance with Activator before ReadXml fills
        /// it.
        /// </summary>
        private readonly System.Type type;

        /// <summary>
        /// The XML settings are left out when this serializer is itself serialized; OnDeserialized
        /// rebuilds them, and without that they would be null after a round trip.
        /// </summary>
        [NonSerialized]
        private System.Xml.XmlWriterSettings writerSettings;
        [NonSerialized]
        private System.Xml.XmlReaderSettings readerSettings;

        /**
         * @exclude
         */
        public FastXmlSerialize(System.Type type)
    {
        this.type = type;
            CreateSettings();
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            CreateSettings();
        }

        /// <summary>
        /// Fragment conformance lets the writer emit a bare element and lets the reader accept that
        /// same text, with no document-level requirements on either side.
        /// </summary>
        private void CreateSettings()
        {
            writerSettings = new System.Xml.XmlWriterSettings();
            writerSettings.ConformanceLevel = System.Xml.ConformanceLevel.Fragment;
            readerSettings = new System.Xml.XmlReaderSettings();
            readerSettings.ConformanceLevel = System.Xml.ConformanceLevel.Fragment;
        }

        /**
         * @exclude
         */
    public override object Deserialize(System.IO.BinaryReader inStream)
    {
            // Beyond the null and DBNull markers, 2 stands for a value whose INullable.IsNull was
            // true and 3 precedes the XML text; any byte other than these first three reads a
            // string.
            switch (inStream.ReadByte())
        {
                case (byte)PrimitiveType.NullObject:
                    return null;
                case (byte)PrimitiveType.DBNullObject:
                    return DBNull.Value;
                case 2:
                    // Returns a fresh instance from the parameterless constructor, so the type
                    // needs one; the instance is whatever that constructor builds.
                    return Activator.CreateInstance(type);
                default:
                    {
                            // Both value branches require type to have a parameterless
                            // constructor, and the cast requires it to implement IXmlSerializable.
                            IXmlSerializable fx = (IXmlSerializable)Activator.CreateInstance(type);
                            StringReader sr = new StringReader(inStream.ReadString());
                            System.Xml.XmlReader xtr = System.Xml.XmlReader.Create(sr, readerSettings);
                            fx.ReadXml(xtr);
                            xtr.Close();
                            return fx;
                    }
            }
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            //  Serialize null
            if (obj == null)
            {
                outStream.Write((byte)PrimitiveType.NullObject);
                return true;
            }

            // Serialize DBNull
            if (obj is DBNull)
            {
                outStream.Write((byte)PrimitiveType.DBNullObject);
                return true;
            }

            // Check for an Empty Structure.
            System.Data.SqlTypes.INullable n = obj as System.Data.SqlTypes.INullable;
            // Values that implement INullable and report IsNull write only the marker byte 2, with
            // no XML.
            if (n != null)
            {
                if (n.IsNull)
                {
                    outStream.Write((byte)2);
                    return true;
                }
            }

            StringBuilder sb = new StringBuilder();
            System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(sb, writerSettings);
            // The object's own WriteXml content sits inside a wrapper element named v, and ReadXml
            // later receives that same text, wrapper included.
            xw.WriteStartElement("v");
            ((IXmlSerializable)obj).WriteXml(xw);
            xw.WriteEndElement();
            // Closing flushes the writer into the StringBuilder, so the text must be taken after
            // this call.
            xw.Close();
            outStream.Write((byte)3);
            // Written as a length-prefixed string, matching the ReadString call in Deserialize.
            outStream.Write(sb.ToString());
            return true;
        }
    }
    /**
     * This is the serializer for serializable structures
     * implementing the Value property
     * @exclude
     */
    [Serializable]
    internal sealed class FastValueSerialize : FastSerialize
    {
        /// <summary>
        /// The bytes written are exactly those of realSerializer; this class only converts between
        /// the outer type and the value held by its Value property.
        /// </summary>
        private readonly System.Type originalType;
        private readonly PropertyInfo propertyInfo;
        private readonly FastSerialize realSerializer;

        /**
         * @exclude
         */
        public FastValueSerialize(System.Type type, PropertyInfo propertyInfo, FastSerialize realSerializer)
        {
            this.originalType = type;
            this.propertyInfo = propertyInfo;
            this.realSerializer = realSerializer;
        }

        /// <summary>
        /// Builds an instance with Activator and sets Value, so an inner 5 becomes a new
        /// originalType instance whose Value is 5. Null and DBNull pass through unchanged.
        /// </summary>
        private object ConvertFromSerializable(object input)
        {
            if (input == null)
                return null;
            if (input is DBNull)
                return input;
            object x = Activator.CreateInstance(originalType);
            propertyInfo.SetValue(x, input, null);
            return x;
        }

        /// <summary>
        /// A value whose INullable.IsNull is true is written as plain null, so after a round trip
        /// it reads back as null rather than as an instance of originalType.
        /// </summary>
        private object ConvertToSerializable(object input)
        {
            if (input == null)
                return null;
            if (input is DBNull)
                return DBNull.Value;
            System.Data.SqlTypes.INullable n = input as System.Data.SqlTypes.INullable;
            if (n != null && n.IsNull)
                return null;
            return propertyInfo.GetValue(input, null);
        }

        /**
         * @exclude
         */
        public override object Deserialize(System.IO.BinaryReader inStream)
        {
            // Deserialize reads with the inner serializer first, then wraps the result back into
            // the outer type.
            return ConvertFromSerializable(realSerializer.Deserialize(inStream));
        }

        /**
         * @exclude
         */
        public override bool Serialize(System.IO.BinaryWriter outStream, object obj)
        {
            return realSerializer.Serialize(outStream, ConvertToSerializable(obj));
        }
    }
}
