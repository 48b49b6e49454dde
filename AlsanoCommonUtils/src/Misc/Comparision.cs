/*
 * Compares two values of type T property by property and returns a Variance for each public
 * instance property whose values differ; two nulls count as equal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Alsano.CommonUtils.Misc
{
    public static class Comparision
    {
        public static List<Variance> Compare<T>(this T val1, T val2)
        {
            var variances = new List<Variance>();

            // typeof(T) is the compile-time type, so properties declared only on a subclass are
            // not compared.
            foreach (PropertyInfo f in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var v = new Variance { PropertyName = f.Name, valA = f.GetValue(val1), valB = f.GetValue(val2) };
                if (v.valA == null && v.valB == null)
                {
                    continue; // null == null
                }

                if ((v.valA == null && v.valB != null) || (v.valA != null && v.valB == null))
                {
                    variances.Add(v); // one of them is null
                }
                else if (!v.valA.Equals(v.valB))
                {
                    // Equals here is the first value's own override, so class instances without
                    // one compare by reference.
                    variances.Add(v); // neither is null, but their values are not Equal
                }
            }

            return variances;
        }
    }

    public class Variance
    {
        public string PropertyName { get; set; }
        public Object valA { get; set; }
        public Object valB { get; set; }
    }
}
