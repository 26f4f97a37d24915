/*
 * Exposes a reflected field as a member descriptor. Reads call FieldInfo.GetValue on the
 * component, and writes pass the value through TryConvertValue before FieldInfo.SetValue.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Metadata;

class FieldMember : ClrMember {
	public readonly FieldInfo fieldInfo;
	public override Type PropertyType { get { return fieldInfo.FieldType; } }
	public override MemberInfo Member {
		get {
			return fieldInfo;
		}
	}
	
	public FieldMember(FieldInfo field)
		: base(field) {
		this.fieldInfo = field;
	}
	protected override object GetValueCore(object obj) {
		return fieldInfo.GetValue(obj);
	}
	protected override void SetValueCore(object obj, object value) {
		fieldInfo.SetValue(obj, TryConvertValue(value));
	}
}
