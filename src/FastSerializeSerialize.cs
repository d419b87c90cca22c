using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Quest.FastData
{
    /// ----------------------------------------------------------------------------------
    /// <summary>
    /// Class for object serialization using the .Net framework. Reading builds only objects of
    /// the column's type, of types derived from it, of the types of their serialized fields and
    /// of generic types over these.
    /// </summary>
    /// ----------------------------------------------------------------------------------
    [Serializable()]
    internal sealed class FastSerializeSerialize : FastSerialize
    {
        /// <summary>
        /// The column type's name rather than the type, so that the formatter is made again
        /// before a deserialized table reads its rows.
        /// </summary>
        private readonly string typeName;

        [NonSerialized]
        private BinaryFormatter formatter;

        public FastSerializeSerialize(System.Type type)
        {
            typeName = type.AssemblyQualifiedName;
            formatter = new BinaryFormatter();
            formatter.Binder = new ColumnTypeBinder(type);
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            formatter = new BinaryFormatter();
            formatter.Binder = new ColumnTypeBinder(System.Type.GetType(typeName));
        }

        /// <summary>
        /// Binds the types that a value of the column's type is made of and refuses any other.
        /// </summary>
        private sealed class ColumnTypeBinder : SerializationBinder
        {
            private readonly System.Type columnType;
            private readonly List<System.Type> allowed = new List<System.Type>();

            public ColumnTypeBinder(System.Type columnType)
            {
                this.columnType = columnType;
                Allow(columnType);
            }

            private void Allow(System.Type type)
            {
                while (type.HasElementType)
                    type = type.GetElementType();
                if (allowed.Contains(type))
                    return;
                allowed.Add(type);
                if (type.BaseType != null)
                    Allow(type.BaseType);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsNotSerialized)
                        Allow(field.FieldType);
                }
            }

            /// <summary>
            /// A generic type over allowed types is allowed too, such as the comparer and the pairs
            /// that a dictionary writes.
            /// </summary>
            private bool Allowed(System.Type type)
            {
                while (type.HasElementType)
                    type = type.GetElementType();
                return allowed.Contains(type) || type.IsGenericType && Array.TrueForAll(type.GetGenericArguments(), Allowed);
            }

            public override System.Type BindToType(string assemblyName, string typeName)
            {
                System.Type type = System.Type.GetType(typeName + ", " + assemblyName);
                lock (allowed)
                {
                    if (type != null && columnType.IsAssignableFrom(type))
                        Allow(type);
                    if (type == null || !Allowed(type))
                        throw new SerializationException(string.Format("Type {0} is not part of column type {1}", typeName, columnType.FullName));
                }
                return type;
            }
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
