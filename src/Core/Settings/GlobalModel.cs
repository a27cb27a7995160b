/*
 * Process-wide key/value store: Set overwrites any earlier value for a key, and Get casts it back
 * or gives default when the key is missing.
 */
using System.Collections.Generic;

namespace org.ElvoMex.Core.Settings
{
    public static class GlobalModel
    {
        private static readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static void Set(string key, object value)
        {
            _values[key] = value;
        }

        public static T Get<T>(string key)
        {
            // A stored value of another type makes the cast throw InvalidCastException.
            return _values.TryGetValue(key, out object value) ? (T)value : default(T);
        }
    }
}
