/*
 * Groups items by the value of one property descriptor, which is given at construction and must
 * not be null; a null item gets a null group name, and level and culture are ignored.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using C1;
using C1.LiveLinq.LiveViews;
using System.Globalization;

internal class PropertyGroupDescription : GroupDescription
{
	public PropertyDescriptor GroupProperty { get; private set; }

	public PropertyGroupDescription(PropertyDescriptor property)
	{
		Argument.NotNull(property, "property");

		GroupProperty = property;
	}

	public override object GroupNameFromItem(object item, int level, CultureInfo culture)
	{
		if (item == null)
			return null;

		return GroupProperty.GetValue(item);
	}
}
