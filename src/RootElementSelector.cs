/*
 * Selects a document's root element, yielding nothing when there is none, and removes that root,
 * leaving the document without one.
 */
using System.Collections.Generic;
using System.Xml.Linq;

internal sealed class RootElementSelector : XmlAxis<XDocument, XElement>
{
    public RootElementSelector() : base(NotSpecifiedName)
    {
    }

    public override IEnumerable<XElement> Select222(XDocument document)
    {
        if (document.Root != null)
            yield return document.Root;
    }

    public override void RemoveSelected2(XDocument document)
    {
        if (document.Root != null)
            document.Root.Remove();
    }
}
