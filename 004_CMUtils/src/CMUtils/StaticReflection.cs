using System;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace CMUtils
{
    /// <summary>
    /// Member names taken from lambdas, so a rename is checked by the compiler, and members read,
    /// written, copied and compared by name.
    /// </summary>
    public static class StaticReflection
    {
        /// <summary>
        /// Returns the name of the member the expression reads, for example "ShowGrid" for
        /// p => p.ShowGrid. The instance only fixes T, so it can be called on one:
        /// this.GetMemberName(v => v.FontFamily).
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="instance"></param>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static string GetMemberName<T>(this T instance, Expression<Func<T, object>> expression)
        {
            return GetMemberName(expression);
        }

        /// <summary>
        /// Returns the name of the member the expression reads.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static string GetMemberName<T>(Expression<Func<T, object>> expression)
        {
            return MemberName(expression);
        }

        /// <summary>
        /// Returns the name of the member the expression reads, for example "GraphView" for
        /// () => GraphView.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static string GetMemberName<T>(Expression<Func<T>> expression)
        {
            return MemberName(expression);
        }

        private static string MemberName(LambdaExpression expression)
        {
            Expression body = expression.Body;
            // A value-typed member is boxed to object, which wraps it in a Convert node.
            if (body is UnaryExpression unary)
                body = unary.Operand;
            if (body is MemberExpression member)
                return member.Member.Name;
            if (body is MethodCallExpression call)
                return call.Method.Name;
            throw new ArgumentException("The expression does not read a member", nameof(expression));
        }

        /// <summary>
        /// Returns the value of the public property or field with that name.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="memberName"></param>
        /// <returns></returns>
        public static object GetValue(object obj, string memberName)
        {
            Type type = obj.GetType();
            PropertyInfo property = type.GetProperty(memberName);
            if (property != null)
                return property.GetValue(obj, null);
            FieldInfo field = type.GetField(memberName);
            if (field != null)
                return field.GetValue(obj);
            throw new MissingMemberException(type.Name, memberName);
        }

        /// <summary>
        /// Sets the public property or field with that name.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="memberName"></param>
        /// <param name="value"></param>
        public static void SetValue(object obj, string memberName, object value)
        {
            Type type = obj.GetType();
            PropertyInfo property = type.GetProperty(memberName);
            if (property != null)
            {
                property.SetValue(obj, value, null);
                return;
            }
            FieldInfo field = type.GetField(memberName);
            if (field != null)
            {
                field.SetValue(obj, value);
                return;
            }
            throw new MissingMemberException(type.Name, memberName);
        }

        /// <summary>
        /// Copies the named property from source to target when both have it and the target's is
        /// writable; a view model's change is passed on to its model this way. Anything else is
        /// left alone.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="source"></param>
        /// <param name="propertyName"></param>
        public static void CopyProperty(this object target, object source, string propertyName)
        {
            if (target == null || source == null || string.IsNullOrEmpty(propertyName))
                return;
            PropertyInfo from = source.GetType().GetProperty(propertyName);
            PropertyInfo to = target.GetType().GetProperty(propertyName);
            if (from == null || to == null || !from.CanRead || !to.CanWrite)
                return;
            if (!to.PropertyType.IsAssignableFrom(from.PropertyType))
                return;
            to.SetValue(target, from.GetValue(source, null), null);
        }

        /// <summary>
        /// Returns true when every public field and readable property of the two objects is
        /// equal, leaving out the named members. Collections are compared item by item.
        /// </summary>
        /// <param name="obj1"></param>
        /// <param name="obj2"></param>
        /// <param name="excludedMembers"></param>
        /// <returns></returns>
        public static bool IsEqual(object obj1, object obj2, params string[] excludedMembers)
        {
            if (ReferenceEquals(obj1, obj2))
                return true;
            if (obj1 == null || obj2 == null || obj1.GetType() != obj2.GetType())
                return false;
            Type type = obj1.GetType();
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!excludedMembers.Contains(field.Name) && !ValuesEqual(field.GetValue(obj1), field.GetValue(obj2)))
                    return false;
            }
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || excludedMembers.Contains(property.Name))
                    continue;
                if (!ValuesEqual(property.GetValue(obj1, null), property.GetValue(obj2, null)))
                    return false;
            }
            return true;
        }

        private static bool ValuesEqual(object value1, object value2)
        {
            if (value1 is IEnumerable list1 && value2 is IEnumerable list2 && !(value1 is string))
                return list1.Cast<object>().SequenceEqual(list2.Cast<object>());
            return Equals(value1, value2);
        }
    }
}
