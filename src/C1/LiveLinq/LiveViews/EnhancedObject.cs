/*
 * Presents a row-backed item to data binding through a custom type description. The attribute on
 * the item's class pairs property names with the types to show. GetProperties turns each pair into
 * a descriptor, and wraps it when the reflected type differs. Get, Set and RowToString go through
 * the item's current row and fall back when there is none. Property-changed handlers share one
 * delegate and are counted as listeners on the owning view of a row, both on subscription and
 * whenever Row changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace C1.LiveLinq.LiveViews
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[CLSCompliant(false)]
	public class EnhancedObjectAttribute : Attribute
	{
		public string[] PropertyNames { get; private set; }
		public Type[] PropertyTypes { get; private set; }

		public EnhancedObjectAttribute(string[] propertyNames, Type[] propertyTypes)
		{
			PropertyNames = propertyNames;
			PropertyTypes = propertyTypes;
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ViewItemEnhancementHelper : ICustomTypeDescriptor
	{
		private IViewRowItem _item;
		private Type ItemType
		{
			// Class name and attributes come from the base of the item's runtime type, not from
			// that type itself.
			get { return _item.GetType().BaseType; }
		}
		private ViewRow _row;
		private PropertyChangedEventHandler _propertyChangedHandler;

		public ViewRow Row
		{
			get { return _row; }
			set
			{
				// Assigning the same row again would count the handler twice; the object casts
				// compare references.
				if ((object)_row == (object)value)
					return;

				// Handlers are uncounted on the old view before they are counted on the new one.
				if (_row != null)
					_row.OwnerView.DecreaseListenerCount(_propertyChangedHandler);

				_row = value;

				if (_row != null)
					_row.OwnerView.IncreaseListenerCount(_propertyChangedHandler);
			}
		}

		public ViewItemEnhancementHelper(IViewRowItem item)
		{
			_item = item;
		}

		public T Get<T>(string propName, T defaultValue)
		{
			var row = _item.GetRow();
			if (row != null)
			{
				var value = row[propName];
				// Null or a value of another type yields defaultValue, so Get<int> over a stored
				// string returns the default.
				if (value is T)
					return (T)value;
			}
			return defaultValue;
		}

		public bool Set<T>(string propName, T value)
		{
			var row = _item.GetRow();
			if (row == null)
				return false;
			row[propName] = value;
			return true;
		}

		public string RowToString()
		{
			var row = _item.GetRow();
			if (row == null)
				return ItemType.Name;
			return row.ToString();
		}

		#region ICustomTypeDescriptor

		AttributeCollection ICustomTypeDescriptor.GetAttributes()
		{
			return TypeDescriptor.GetAttributes(ItemType);
		}

		string ICustomTypeDescriptor.GetClassName()
		{
			return ItemType.Name;
		}

		string ICustomTypeDescriptor.GetComponentName()
		{
			return null;
		}

		TypeConverter ICustomTypeDescriptor.GetConverter()
		{
			return null;
		}

		EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
		{
			return null;
		}

		PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
		{
			return null;
		}

		object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
		{
			return null;
		}

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
		{
			return EventDescriptorCollection.Empty;
		}

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
		{
			return EventDescriptorCollection.Empty;
		}

		public PropertyDescriptorCollection GetProperties()
		{
			var list = new List<PropertyDescriptor>();

			// Names and types are paired by index, and a name with no public property on the
			// item's type is skipped, so the collection can be shorter than the list.
			var attr = (EnhancedObjectAttribute)Attribute.GetCustomAttribute(_item.GetType(), typeof(EnhancedObjectAttribute));
			if (attr != null)
			{
				for (int i = 0; i < attr.PropertyNames.Length; i++)
				{
					var pi = _item.GetType().GetProperty(attr.PropertyNames[i]);

					if (pi == null)
						continue;

					var pd = (PropertyDescriptor)new PropertyMember(pi);
					if (pd.PropertyType != attr.PropertyTypes[i])
						pd = new ConvertingPropertyDescriptor(pd, attr.PropertyTypes[i]);
					list.Add(pd);
				}
			}

			return new PropertyDescriptorCollection(list.ToArray());
		}

		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
		{
			// The attribute filter is not applied.
			return GetProperties();
		}

		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
		{
			return _item;
		}

		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				// The handler is stored even when there is no row, but it is counted on a view
				// only if a row exists.
				_propertyChangedHandler += value;
				var row = _item.GetRow();
				if (row != null)
					row.OwnerView.IncreaseListenerCount(value);
			}
			remove
			{
				_propertyChangedHandler -= value;
				var row = _item.GetRow();
				if (row != null)
					row.OwnerView.DecreaseListenerCount(value);
			}
		}

		public void OnPropertyChanged(string propertyName)
		{
			// The local copy keeps a concurrent remove from nulling the delegate between the check
			// and the call.
			PropertyChangedEventHandler handler = _propertyChangedHandler;
			if (handler != null)
				handler(_item, new PropertyChangedEventArgs(propertyName));
		}

		#endregion
	}
}
