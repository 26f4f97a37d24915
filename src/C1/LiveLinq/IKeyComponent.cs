using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace C1.LiveLinq
{
    /// <summary>
    /// One key of an ordering or grouping: a key selector with its order.
    /// </summary>
    internal interface IKeyComponent
    {
        LambdaExpression KeySelector { get; }
        Order Order { get; }
        IKeyComponent Clone(LambdaExpression LambdaExpression, Order order);
        object ToOrderKey();
    }

    /// <summary>
    /// A key component over items of type T.
    /// </summary>
    internal interface IKeyComponent<T> : IKeyComponent
    {
    }

    /// <summary>
    /// A key component that can compute, compare and sort by its key.
    /// </summary>
    internal interface IOrderedKeyComponent<T> : IKeyComponent<T>
    {
        IComparer<object> OrderComparer { get; }
        bool IsAscending { get; }
        object GetKey(T item);
        bool MatchesKey(T item, object key);
        IOrderedEnumerable<T> OrderBy(IEnumerable<T> items);
        IOrderedEnumerable<T> ThenBy(IOrderedEnumerable<T> items);
    }
}
