/*
 * Row for one XML object selected from a parent container row; it reports itself as its own source
 * row.
 */
using System.Xml.Linq;
using C1.LiveLinq.LiveViews;

internal class NodeRow<T0, T1> : NestedViewRow<T0, T1>
	where T0 : XContainer
	where T1 : XObject
{
	internal NodeRow( ViewRow<T0> parent, T1 item, XmlUnaryView<T0, T1> view )
		: base( parent, item, view )
	{
	}

	internal override ViewRow GetSourceRow()
	{
		return this;
	}
}
