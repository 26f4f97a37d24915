/*
 * Selects every child node of a container; it takes no name, so nothing is filtered.
 */
using System.Collections.Generic;
using System.Xml.Linq;

internal class ChildNodeSelector<T0> : XmlAxis<T0, XNode> where T0 : XContainer
{
    public ChildNodeSelector() : base(NotSpecifiedName)
    {
    }

    public override IEnumerable<XNode> Select222(T0 container)
    {
        return container.Nodes();
    }
}
