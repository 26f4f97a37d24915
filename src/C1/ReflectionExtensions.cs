using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using C1.LiveLinq.Metadata;

namespace C1
{
	/// <summary>
	/// Reflection helpers: facts about types and members, and fast accessors for properties.
	/// </summary>
	internal static class ReflectionExtensions
	{
		public const BindingFlags AllInstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		#region Type

		/// <summary>
		/// Creates an instance of the type with the constructor, public or not, that takes the arguments.
		/// </summary>
		public static T CreateInstance<T>(this Type type, params object[] args)
		{
			return (T)Activator.CreateInstance(type, AllInstanceMembers, null, args, null);
		}

		public static T GetCustomAttribute<T>(Type type) where T : Attribute
		{
			return (T)Attribute.GetCustomAttribute(type, typeof(T));
		}

		/// <summary>
		/// The constructor without parameters, or null when there is none or the type is abstract.
		/// </summary>
		public static ConstructorInfo GetParameterlessConstructor(Type type, bool publicOnly)
		{
			if (type.IsAbstract)
				return null;
			var flags = publicOnly ? BindingFlags.Instance | BindingFlags.Public : AllInstanceMembers;
			return type.GetConstructor(flags, null, Type.EmptyTypes, null);
		}

		public static object GetDefaultValue(this Type type)
		{
			return type.IsValueType ? Activator.CreateInstance(type) : null;
		}

		/// <summary>
		/// The element type of an array or of the first <see cref="IEnumerable{T}"/> the type is or
		/// implements; null when it is no such sequence.
		/// </summary>
		public static Type GetSequenceElementType(this Type type)
		{
			if (type.IsArray)
				return type.GetElementType();
			var sequenceType = IsEnumerableOfT(type) ? type : type.GetInterfaces().FirstOrDefault(IsEnumerableOfT);
			return sequenceType == null ? null : sequenceType.GetGenericArguments()[0];
		}

		static bool IsEnumerableOfT(Type type)
		{
			return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>);
		}

