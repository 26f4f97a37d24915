namespace C1.LiveLinq.Metadata
{
    /// <summary>
    /// The accessibility of a member. The values are those of the access bits of
    /// <see cref="System.Reflection.MethodAttributes"/> and <see cref="System.Reflection.FieldAttributes"/>,
    /// so a greater value is never less accessible.
    /// </summary>
    internal enum AccessModifier
    {
        Private = 1,
        PrivateProtected = 2,
        Internal = 3,
        Protected = 4,
        ProtectedInternal = 5,
        Public = 6,
    }
}
