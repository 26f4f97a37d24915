using System;
using System.ComponentModel;

namespace C1.LiveLinq
{
    /// <summary>
    /// What the library needs to know about item types: their properties and whether their values
    /// can be ordered.
    /// </summary>
    internal static class TypeInfo
    {
        public static PropertyDescriptorCollection GetProperties<T>()
        {
            return GetProperties(typeof(T));
        }

        /// <summary>
        /// The properties as <see cref="TypeDescriptor"/> gives them, so type description providers
        /// and custom type descriptors of the type are taken into account.
        /// </summary>
        public static PropertyDescriptorCollection GetProperties(Type type)
        {
            return TypeDescriptor.GetProperties(type);
        }

        /// <summary>
        /// Whether values of the type can be compared with each other, through <see cref="IComparable"/>
        /// or <see cref="IComparable{T}"/>; for a nullable type its underlying type decides.
        /// </summary>
        public static bool IsComparable(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return typeof(IComparable).IsAssignableFrom(type)
                || typeof(IComparable<>).MakeGenericType(type).IsAssignableFrom(type);
        }
    }
}