		/// <summary>
		/// Whether the type is or implements the interface; a generic type definition such as
		/// IEnumerable&lt;&gt; stands for any of its constructed types.
		/// </summary>
		public static bool ImplementsInterface(this Type type, Type interfaceType)
		{
			if (!interfaceType.IsGenericTypeDefinition)
				return interfaceType.IsAssignableFrom(type);
			return type.IsOfGenericType(interfaceType)
				|| type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType);
		}

		/// <summary>
		/// Whether the type is an anonymous type made by the C# or VB compiler.
		/// </summary>
		public static bool IsAnonymous(this Type type)
		{
			return type.IsDefined(typeof(CompilerGeneratedAttribute), false)
				&& type.IsNotPublic
				&& (type.Name.Contains("AnonymousType") || type.Name.Contains("AnonType"));
		}

		/// <summary>
		/// Whether values of the type are single values rather than objects made of parts: primitives,
		/// enums, strings, decimals, dates, time spans, GUIDs and their nullable forms.
		/// </summary>
		public static bool IsAtomic(this Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
				|| type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid);
		}

		public static bool IsDelegate(this Type type)
		{
			return type.IsSubclassOf(typeof(Delegate));
		}

		/// <summary>
		/// Whether the type or one of its base types is constructed from the generic type definition.
		/// </summary>
		public static bool IsOfGenericType(this Type type, Type genericTypeDefinition)
		{
			for (var t = type; t != null; t = t.BaseType)
				if (t.IsGenericType && t.GetGenericTypeDefinition() == genericTypeDefinition)
					return true;
			return false;
		}

		/// <summary>
		/// Whether the value can be stored in a variable of the type as it is.
		/// </summary>
		public static bool IsValidValue(this Type type, object value)
		{
			if (value == null)
				return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
			return type.IsInstanceOfType(value);
		}

		/// <summary>
		/// Chooses how values of the type are shown, and so compared: by the property its
		/// <see cref="DefaultPropertyAttribute"/> names, or, when the type overrides ToString, by its text
		/// (then <paramref name="displayProperty"/> is null). False when the type offers neither.
		/// </summary>
		public static bool TryChooseDisplayProperty(this Type type, out PropertyInfo displayProperty, bool inherit)
		{
			displayProperty = null;
			var attribute = (DefaultPropertyAttribute)Attribute.GetCustomAttribute(type, typeof(DefaultPropertyAttribute), inherit);
			if (attribute != null && attribute.Name != null)
			{
				displayProperty = type.GetProperty(attribute.Name, BindingFlags.Instance | BindingFlags.Public);
				if (displayProperty != null && displayProperty.CanRead && displayProperty.GetIndexParameters().Length == 0)
					return true;
				displayProperty = null;
			}
			var toString = type.GetMethod("ToString", Type.EmptyTypes);
			return toString != null && toString.DeclaringType != typeof(object) && toString.DeclaringType != typeof(ValueType);
		}

		#endregion

		#region Members

		public static AccessModifier GetAccessModifier(this MemberInfo member)
		{
			switch (member.MemberType)
			{
				case MemberTypes.Field:
					return (AccessModifier)(((FieldInfo)member).Attributes & FieldAttributes.FieldAccessMask);
				case MemberTypes.Property:
					// The most accessible accessor decides, e.g. public for a public getter with a private setter.
					return ((PropertyInfo)member).GetAccessors(true).Max(a => a.GetAccessModifier());
				case MemberTypes.Event:
					return ((EventInfo)member).GetAddMethod(true).GetAccessModifier();
				default:
					return (AccessModifier)(((MethodBase)member).Attributes & MethodAttributes.MemberAccessMask);
			}
		}

		/// <summary>
		/// The type of the value the member holds or returns.
		/// </summary>
		public static Type GetValueType(this MemberInfo member)
		{
			var property = member as PropertyInfo;
			if (property != null)
				return property.PropertyType;
			var field = member as FieldInfo;
			if (field != null)
				return field.FieldType;
			return ((MethodInfo)member).ReturnType;
		}

		/// <summary>
		/// Members the compiler made for its own use (e.g. the fields behind auto-properties) are not
		/// shown as properties of an item.
		/// </summary>
		public static bool IsVisibleToLiveLinq(this MemberInfo member)
		{
			return !member.IsDefined(typeof(CompilerGeneratedAttribute), false);
		}

		/// <summary>
		/// The property an accessor method belongs to (expression trees may name a property by its
		/// get or set method); any other member as it is.
		/// </summary>
		public static MemberInfo Normalize(this MemberInfo member)
		{
			var method = member as MethodInfo;
			if (method == null || !method.IsSpecialName)
				return member;
			foreach (var property in method.DeclaringType.GetProperties(AllInstanceMembers | BindingFlags.Static | BindingFlags.DeclaredOnly))
				foreach (var accessor in property.GetAccessors(true))
					if (accessor.MethodHandle == method.MethodHandle)
						return property;
			return member;
		}

		public static MethodInfo ToMethodInfo(RuntimeMethodHandle handle)
		{
			return (MethodInfo)MethodBase.GetMethodFromHandle(handle);
		}

		#endregion

		#region Properties

		/// <summary>
		/// A compiled getter taking the item as object.
		/// </summary>
		public static Func<object, object> CreatePropertyGetter(this PropertyInfo property)
		{
			var item = Expression.Parameter(typeof(object), "item");
			var body = Expression.Convert(Expression.Property(Item(item, property), property), typeof(object));
			return Expression.Lambda<Func<object, object>>(body, item).Compile();
		}

		/// <summary>
		/// A compiled setter taking the item and the value as objects. On a boxed struct it sets the
		/// property of the boxed value itself.
		/// </summary>
		public static Action<object, object> CreatePropertySetter(this PropertyInfo property)
		{
			var item = Expression.Parameter(typeof(object), "item");
			var value = Expression.Parameter(typeof(object), "value");
			var body = Expression.Assign(Expression.Property(Item(item, property), property), Expression.Convert(value, property.PropertyType));
			return Expression.Lambda<Action<object, object>>(body, item, value).Compile();
		}

		static Expression Item(ParameterExpression item, PropertyInfo property)
		{
			var type = property.DeclaringType;
			return type.IsValueType ? Expression.Unbox(item, type) : (Expression)Expression.Convert(item, type);
		}

		#endregion
	}
}
