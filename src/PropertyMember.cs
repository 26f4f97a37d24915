/*
 * Exposes a reflected property as a member descriptor through compiled delegates. The getter and
 * setter come either from metadata lambdas, rewritten to take and return object, or from delegates
 * created from the PropertyInfo. A missing setter makes the descriptor read-only. Writes pass
 * through TryConvertValue. Equality compares the PropertyInfo, but a descriptor built from
 * metadata lambdas never reports equality through Equals(ClrMember).
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using C1;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Metadata;

class PropertyMember : ClrMember {
    public PropertyInfo Info { get; private set; }
    public override MemberInfo Member { get { return this.Info; } }
    public override Type PropertyType {
        get {
				return Info.PropertyType;
        }
    }
    public PropertyMember(PropertyInfo property, LambdaExpression getValue, LambdaExpression setValue)
        : base(property) {
        this.Info = property;
        // The metadata getter is retyped to return object and take an object parameter before
        // compiling, so it fits Func<object, object>.
        getValueAction = (Func<object, object>)getValue.MakeReturnType(typeof(object)).MakeParameterTypes(typeof(object)).Compile();
        if (setValue != null) {
            // The setter is optional; when it is null, setValueAction stays null and IsReadOnly is
            // true.
            setValueAction = (Action<object, object>)setValue.MakeParameterTypes(typeof(object)).Compile();
        }
        fromMetadata = true;
    }

    public PropertyMember(PropertyInfo property)
        : base(property) {
        this.Info = property;
        getValueAction = property.CreatePropertyGetter();
        if (this.Info.CanWrite) {
            // A setter is created only for properties that can be written.
            setValueAction = property.CreatePropertySetter();
        }
    }

    public PropertyMember(Type type, string name)
        : this(type.GetProperty(name, ReflectionExtensions.AllInstanceMembers | BindingFlags.DeclaredOnly)) {
    }

    public override bool IsReadOnly {
        get {
            return setValueAction == null;
        }
    }
    protected override object GetValueCore(object obj) {
        return getValueAction(obj);
    }
    protected override void SetValueCore(object obj, object value) {
        setValueAction(obj, TryConvertValue(value));
    }
    Func<object, object> getValueAction;
    Action<object, object> setValueAction;
    bool fromMetadata;
    public override bool Equals(ClrMember obj) {
        PropertyMember other = obj as PropertyMember;
        // Only this instance's fromMetadata flag is checked, and the comparison uses the
        // PropertyInfo alone, ignoring the base descriptor state.
        return !fromMetadata && other != null && other.Info == this.Info;
    }
    public override int GetHashCode() {
        // Hashes the PropertyInfo alone, to match Equals.
        return this.Info.GetHashCode();
    }
}
