using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace VoiceChangerNative {
    /// <summary>
    /// JSON through JavaScriptSerializer: objects read back as Dictionary&lt;string, object&gt; and
    /// arrays as object[].
    /// </summary>
    public static class Json {
        // Parsing runs on reader threads too, so every call gets its own serializer.
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        /// <summary>
        /// Returns null for malformed text or any value other than an object; never throws.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string text) {
            try { return Serializer().DeserializeObject(text) as Dictionary<string, object>; } catch (Exception) { return null; }
        }

        public static string Serialize(object value) { return Serializer().Serialize(value); }

        /// <summary>
        /// A JSON string literal, quotes included.
        /// </summary>
        public static string Quote(string value) { return Serializer().Serialize(value ?? ""); }
    }
}
