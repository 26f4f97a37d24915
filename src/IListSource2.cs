/*
 * A list that can refresh, reset, take a snapshot and read item properties by name.
 */
using System.Collections.Generic;

internal interface IListSource2<T> : IList<T>
{
	void Refresh();
	void Reset();
	IList<T> Snapshot { get; }
	object GetPropertyValue(T item, string propertyName);
}
