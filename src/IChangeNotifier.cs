/*
 * Exposes a Changed event and whether the source is currently active.
 */
using System;

internal interface IChangeNotifier
{
	event EventHandler Changed;
	bool IsActive { get; }
}
