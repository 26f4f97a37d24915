namespace C1.LiveLinq.Optimization.LogicalOperators
{
    /// <summary>
    /// The kind of a node in a query operator tree; the optimizer dispatches on it.
    /// </summary>
    public enum OperatorType
    {
        Relation,
        Selection,
        Projection,
        Join,
        CartesianProduct,
        Expansion,
        Ordering,
        Grouping,
        GroupJoin,
        Aggregation,
        Concat,
        Union,
        Array,
        Other,
    }
}
