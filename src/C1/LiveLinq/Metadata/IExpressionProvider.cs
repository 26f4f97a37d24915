using System.Linq.Expressions;

namespace C1.LiveLinq.Metadata
{
    /// <summary>
    /// A property descriptor that can describe itself as a lambda reading the property.
    /// </summary>
    internal interface IExpressionProvider
    {
        LambdaExpression AsExpression();
    }
}
