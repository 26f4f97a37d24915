/*
 * Marks a class, and its subclasses through inheritance, with a fixed yes-or-no answer on whether
 * the deleted state is available for it.
 */
using System;

namespace C1.LiveLinq
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class DeletedStateIsAvailableAttribute : Attribute
    {
        public bool IsAvailable { get; private set; }

        public DeletedStateIsAvailableAttribute(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }
    }
}
