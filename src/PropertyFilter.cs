/*
 * Filters objects by a text expression whose identifiers name properties of the item. Setting
 * FilterExpression parses the text once. IsMatch stores the item as the resolver's Target and
 * evaluates the parsed predicate, which reads each identifier through func.
 */
using System;
using System.Linq;

internal class PropertyFilter
{
    ValueResolver resolver;
    CompiledPredicate predicate;
    string filterExpression;
    public PropertyFilter(Func<object, string, object> func)
    {
		if (func == null)
		{
			// The default lookup reads a public property by reflection, yielding null for a null
			// item, an unknown name or an indexer.
			func = (obj, prop) =>
			{
				if (obj == null)
					return null;

				var pi = obj.GetType().GetProperty(prop);
				if (pi == null || pi.GetIndexParameters().Any())
					return null;
				return pi.GetValue(obj, null);
			};
		}
        resolver = new ValueResolver(func);
    }
    public string FilterExpression
    {
        get
        {
            return filterExpression;
        }
        set
        {
			// Blank text clears the filter, so IsMatch then accepts every item.
			if (string.IsNullOrWhiteSpace(value))
				value = null;
            filterExpression = value;
            predicate = value == null ? null : resolver.Parse(value);
        }
    }
    public bool IsMatch(object item)
    {
        if (predicate == null) return true;
        resolver.Target = item;
        // Only a boolean true result passes; null, false or any other value rejects the item.
        return object.Equals(true, predicate.Evaluate());
    }
    private class ValueResolver : ExpressionParser
    {
        private object target;
        private Func<object, string, object> func;
        public object Target
        {
            get { return target; }
            set { target = value; }
        }
        public ValueResolver(Func<object, string, object> func)
        {
            this.func = func;
        }
        internal override object ResolveIdentifier(string name)
        {
            return name;
        }
        internal override object EvaluateIdentifier(IdentifierExpression identifier)
        {
            return func(Target, identifier.Name.ToString());
        }
    }
}
