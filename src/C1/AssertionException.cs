/*
 * Exception thrown by the assertion helpers on failure. It derives from InternalException and adds
 * only constructors, including the one used for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace C1
{
    [Serializable]
    internal class AssertionException : InternalException
    {
        public AssertionException() { }
        public AssertionException(string message) : base(message) { }
        protected AssertionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
