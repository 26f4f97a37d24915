/*
 * Copies a value using a strategy chosen once per type. Data rows become a new row of the same
 * table holding the same values, and row views wrap such a copy in a new view. ICloneable types
 * use their own Clone, structs are returned by value, and anything else gets a shallow
 * MemberwiseClone. Clone is the entry point and forwards to the cached Instance of
 * CloneStrategy<T>.
 */
using System;
using System.Data;
using System.Security.Permissions;
using System.Reflection;
using C1;


internal static class Cloner
{
    internal abstract class CloneStrategy<T>
    {
        static CloneStrategy<T> Create()
        {
            // The first matching test wins, so a DataRow subtype never reaches the ICloneable
            // test, and a struct that implements ICloneable uses its Clone rather than a plain
            // copy.
            var genericType = typeof(DataRow).IsAssignableFrom(typeof(T)) ? typeof(DataRowCloner<>) :
                typeof(DataRowView) == typeof(T) ? typeof(DataRowViewCloner) :
                typeof(ICloneable).IsAssignableFrom(typeof(T)) ? typeof(CloneableCloner<>) :
                typeof(T).IsValueType ? typeof(ValueTypeCloner<>) :
                typeof(MemberwiseCloner<>);

            // Only DataRowViewCloner is already a closed type; the other strategies are open
            // generics and must be closed over T.
            if (genericType.IsGenericTypeDefinition)
                genericType = genericType.MakeGenericType(typeof(T));
            return genericType.CreateInstance<CloneStrategy<T>>();
        }

        public static readonly CloneStrategy<T> Instance = Create();
        public abstract T Clone2(T data);
    }

    sealed class DataRowCloner<T> : CloneStrategy<T>
         where T : DataRow
    {
        public override T Clone2(T data)
        {
            // NewRow gives a detached row with the table's columns, and the copy is not added to
            // the table's Rows; the cast needs the table to produce rows of type T.
            T newData = (T)data.Table.NewRow();
            newData.ItemArray = data.ItemArray;
            return newData;
        }
    }

    sealed class DataRowViewCloner : CloneStrategy<DataRowView>
    {
        readonly static ConstructorInfo CreateDataRowView
            = typeof(DataRowView).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0];

        public override DataRowView Clone2(DataRowView data)
        {
            var newRow = CloneStrategy<DataRow>.Instance.Clone2(data.Row);
            return CreateDataRowView.Invoke(new object[] { data.DataView, newRow }) as DataRowView;
        }
    }

    [ReflectionPermissionAttribute(SecurityAction.Demand, MemberAccess = true)]
    internal sealed class MemberwiseCloner<T> : CloneStrategy<T>
    {
        readonly static Func<object, object> CloneReferenceData
            = (Func<object, object>)typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate(typeof(Func<object, object>));
        public override T Clone2(T data)
        {
            return (T)CloneReferenceData(data);
        }
    }

    internal sealed class CloneableCloner<T> : CloneStrategy<T>
        where T : ICloneable
    {
        public override T Clone2(T data)
        {
            return (T)data.Clone();
        }
    }

    internal sealed class ValueTypeCloner<T> : CloneStrategy<T>
        where T : struct
    {
        public override T Clone2(T data)
        {
            return data;
        }
    }

    public static T Clone<T>(this T data)
    {
        return CloneStrategy<T>.Instance.Clone2(data);
    }
}
