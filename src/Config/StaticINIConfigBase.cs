/*
 * Config base that loads itself from the INI file as soon as it is constructed. It also offers
 * Save helpers that update one property, picked by a lambda such as c => c.Port, and write it to
 * the section at once.
 */
using System;
using System.Linq.Expressions;
using NORDALIO.Extensions;

namespace NORDALIO.Config
{
    public abstract class StaticINIConfigBase : INIConfigBase
    {
        public StaticINIConfigBase()
        {
            // Runs after the base constructor has opened Entity. Derived property initializers
            // have already run, so their values are the defaults written for missing keys; values
            // set in a derived constructor body are not yet in place.
            this.Read();
        }
        public StaticINIConfigBase(string path) :base(path)
        {
            this.Read();
        }
        public static void Save<T, Tproperty>(T t, Expression<Func<T, Tproperty>> expr, Tproperty newValue) where T : INIConfigBase
        {
            t.ActionProperty(expr, (s, o) =>
            {
                if (o == null || !o.Equals(newValue)) typeof(T).GetProperty(s).SetValue(t, newValue);
                t.Entity.WriteValue(t.Section, s, newValue);
            });
        }
        public static void Save<T, Tproperty>(T t, Expression<Func<T, Tproperty>> expr) where T : INIConfigBase
        {
            t.ActionProperty(expr, (s, o) =>
            {
                t.Entity.WriteValue(t.Section, s, o);
            });
        }
        public void Save<Tproperty>(Expression<Func<INIConfigBase, Tproperty>> expr, Tproperty newValue)
        {
            this.ActionProperty(expr, (s, o) =>
            {
                if (o == null || !o.Equals(newValue)) GetType().GetProperty(s).SetValue(this, newValue);
                Entity.WriteValue(Section, s, newValue);
            });
        }
        public  void Save<Tproperty>(Expression<Func<INIConfigBase, Tproperty>> expr)
        {
            this.ActionProperty(expr, (s, o) =>
            {
                Entity.WriteValue(Section, s, o);
            });
        }

        /// <summary>
        /// Unlike the base rule, static value-type properties are kept too.
        /// </summary>
        protected override bool SkipProperty(System.Reflection.PropertyInfo t)
            => t.StaticIniConfigScreenproperty();
    }
}
