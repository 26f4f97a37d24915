/*
 * Base for query operators with a single input source. The constructor requires a non-null input,
 * which is exposed both as Input and as the IUnaryOperator source. IUnaryOperator.Clone casts the
 * new source to SourceBase<U> and delegates to the subclass's Clone. Order passes the input's
 * order through when it is an OrderSpec<T>, and is null otherwise.
 */
using C1;
using C1.LiveLinq.Optimization.LogicalOperators;

internal abstract class SourcedQuery<T, U> : SourceBase<T>, IUnaryOperator, IOperator, IOperatorFactory {
    protected abstract SourceBase<T> Clone(SourceBase<U> source);

    protected SourcedQuery(OperatorType type, SourceBase<U> source)
        : base(type) {
        Argument.NotNull(source, "source");
        Input = source;
    }

    public SourceBase<U> Input { get; private set; }

    IOperator IUnaryOperator.Source {
        get {
            return this.Input;
        }
    }

    IUnaryOperator IUnaryOperator.Clone(IOperator source) {
        SourceBase<U> uSource = source as SourceBase<U>;
        // A source that is not a SourceBase<U> reaches the subclass Clone as null.
        return this.Clone(uSource) as IUnaryOperator;
    }

    public override OrderSpec<T> Order {
        get {
            return Input.Order as OrderSpec<T>;
        }
    }
}
