using System;

/// <summary>
/// Records a type for the member it decorates; the attribute itself does not use the type.
/// </summary>
class TargetTypeAttribute : Attribute
{
    #region properties

    /// <summary>
    /// The target type
    /// </summary>
    public Type TargetType { get; private set; }

    #endregion

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public TargetTypeAttribute(Type type)
    {
        TargetType = type;
    }
}
