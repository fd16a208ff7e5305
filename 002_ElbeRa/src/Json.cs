/*
 * Converts JSON text to and from .NET objects through one shared serializer, and reads typed
 * values out of decoded dictionaries. Every accessor goes through Value, which yields null for a
 * null dictionary or a missing key. Number and Dict then throw on missing or wrong-typed values,
 * while String and Ints fall back to null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Globalization;

namespace ElbeRa
{
    // 与前端 JSON 接口通信的迷你序列化器
    public static class Json
    {
        /// <summary>
        /// Every serializer call locks on this, so callers on different threads never use the
        /// single serializer instance at the same time.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Sets the limits on JSON text length and nesting depth, which apply to both encoding and
        /// decoding.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer
        {
            MaxJsonLength = 64 * 1024 * 1024,
            RecursionLimit = 80
        };
        public static string Encode(object value) { lock (Gate) { return Serializer.Serialize(value); } }
        public static Dictionary<string, object> Object(string s) { lock (Gate) { return Serializer.Deserialize<Dictionary<string, object>>(s); } }
        public static object Decode(string s) { lock (Gate) { return Serializer.DeserializeObject(s); } }

        public static object Value(Dictionary<string, object> o, string key)
        {
            object v;
            return (o != null && o.TryGetValue(key, out v)) ? v : null;
        }
        public static string String(Dictionary<string, object> o, string key)
        {
            return Value(o, key) as string;
        }
        public static double Number(Dictionary<string, object> o, string key)
        {
            object v = Value(o, key);
            // Rejects text and booleans outright rather than letting Convert parse them, so an int
            // 3 gives 3.0 but a string "3" or true throws.
            if (v == null || v is string || v is bool) throw new Exception("参数无效：" + key);
            double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            // Rejects NaN and infinity even when the stored value is numeric.
            if (double.IsNaN(d) || double.IsInfinity(d)) throw new Exception("参数无效：" + key);
            return d;
        }
        public static Dictionary<string, object> Dict(Dictionary<string, object> o, string key)
        {
            Dictionary<string, object> v = Value(o, key) as Dictionary<string, object>;
            if (v == null) throw new Exception("参数无效：" + key);
            return v;
        }
        public static List<int> Ints(Dictionary<string, object> o, string key)
        {
            List<int> r = new List<int>();
            System.Collections.IEnumerable en = Value(o, key) as System.Collections.IEnumerable;
            // A string is excluded because it would otherwise enumerate as characters; a missing
            // or non-list value gives an empty list, not an error.
            if (en == null || en is string) return r;
            foreach (object v in en) r.Add(Convert.ToInt32(v));
            return r;
        }
    }
}
