// Stand-in for the ProRender framework's data classes (LANLETRA.ProRender.Framework.Data): the value equality they share.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Data compared by value: two objects of the same type are equal when all their fields are equal,
    /// sequences (lists, arrays) element by element and nested data by its own Equals.
    /// </summary>
    public abstract class ValueData
    {
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            return Fields(GetType()).All(f => ValuesEqual(f.GetValue(this), f.GetValue(obj)));
        }

        public override int GetHashCode()
        {
            var hash = 17;
            foreach (var field in Fields(GetType()))
            {
                hash = unchecked(hash * 31 + HashOf(field.GetValue(this)));
            }
            return hash;
        }

        /// <summary>A field-by-field copy; lists and nested data are shared, so callers copy those they change.</summary>
        protected static T Clone<T>(T data) where T : ValueData
        {
            return data == null ? null : (T)((ValueData)data).MemberwiseClone();
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != typeof(ValueData); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return field;
                }
            }
        }

        private static bool ValuesEqual(object a, object b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            // Typed fast paths for image pixels, which may be large.
            if (a is float[] && b is float[])
            {
                return ((float[])a).SequenceEqual((float[])b);
            }

            if (a is byte[] && b is byte[])
            {
                return ((byte[])a).SequenceEqual((byte[])b);
            }

            if (a is IEnumerable && b is IEnumerable && !(a is string))
            {
                return SequencesEqual((IEnumerable)a, (IEnumerable)b);
            }

            return a.Equals(b);
        }

        private static bool SequencesEqual(IEnumerable a, IEnumerable b)
        {
            var ea = a.GetEnumerator();
            var eb = b.GetEnumerator();
            while (true)
            {
                var hasA = ea.MoveNext();
                var hasB = eb.MoveNext();
                if (hasA != hasB)
                {
                    return false;
                }

                if (!hasA)
                {
                    return true;
                }

                if (!ValuesEqual(ea.Current, eb.Current))
                {
                    return false;
                }
            }
        }

        // Sequences hash by their length only, which equal sequences share.
        private static int HashOf(object value)
        {
            if (value == null)
            {
                return 0;
            }

            if (value is IEnumerable && !(value is string))
            {
                var collection = value as ICollection;
                return collection != null ? collection.Count : ((IEnumerable)value).Cast<object>().Count();
            }

            return value.GetHashCode();
        }
    }
}
