using System;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// How expression trees are compared for structural equality.
    /// </summary>
    [Flags]
    internal enum ExpressionComparisonOptions
    {
        /// <summary>
        /// Parameters declared by the compared lambdas match by their position, not by identity,
        /// so x =&gt; x.Id equals y =&gt; y.Id.
        /// </summary>
        ParametersByIndex = 1
    }
}
