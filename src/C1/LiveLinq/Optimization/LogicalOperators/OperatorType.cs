namespace C1.LiveLinq.Optimization.LogicalOperators
{
    /// <summary>
    /// The kind of a node in a query operator tree; the optimizer dispatches on it.
    /// </summary>
    public enum OperatorType
    {
        /// <summary>A source of items, such as a collection or a table.</summary>
        Relation,
        /// <summary>A filter (Where).</summary>
        Selection,
        /// <summary>A projection (Select).</summary>
        Projection,
        /// <summary>A join of two inputs on equal keys (Join).</summary>
        Join,
        /// <summary>A pairing of every item of one input with every item of the other.</summary>
        CartesianProduct,
        /// <summary>An expansion of each item into a sequence (SelectMany).</summary>
        Expansion,
        /// <summary>A sort (OrderBy, ThenBy).</summary>
        Ordering,
        /// <summary>A grouping by key (GroupBy).</summary>
        Grouping,
        /// <summary>A join that gives each item of one input the matching items of the other (GroupJoin).</summary>
        GroupJoin,
        /// <summary>An aggregate of the items.</summary>
        Aggregation,
        /// <summary>A concatenation of two inputs (Concat).</summary>
        Concat,
        /// <summary>A union of two inputs without duplicates (Union).</summary>
        Union,
        /// <summary>An argument that holds its items as an array; it is cloned rather than wrapped.</summary>
        Array,
        /// <summary>Any other operator.</summary>
        Other,
    }
}
