/*
 * Selects an element's attributes, either all of them or only the one whose name matches the axis
 * name when a name filter is set, and removes them by the same rule.
 */
using System.Collections.Generic;
using System.Xml.Linq;

internal sealed class AttributeSelector : XmlAxis<XElement, XAttribute>
{
    public AttributeSelector(XName name) : base(name)
    {
    }

    public AttributeSelector() : this(NotSpecifiedName)
    {
    }

    public override IEnumerable<XAttribute> Select222(XElement element)
    {
        if (this.HasNameFilter)
            return element.Attributes(this.Name);
        return element.Attributes();
    }

    public override void RemoveSelected2(XElement element)
    {
        if (!this.HasNameFilter)
        {
            element.RemoveAttributes();
            return;
        }
        // An element holds at most one attribute per name, so one lookup finds the whole
        // selection; if no attribute has the name, the element is left unchanged.
        XAttribute attribute = element.Attribute(this.Name);
        if (attribute != null)
            attribute.Remove();
    }
}
