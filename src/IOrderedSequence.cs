/*
 * A sequence that also exposes the ordering specification it follows.
 */
using System.Collections.Generic;

internal interface IOrderedSequence<T> : IEnumerable<T>
{
	OrderSpec<T> Order { get; }
}
