using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace RemoteWorkspace
{
    public static class Json
    {
        public static Dictionary<string, object> Parse(string text)
        {
            return NewSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        // values may be null (no settings file); a missing or null value gives fallback.
        public static string String(Dictionary<string, object> values, string key, string fallback)
        {
            object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null) return fallback;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static string Serialize(object value)
        {
            return NewSerializer().Serialize(value);
        }

        private static JavaScriptSerializer NewSerializer()
        {
            // The default limit (about 2 MB of text) would refuse a long task output.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }
    }
}
