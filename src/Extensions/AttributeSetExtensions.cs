/*
 * Adds typed read access to an AttributeSet's key-to-entry dictionary. Every getter goes through
 * GetEntry, which yields null for a missing key. Each getter then casts the stored value or
 * returns a fixed default: 0, false, origin, white, identity or null.
 */
using System;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Raytrace.Data;

namespace LANLETRA.ProRender.Visualize.Extensions
{
    public static class AttributeSetExtensions
    {
        /// <summary>
        /// Checks key presence only; an entry stored with a null value still counts as present.
        /// </summary>
        public static bool HasEntry(this AttributeSet attributeSet, string key)
        {
            return attributeSet.Attributes.ContainsKey(key);
        }

        public static int GetInt(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            // Unboxing demands the exact stored type, so a boxed long or float under this key
            // throws InvalidCastException instead of converting.
            return entry != null ? (int)entry.Value : 0;
        }

        public static uint GetUInt(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            return entry != null ? (uint)entry.Value : 0;
        }

        public static float GetFloat(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            return entry != null ? (float)entry.Value : 0.0f;
        }

        public static Float3 GetFloat3(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            return entry != null ? (Float3)entry.Value : Float3.Origin;
        }

        public static bool GetBool(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            // Convert.ToBoolean accepts non-bool values too, such as numbers, where nonzero is
            // true, and the strings "True" and "False".
            return entry != null ? Convert.ToBoolean(entry.Value) : false;
        }

        public static Color3F GetColor3F(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            return entry != null ? (Color3F)entry.Value : Color3F.White;
        }

        public static Color4F GetColor4F(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            return entry != null ? (Color4F)entry.Value : Color4F.White;
        }

        public static Matrix44 GetMatrix44(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            return entry != null ? (Matrix44)entry.Value : Matrix44.Identity;
        }

        public static string GetString(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            // A missing key gives null, whereas the numeric getters give zero.
            if (entry == null)
            {
                return null;
            }

            // A Ref value is resolved to its Reference string before any plain string is tried.
            var reference = entry.Value as Ref;

            if (reference != null)
            {
                return reference.Reference;
            }

            // The as cast returns null for any value that is neither a Ref nor a string.
            return entry.Value as string;
        }

        public static string[] GetStringArray(this AttributeSet attributeSet, string key)
        {
            var entry = attributeSet.GetEntry(key);

            // The as cast returns null when the stored value is not a string array.
            return entry != null ? (entry.Value as string[]) : null;
        }

        public static AttributeEntry GetEntry(this AttributeSet attributeSet, string key)
        {
            AttributeEntry attributeEntry = null;

            // On a missing key, TryGetValue leaves attributeEntry null, which every getter treats
            // as absent.
            attributeSet.Attributes.TryGetValue(key, out attributeEntry);

            return attributeEntry;
        }
    }
}
