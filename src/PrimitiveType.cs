namespace Quest.FastData
{
    /// <summary>
    /// The marker byte written before a serialized value.
    /// </summary>
    internal enum PrimitiveType : byte
    {
        NullObject = 0,
        DBNullObject = 1,
        SerializedObject = 2
    }
}
