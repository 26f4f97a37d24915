using System;

namespace C1.LiveLinq
{
    /// <summary>
    /// A property descriptor of a collection-valued property that knows the type of its elements.
    /// </summary>
    internal interface IElementTypeProvider
    {
        Type ElementType { get; }
    }
}
