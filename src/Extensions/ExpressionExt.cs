/*
 * Helpers that turn a property lambda into the property's name and current value for the Save
 * methods, plus the property filter used by StaticINIConfigBase.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;

namespace NORDALIO.Extensions
{
    public static class ExpressionExt
    {
        // https://stackoverflow.com/questions/671968/retrieving-property-name-from-lambda-expression
        /// <summary>
        /// 获取Lambda中所包含的参数名字
        /// </summary>
        public static string GetArgName(this Expression e)
        {
            var res = "";
            // A lambda returning object wraps a value-type member in a Convert node, e.g. c =>
            // (object)c.Port, so the name is taken from its operand.
            if (e is UnaryExpression)
            {
                res = ((MemberExpression)((e as UnaryExpression).Operand)).Member.Name;
            }
            else if (e is MemberExpression)
            {
                res = (e as MemberExpression).Member.Name;
            }
            else if (e is ParameterExpression)
            {
                res = (e as ParameterExpression).Type.Name;
            }
            return res;
        }
        /// <summary>
        /// 解析属性表达式，并映射名字。 
        /// </summary>
        public static void ActionProperty<T, TProperty>(this T t, Expression<Func<T, TProperty>> expr, Action<string, object> action)
        {
            var body = expr.Body;
            var s = GetArgName(body);
            if (string.IsNullOrEmpty(s)) return;
            // With a null target the action still runs, receiving the name and null as the value.
            if (t == null) action(s, t);
            else
            {
                var ptype = t.GetType();
                var p = ptype.GetProperty(s);
                var o = p.GetValue(t);
                action.Invoke(s, o);
            }
        }

        public static bool StaticIniConfigScreenproperty(this PropertyInfo t)
        {
            // string is a class, so every reference type returns false here and every value type,
            // including enums and nullables, returns true.
            if (t.PropertyType.IsClass) return false;//类
            else if (t.PropertyType == typeof(string)) return true;//非类里面选择字符串
            return true;
        }
    }
}
