/// <summary>
/// An operator visitor that produces rewritten operators and 
/// leaves operators it does not handle unchanged.
/// </summary>
class OperatorRewriter<T0> : OperatorVisitor<T0, IOperator>
{
    /// <summary>
    /// Rewriters keep unhandled operators unchanged, so reference equality shows that nothing was
    /// rewritten.
    /// </summary>
    protected override IOperator VisitDefault(IOperator a, T0 b)
    {
        return a;
    }

    public OperatorRewriter()
    {
    }
}
