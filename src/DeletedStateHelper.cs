/*
 * Works out once per TSource, in the static constructor, whether the deleted state is available.
 * DataRow and DataRowView types never have it, and types carrying DeletedStateIsAvailableAttribute
 * get the attribute's value. For any other type the null result defers the answer to the source at
 * run time.
 */
using System;
using System.Data;
using C1;
using C1.LiveLinq;

internal static class DeletedStateHelper<TSource>
{
    private static readonly bool? _isCompileTimeAvailable;

    static DeletedStateHelper()
    {
        Type type = typeof(TSource);
        if (typeof(DataRow).IsAssignableFrom(typeof(TSource)) || typeof(DataRowView).IsAssignableFrom(typeof(TSource)))
        {
            _isCompileTimeAvailable = false;
        }
        else
        {
            DeletedStateIsAvailableAttribute attribute = ReflectionExtensions.GetCustomAttribute<DeletedStateIsAvailableAttribute>(type);
            if (attribute == null)
            {
                _isCompileTimeAvailable = null;
            }
            else
            {
                _isCompileTimeAvailable = attribute.IsAvailable;
            }
        }
    }

    public static bool IsDeletedStateAvailable()
    {
        return IsDeletedStateAvailableFor(null);
    }

    public static bool IsDeletedStateAvailableFor(IObservableSource<TSource> source)
    {
        if (!_isCompileTimeAvailable.HasValue)
            return source == null || source.IsDeletedStateAvailable;

        return _isCompileTimeAvailable.Value;
    }
}
