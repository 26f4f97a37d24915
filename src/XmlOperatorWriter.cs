/*
 * Renders an operator tree as nested XElements, one element per operator with its inputs as child
 * elements, through recursive Write calls from each handler. Lambdas become attribute strings
 * through Lambda.ToXmlFriendlyString. Joins split into Outer and Inner children that carry their
 * key selectors. Write always passes 0 as the context, and no handler reads it. An operator whose
 * type carries XmlVisibleAttribute is written as a bare element named after its type, and a kind
 * without a handler here, such as Other, becomes an empty element named after its OpType.
 */
using System;
using System.Linq.Expressions;
using System.Text;
using System.Xml.Linq;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;

/// <summary>
/// Converts the operator graph to an Xml representation.
/// </summary>
class XmlOperatorWriter : OperatorVisitor<int, XElement> 
{
    protected override XElement VisitDefault(IOperator a, int b)
    {
        return new XElement(a.OpType.ToString());
    }

    public XElement Write(IOperator a)
    {
        return this.Visit(a, 0);
    }
    
    protected override XElement Visit(IOperator a, int b)
    {
        // Checked before dispatch, counting attributes inherited from base types. The element gets
        // the type name made into a valid XML name and no children, so the inputs of such
        // operators are not written.
        if ((a != null) && a.GetType().IsDefined(typeof(XmlVisibleAttribute), true))
        {
            return new XElement(System.Xml.XmlConvert.EncodeName(a.GetType().Name));
        }

        return base.Visit(a, b);
    }
  
    protected override XElement VisitUnion(IBinaryOperator a, int b)
    {
        return new XElement("Union", Write(a.Left), Write(a.Right));
    }

    protected override XElement VisitConcat(IBinaryOperator a, int b)
    {
        return new XElement("Concat", Write(a.Left), Write(a.Right));
    }

    protected override XElement VisitAggregation(IUnaryOperator a, int b)
    {
        return new XElement("Aggregation", Write(a.Source));
    }

    protected override XElement VisitGrouping(IKeyedOrderOperator a, int b)
    {
        StringBuilder keys = new StringBuilder();
        // Every key's body is printed with the first key's parameter, so the list reads with one
        // name. Example: keys x => x.A ascending and y => y.B unordered print as "|x| x.A asc,
        // x.B".
        keys.AppendFormat("|{0}| ", a.Keys[0].KeySelector.Parameters[0].Name);
        ParameterExpression olParam = a.Keys[0].KeySelector.Parameters[0];

        for (int i=0;i<a.Keys.Count;++i)
        {
            if (i>0)
                keys.Append(", ");

            IKeyComponent key = a.Keys[i];
            LambdaExpression lambd = key.KeySelector;
            Expression exp2 = lambd.Body;

            if (lambd.Parameters[0].Name != olParam.Name)
                exp2 = exp2.Replace(lambd.Parameters[0], olParam);

            keys.Append(exp2.ToString());

            // Unordered keys get no suffix.
            if (key.Order == Order.Ascending)
                keys.Append(" asc");
            else if (key.Order == Order.Descending)
                keys.Append(" desc");
        }

        return new XElement("Grouping",new XAttribute("keys", keys.ToString()), Write(a.Source));
    }

    protected override XElement VisitOrdering(IOrderByOperator a, int b)
    {
        return new XElement("Ordering", new XAttribute("keys", LiveLinqExtensions.GroupByToString(a.Keys, true)), Write(a.Source));
    }

    protected override XElement VisitExpansion(IKeyedOperator a, int b)
    {
        return new XElement("SelectMany",new XAttribute("collectionSelector", Lambda.ToXmlFriendlyString(a.Predicate)),  new XAttribute("resultSelector", Lambda.ToXmlFriendlyString(a.KeySelector)), Write(a.Source));
    }

    protected override XElement VisitGroupJoin(IOrderableOperator a, int b)
    {
        return WriteJoin(a, "GroupJoin");
    }

    private XElement WriteJoin(IOrderableOperator a, string titlestr)
    {
        // keyOrder holds the text of SortOrder, and each input sits inside its Outer or Inner
        // wrapper.
        return new XElement(titlestr,
                                new XAttribute("resultSelector", Lambda.ToXmlFriendlyString(a.ProjectionSelector)),
                                new XAttribute("keyOrder", a.SortOrder),
                                new XElement("Outer", new XAttribute("keySelector", Lambda.ToXmlFriendlyString(a.KeySelector)), Write(a.Left)),
                                new XElement("Inner", new XAttribute("keySelector", Lambda.ToXmlFriendlyString(a.SecondKeySelector)), Write(a.Right))
                             );
    }

    protected override XElement VisitSelection(IFilterOperator a, int b)
    {
        return new XElement("Selection", new XAttribute("predicate", Lambda.ToXmlFriendlyString(a.Predicate)), Write(a.Source));
    }

    protected override XElement VisitRelation(IOperator a, int b)
    {
        // The item type becomes the element's content.
        return new XElement("Source", a.ItemType);
    }

    protected override XElement VisitCartesianProduct(IExpressionSource a, int b)
    {
        return new XElement("CartesianProduct", Write(a.Left),Write(a.Right));
    }

    protected override XElement VisitJoin(IOrderableOperator a, int b)
    {
        return WriteJoin(a, "Join");
    }

    protected override XElement VisitProjection(IProjectionOperator a, int b)
    {
        return new XElement("Projection", new XAttribute("selector", Lambda.ToXmlFriendlyString(a.Selector)), Write(a.Source));
    }

    public XmlOperatorWriter()
    {
    }

    /// <summary>
    /// Marker attribute with no members; Visit checks for it on the operator's type.
    /// </summary>
    internal class XmlVisibleAttribute : Attribute
    {
        public XmlVisibleAttribute()
        {
        }
    }
}
