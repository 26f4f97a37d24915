/*
 * Marks classes, inherited by subclasses, carrying no data; one per class.
 */
using System;

[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
internal sealed class LiveViewMarkerAttribute : Attribute
{
}
