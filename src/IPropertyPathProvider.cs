/*
 * Supplies a PropertyPath when GetPropertyPath is called.
 */
using C1.LiveLinq;

internal interface IPropertyPathProvider
{
	PropertyPath GetPropertyPath();
}
