// Stand-in for UnityScript.Lang (the UnityScript runtime's Array and UnityRuntimeServices): no registry
// serves it, so this plain version carries the members the scripts call.
using System;
using System.Collections;

namespace UnityScript.Lang
{
    public class Array : ArrayList
    {
        public int length => Count;

        public void Push(object value)
        {
            Add(value);
        }

        public void clear()
        {
            Clear();
        }

        public System.Array ToBuiltin(Type type) => ToArray(type);
    }

    public static class UnityRuntimeServices
    {
        public static IEnumerator GetEnumerator(object obj) => ((IEnumerable)obj).GetEnumerator();

        // Writes a loop's item back into a collection of values; references need nothing.
        public static void Update(IEnumerator e, object newValue)
        {
        }
    }
}
