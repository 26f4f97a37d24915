using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Rewrites result selectors so that they create enhanced items: types generated at run time that
	/// implement <see cref="IViewRowItem"/>, tell of their property changes and describe themselves
	/// through a <see cref="ViewItemEnhancementHelper"/>.
	/// </summary>
	internal static class LiveViewEnhancer
	{
		/// <summary>
		/// Types that may appear in a result as they are; selectors creating them are never rewritten.
		/// </summary>
		public static readonly HashSet<Type> IndexingFreeTypes = new HashSet<Type>();

		static readonly Dictionary<Type, Type> enhancedTypes = new Dictionary<Type, Type>();
		static int generatedTypeCount;

		/// <summary>
		/// Returns the construction of an anonymous-type instance that <paramref name="body"/> is (conversions
		/// aside), or null.
		/// </summary>
		public static NewExpression AsPropertyInitNew(Expression body)
		{
			var newExpression = body.StripConversion() as NewExpression;
			if (newExpression == null || newExpression.Members == null || !newExpression.Type.IsAnonymous())
				return null;
			return newExpression;
		}

		/// <summary>
		/// Turns a selector creating an anonymous-type instance into one creating the enhanced type
		/// generated for that anonymous type, typed as object. Returns null for any other selector.
		/// </summary>
		public static LambdaExpression TryEnhanceLambda(LambdaExpression lambda)
		{
			NewExpression newExpression = AsPropertyInitNew(lambda.Body);
			if (newExpression == null)
				return null;
			Type enhancedType = GetEnhancedType(newExpression.Type, lambda);
			var bindings = new MemberBinding[newExpression.Members.Count];
			for (int i = 0; i < bindings.Length; i++)
				bindings[i] = Expression.Bind(enhancedType.GetProperty(newExpression.Members[i].Name), newExpression.Arguments[i]);
			Expression body = Expression.Convert(Expression.MemberInit(Expression.New(enhancedType), bindings), typeof(object));
			Type delegateType = Expression.GetFuncType(lambda.Parameters.Select(p => p.Type).Concat(new[] { typeof(object) }).ToArray());
			return Expression.Lambda(delegateType, body, lambda.Parameters);
		}

		/// <summary>
		/// A selector whose body initializes an instance of a class with virtual properties is rewritten to
		/// create the enhanced type derived from that class. Any other selector is returned as it is.
		/// </summary>
		public static LambdaExpression RewriteLambda(LambdaExpression lambda)
		{
			var init = lambda.Body as MemberInitExpression;
			if (init == null || init.NewExpression.Arguments.Count != 0 || !IsEnhanceable(init.Type))
				return lambda;
			Type enhancedType = GetEnhancedType(init.Type, lambda);
			return Expression.Lambda(lambda.Type, Expression.MemberInit(Expression.New(enhancedType), init.Bindings), lambda.Parameters);
		}

		static bool IsEnhanceable(Type type)
		{
			return !IndexingFreeTypes.Contains(type)
				&& type.IsClass && !type.IsSealed && !type.IsAnonymous()
				&& !typeof(IViewRowItem).IsAssignableFrom(type)
				&& type.GetConstructor(Type.EmptyTypes) != null
				&& type.GetProperties().Any(p => p.GetGetMethod() != null && p.GetGetMethod().IsVirtual && !p.GetGetMethod().IsFinal);
		}

		static Type GetEnhancedType(Type type, LambdaExpression context)
		{
			lock (enhancedTypes)
			{
				Type enhancedType;
				if (!enhancedTypes.TryGetValue(type, out enhancedType))
				{
					enhancedType = type.IsAnonymous() ? GenerateType(typeof(object), type.GetProperties(), null) : GenerateDerivedType(type, context);
					enhancedTypes.Add(type, enhancedType);
				}
				return enhancedType;
			}
		}

		static Type GenerateDerivedType(Type baseType, LambdaExpression context)
		{
			if (typeof(ICustomTypeDescriptor).IsAssignableFrom(baseType))
				throw new InvalidOperationException(EMLiveViews.ViewItemEnhancement_BaseTypeImplementsICustomTypeDescriptor);
			var properties = baseType.GetProperties().Where(p => p.GetIndexParameters().Length == 0).ToArray();
			foreach (var property in properties)
			{
				MethodInfo getter = property.GetGetMethod();
				if (getter == null || !getter.IsVirtual || getter.IsFinal)
					throw new PropertyIsNotVirtualException(property, context, baseType);
			}
			return GenerateType(baseType, properties, properties);
		}

		/// <summary>
		/// Defines a public class deriving from <paramref name="baseType"/> that implements IViewRowItem,
		/// ICustomTypeDescriptor and INotifyPropertyChanged through a ViewItemEnhancementHelper. The
		/// properties of <paramref name="properties"/> get a backing field each, or, when
		/// <paramref name="overridden"/> is given, override the base properties; their setters raise
		/// PropertyChanged.
		/// </summary>
		static Type GenerateType(Type baseType, PropertyInfo[] properties, PropertyInfo[] overridden)
		{
			int number = System.Threading.Interlocked.Increment(ref generatedTypeCount);
			TypeBuilder typeBuilder = TypeGeneration.Module.DefineType(
				"LiveLinqEnhanced." + (overridden == null ? "AnonymousType" : baseType.Name) + number,
				TypeAttributes.Public | TypeAttributes.Class,
				baseType,
				new[] { typeof(IViewRowItem), typeof(ICustomTypeDescriptor), typeof(INotifyPropertyChanged) });
			typeBuilder.SetCustomAttribute(new CustomAttributeBuilder(
				typeof(EnhancedObjectAttribute).GetConstructor(new[] { typeof(string[]), typeof(Type[]) }),
				new object[] { properties.Select(p => p.Name).ToArray(), properties.Select(p => p.PropertyType).ToArray() }));

			FieldBuilder helperField = typeBuilder.DefineField("_helper", typeof(ViewItemEnhancementHelper), FieldAttributes.Private | FieldAttributes.InitOnly);

			ConstructorBuilder ctor = typeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, Type.EmptyTypes);
			ILGenerator il = ctor.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Call, baseType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null));
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Newobj, typeof(ViewItemEnhancementHelper).GetConstructor(new[] { typeof(IViewRowItem) }));
			il.Emit(OpCodes.Stfld, helperField);
			il.Emit(OpCodes.Ret);

			const MethodAttributes accessorAttributes = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName;
			MethodInfo onPropertyChanged = typeof(ViewItemEnhancementHelper).GetMethod("OnPropertyChanged");
			foreach (PropertyInfo property in properties)
			{
				PropertyInfo baseProperty = overridden == null ? null : property;
				FieldBuilder field = baseProperty == null ? typeBuilder.DefineField("_" + property.Name, property.PropertyType, FieldAttributes.Private) : null;
				PropertyBuilder propertyBuilder = typeBuilder.DefineProperty(property.Name, PropertyAttributes.None, property.PropertyType, null);

				MethodBuilder getter = typeBuilder.DefineMethod("get_" + property.Name, accessorAttributes, property.PropertyType, Type.EmptyTypes);
				il = getter.GetILGenerator();
				il.Emit(OpCodes.Ldarg_0);
				if (field != null)
					il.Emit(OpCodes.Ldfld, field);
				else
					il.Emit(OpCodes.Call, baseProperty.GetGetMethod());
				il.Emit(OpCodes.Ret);
				propertyBuilder.SetGetMethod(getter);

				MethodInfo baseSetter = baseProperty == null ? null : baseProperty.GetSetMethod();
				if (baseProperty != null && (baseSetter == null || !baseSetter.IsVirtual))
					continue;
				MethodBuilder setter = typeBuilder.DefineMethod("set_" + property.Name, accessorAttributes, typeof(void), new[] { property.PropertyType });
				il = setter.GetILGenerator();
				il.Emit(OpCodes.Ldarg_0);
				il.Emit(OpCodes.Ldarg_1);
				if (field != null)
					il.Emit(OpCodes.Stfld, field);
				else
					il.Emit(OpCodes.Call, baseSetter);
				il.Emit(OpCodes.Ldarg_0);
				il.Emit(OpCodes.Ldfld, helperField);
				il.Emit(OpCodes.Ldstr, property.Name);
				il.Emit(OpCodes.Callvirt, onPropertyChanged);
				il.Emit(OpCodes.Ret);
				propertyBuilder.SetSetMethod(setter);
			}

			// The helper itself is exposed as a property, for the view row that holds the item; it is
			// not a column to show.
			PropertyBuilder helperProperty = typeBuilder.DefineProperty("EnhancementHelper", PropertyAttributes.None, typeof(ViewItemEnhancementHelper), null);
			helperProperty.SetCustomAttribute(new CustomAttributeBuilder(typeof(BrowsableAttribute).GetConstructor(new[] { typeof(bool) }), new object[] { false }));
			MethodBuilder helperGetter = typeBuilder.DefineMethod("get_EnhancementHelper", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(ViewItemEnhancementHelper), Type.EmptyTypes);
			il = helperGetter.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldfld, helperField);
			il.Emit(OpCodes.Ret);
			helperProperty.SetGetMethod(helperGetter);

			// IViewRowItem.GetRow returns the helper's row.
			MethodInfo getRow = typeof(IViewRowItem).GetMethod("GetRow");
			MethodBuilder getRowImpl = typeBuilder.DefineMethod("GetRow", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Final, typeof(ViewRow), Type.EmptyTypes);
			il = getRowImpl.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldfld, helperField);
			il.Emit(OpCodes.Callvirt, typeof(ViewItemEnhancementHelper).GetProperty("Row").GetGetMethod());
			il.Emit(OpCodes.Ret);
			typeBuilder.DefineMethodOverride(getRowImpl, getRow);

			// ICustomTypeDescriptor and INotifyPropertyChanged are forwarded to the helper; the owner of
			// the properties stays the item itself.
			foreach (MethodInfo method in typeof(ICustomTypeDescriptor).GetMethods())
			{
				if (method.Name == "GetPropertyOwner")
					DefineItemAsPropertyOwner(typeBuilder, method);
				else
					DefineForwarder(typeBuilder, helperField, method, method);
			}
			DefineForwarder(typeBuilder, helperField, typeof(INotifyPropertyChanged).GetMethod("add_PropertyChanged"), typeof(ViewItemEnhancementHelper).GetMethod("add_PropertyChanged"));
			DefineForwarder(typeBuilder, helperField, typeof(INotifyPropertyChanged).GetMethod("remove_PropertyChanged"), typeof(ViewItemEnhancementHelper).GetMethod("remove_PropertyChanged"));

			return typeBuilder.CreateType();
		}

		static void DefineItemAsPropertyOwner(TypeBuilder typeBuilder, MethodInfo getPropertyOwner)
		{
			MethodBuilder method = typeBuilder.DefineMethod(
				getPropertyOwner.DeclaringType.FullName + "." + getPropertyOwner.Name,
				MethodAttributes.Private | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Final,
				typeof(object),
				new[] { typeof(PropertyDescriptor) });
			ILGenerator il = method.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ret);
			typeBuilder.DefineMethodOverride(method, getPropertyOwner);
		}

		/// <summary>
		/// Implements <paramref name="interfaceMethod"/> explicitly by calling <paramref name="target"/> on the helper.
		/// </summary>
		static void DefineForwarder(TypeBuilder typeBuilder, FieldBuilder helperField, MethodInfo interfaceMethod, MethodInfo target)
		{
			Type[] parameterTypes = interfaceMethod.GetParameters().Select(p => p.ParameterType).ToArray();
			MethodBuilder method = typeBuilder.DefineMethod(
				interfaceMethod.DeclaringType.FullName + "." + interfaceMethod.Name,
				MethodAttributes.Private | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Final,
				interfaceMethod.ReturnType,
				parameterTypes);
			ILGenerator il = method.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldfld, helperField);
			for (short i = 1; i <= parameterTypes.Length; i++)
				il.Emit(OpCodes.Ldarg, i);
			il.Emit(OpCodes.Callvirt, target);
			il.Emit(OpCodes.Ret);
			typeBuilder.DefineMethodOverride(method, interfaceMethod);
		}
	}
}
