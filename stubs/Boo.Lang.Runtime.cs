// Stand-in for Boo.Lang.Runtime.RuntimeServices (the Boo runtime that compiled UnityScript calls): no
// registry serves it, so this plain version carries the members the scripts call.
using System;

namespace Boo.Lang.Runtime
{
    public static class RuntimeServices
    {
        public static object Coerce(object value, Type toType) =>
            value == null || toType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, toType);

        public static float UnboxSingle(object value) => Convert.ToSingle(value);

        // The language's equality: numbers by value whatever their type, else Equals.
        public static bool EqualityOperator(object lhs, object rhs)
        {
            if (lhs == null || rhs == null)
            {
                return lhs == rhs;
            }
            if (IsNumber(lhs) && IsNumber(rhs))
            {
                return Convert.ToDouble(lhs) == Convert.ToDouble(rhs);
            }
            return lhs.Equals(rhs);
        }

        private static bool IsNumber(object value) => value.GetType().IsPrimitive && !(value is bool) && !(value is char);
    }
}
