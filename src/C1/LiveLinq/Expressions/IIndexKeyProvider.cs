using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// Gives the key selector an index is built on.
    /// </summary>
    internal interface IIndexKeyProvider<T>
    {
        LambdaExpression KeySelector2 { get; }
    }
}
