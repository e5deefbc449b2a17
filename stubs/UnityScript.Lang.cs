// Stand-in for UnityScript.Lang (the UnityScript runtime's Array): no registry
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
}
