using System;
using System.Runtime.Serialization;
using C1;
using System.Security;

#if LIVELINQ
using C1.LiveLinq;
#endif

namespace C1
{
    [Serializable]
    internal class InternalException : Exception
    {
        public InternalException() : this(string.Empty) { }

        public InternalException(string message)
            :
            base(message + Environment.NewLine + "LiveLinq internal exception.")
        { }

        public InternalException(string message, Exception inner)
            :
            base(message, inner)
        { }

        protected InternalException(SerializationInfo info, StreamingContext context)
            :
            base(info, context)
        { }
    }

    [Serializable]
    internal sealed class UnexpectedEnumValueException<T> : Exception
        where T : struct, IComparable
    {
        public T Value
        {
            get;
            private set;
        }

        public UnexpectedEnumValueException(T value)
            : base(MakeMessage(value))
        {
            Argument.ThrowIf(!typeof(T).IsEnum, "value", "Value is not enum");
            Value = value;
        }

        static string MakeMessage(T value)
        {
            return EMCommon.Errors_UnexpectedEnumValue.InvariantFormat(
                "{0}.{1}".InvariantFormat(typeof(T).FullName, value));
        }

        private UnexpectedEnumValueException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Value = (T)info.GetValue("Value", typeof(T));
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Value", Value);
        }
    }
}
