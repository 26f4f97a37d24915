/*
 * Exposes a reflected field or property as a property descriptor. The name comes from a
 * PropertyDescriptorAttribute on the member when that attribute gives a non-empty Name; otherwise
 * the member's own name is used. All of the member's attributes go to the base descriptor.
 * Subclasses supply Member and the value accessors. From Member this class derives the component
 * type, public visibility, an access lambda and identity, and TryConvertValue prepares values that
 * subclass setters store.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;
namespace C1.LiveLinq.Metadata {
    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class ClrMember : PropertyDescriptorBase, IExpressionProvider {
        public override Type ComponentType {
            get { return Member.DeclaringType; }
        }

        public abstract MemberInfo Member { get; }

        /// <summary>
        /// Example: a member Total marked with the attribute and Name "Sum" is exposed as "Sum". If
        /// the attribute is absent, or its Name is null or empty, the name is "Total".
        /// </summary>
        private static string GetMemberInfoName(MemberInfo member) {
            PropertyDescriptorAttribute attrib = (PropertyDescriptorAttribute)Attribute.GetCustomAttribute(member, typeof(PropertyDescriptorAttribute));
            if (attrib != null && !String.IsNullOrEmpty(attrib.Name))
                return attrib.Name;
            return member.Name;
        }
        protected ClrMember(MemberInfo member)
            : base(GetMemberInfoName(member), Attribute.GetCustomAttributes(member)) {
        }

        /// <summary>
        /// Converts a member reference into expression of the source item.
        /// </summary>
        /// <returns></returns>
        public LambdaExpression AsExpression() {
            // The parameter is typed as the declaring type, so the result is a one-parameter
            // lambda of the form x => x.Member that callers can compose into query expressions.
            ParameterExpression prm = Expression.Parameter(ComponentType, "x"); // 创建表达式
            return Expression.Lambda(
                    Expression.MakeMemberAccess(prm, Member), prm
                );
        }

        public override bool IsPublic {
            get {
                return Member.GetAccessModifier() == AccessModifier.Public;
            }
        }

        public virtual bool Equals(ClrMember obj) {
            if (obj == null) return false;
            if (ReferenceEquals(this,obj)) return true;
            // Two members are equal only when the base descriptor comparison succeeds and both
            // wrap the same MemberInfo.
            return base.Equals(obj)
                && object.Equals(obj.Member, Member);
        }

        public override bool Equals(object obj) {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            return Equals(obj as ClrMember);
        }

        public override int GetHashCode() {
            // Folds the base hash with the member's hash, so members equal under Equals hash
            // alike.
            return base.GetHashCode() * 397 ^ Member.GetHashCode();
        }

        /// <summary>
        /// Tries to convert the given value so that it can be stored safely in the property descriptor.
        /// </summary>
        protected object TryConvertValue(object value) {
            // Valid values are returned unchanged. An IConvertible value is converted to
            // PropertyType with the current culture, and ChangeType throws if it cannot convert. A
            // null for a value-type property becomes that type's default. Any other invalid value,
            // including null for a reference type, is returned as is.
            if (!PropertyType.IsValidValue(value)) {
                if (value is IConvertible) {
                    value = Convert.ChangeType(value, PropertyType, System.Globalization.CultureInfo.CurrentCulture);
                } else if (value == null) {
                    if (PropertyType.IsValueType) {
                        value = PropertyType.GetDefaultValue();
                    }
                }
            }
            return value;
        }
    }
}
