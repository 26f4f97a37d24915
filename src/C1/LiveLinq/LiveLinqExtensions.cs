/*
 * Static helpers for the live query engine: they wrap key-selector failures with a message built
 * from the argument, expose an observable source as a list, compare keys with row-filter support,
 * render group-by key lists as text, and write operator trees as XML. The helpers share no state
 * and can be called in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Text;
using System.Xml.Linq;
using C1.LiveLinq.LiveViews;
using static C1.EMCommon;

namespace C1.LiveLinq
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class LiveLinqExtensions
    {
        /// <summary>
        /// Calls the key selector, throwing an InvalidOperationException if it throws, creating a better error message that includes the arguments.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal static B CallKeySelector<A, B>(this Func<A, B> selector, A arg)
        {
            try
            {
                return selector(arg);
            }
            catch (Exception exception)
            {
                // The original exception stays as the inner exception, so its stack is kept while
                // the message names the argument that failed.
                throw new InvalidOperationException(ExceptionInKeySelector.InvariantFormat(arg), exception);
            }
        }

        internal static IList<T> AsOrSnapshotAsList<T>(this IObservableSource<T> source, LiveViews.ViewOrder viewOrder, bool useOriginal)
        {
            // A source that is already a generic list is returned as is, and a non-generic IList
            // is wrapped; useOriginal skips both and always builds a projection.
            if (!useOriginal)
            {
                if (source is IList<T> list)
                    return list;

                if (source is IList)
                    return new ObservableList<T>(source);
            }

            // Identity selectors pass items through unchanged, while the order mode comes from
            // viewOrder.
            return new ListProjection<T, T>(source, IdentitySelector<T>.Identity, IdentitySelector<T>.Identity, OrderMode.FromViewOrder(viewOrder));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validated in DebugCheck.")]
        internal static bool Equal(object a, object b)
        {
            // Static Equals runs first, so two nulls count as equal before any filter check.
            if (Equals(a, b)) 
                return true;
            // When a is a row filter, any b it accepts counts as equal.
            IRowFilter filter = a as IRowFilter;
            return filter != null && filter.Accepts(b);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validated in DebugCheck.")]
        internal static string GroupByToString(IList<IKeyComponent> expression, bool withPipes)
        {
            StringBuilder sb = new StringBuilder();

            if (withPipes) sb.Append("|");
            // The parameter name comes from the first component only, so an empty list throws
            // here; with components x.Name asc and x.Age desc and no pipes, the result is "x =>
            // x.Name asc, x.Age desc".
            sb.Append(expression[0].KeySelector.Parameters[0].Name).Append(withPipes ? "| " : " => ");

            for (int i = 0; i < expression.Count; i++)
            {
                if (i > 0)
                    sb.Append(", ");

                sb.Append(expression[i].KeySelector.Body);
                // Orders other than Ascending and Descending add no suffix.
                switch (expression[i].Order)
                {
                    case Order.Ascending:
                        sb.Append(" asc");
                        break;
                    case Order.Descending:
                        sb.Append(" desc");
                        break;
                }
            }
            return sb.ToString();
        }

        internal static XElement ToXmlLinq(this IOperator op)
        {
            var writer = new XmlOperatorWriter();
            return writer.Write(op);
        }

        /// <summary>
        /// The operator tree of the query as it will run: optimized, with the orderings it keeps.
        /// </summary>
        internal static XElement SetupToEvaluateOrder<TSource>(SourceBase<TSource> source)
        {
            // The tree is optimized before it is written, so the XML shows the tree that runs.
            return ToXmlLinq(source.Optimize());
        }

        internal static void Add<T1, T2>(this IList<Tuple<T1, T2>> list, T1 a, T2 b)
        {
            // Callers can add a pair without building the Tuple themselves.
            list.Add(Tuple.Create(a, b));
        }
    }
}
