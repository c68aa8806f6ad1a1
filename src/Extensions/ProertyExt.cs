/*
 * Converts an INI string into a property's type and assigns it by reflection. A value that fails
 * to parse leaves the property unchanged. Property types not matched here, such as long or
 * decimal, are never set.
 */
using System;

namespace NORDALIO.Extensions
{
    public static class ProertyExt
    {
        public static void SetValueAuto(this System.Reflection.PropertyInfo t, object obj, string v)
        {
            if (t.PropertyType == typeof(string))
            {
                t.SetValue(obj, v);
            }
            else if (t.PropertyType == typeof(bool))
            {
                bool res;
                // Accepts true or false in any letter case, then 0 or 1; other numbers, e.g. "2",
                // change nothing.
                if (bool.TryParse(v, out res)) t.SetValue(obj, res);
                else
                {
                    int r2;
                    if (int.TryParse(v, out r2))
                    {
                        if (r2 == 0) t.SetValue(obj, false);
                        else if (r2 == 1) t.SetValue(obj, true);
                    }
                }
            }
            else if (t.PropertyType == typeof(double))
            {
                double res;
                // TryParse uses the current culture, so the accepted decimal separator depends on
                // the machine's regional settings.
                if (double.TryParse(v, out res)) t.SetValue(obj, res);
            }
            else if (t.PropertyType == typeof(int))
            {
                int res;
                if (int.TryParse(v, out res)) t.SetValue(obj, res);
            }
            else if (t.PropertyType == typeof(bool?))
            {
                // A blank or whitespace-only value clears the nullable property.
                if (string.IsNullOrWhiteSpace(v)) t.SetValue(obj, null);
                else
                {
                    bool res;
                    if (bool.TryParse(v, out res)) t.SetValue(obj, res);
                    else
                    {
                        int r2;
                        if (int.TryParse(v, out r2))
                        {
                            if (r2 == 0) t.SetValue(obj, false);
                            else if (r2 == 1) t.SetValue(obj, true);
                        }
                    }
                }
            }
            else if (t.PropertyType == typeof(float))
            {
                float res;
                if (float.TryParse(v, out res)) t.SetValue(obj, res);
            }
            else if (t.PropertyType == typeof(byte))
            {
                byte res;
                if (byte.TryParse(v, out res)) t.SetValue(obj, res);
            }
            else if (t.PropertyType.IsEnum)
            {
                try
                {
                    // Matches enum names ignoring case and also accepts numeric strings; a parse
                    // failure is swallowed and the property keeps its value.
                    t.SetValue(obj, Enum.Parse(t.PropertyType, v, true));
                }
                catch (Exception) { }
            }

        }
    }
}
