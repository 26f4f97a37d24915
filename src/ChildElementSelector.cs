/*
 * Selects a container's child elements, all of them when there is no name filter and otherwise
 * only those named Name; removal uses the base RemoveSelected2.
 */
using System.Collections.Generic;
using System.Xml.Linq;

internal sealed class ChildElementSelector<T0> : XmlAxis<T0, XElement> where T0 : XContainer
{
    public ChildElementSelector(XName name) : base(name)
    {
    }

    public ChildElementSelector() : this(NotSpecifiedName)
    {
    }

    public override IEnumerable<XElement> Select222(T0 container)
    {
        if (!this.HasNameFilter)
            return container.Elements();
        return container.Elements(this.Name);
    }
}
