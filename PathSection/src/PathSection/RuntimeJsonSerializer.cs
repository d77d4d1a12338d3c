/*
 * Wraps Newtonsoft.Json with fixed settings and a length cap counted in characters. The settings
 * use the invariant culture and a depth limit, turn off date parsing and type names, and ignore
 * metadata properties. Serialize writes the JSON, checks its length and reads it back through a
 * depth-limited reader. Deserialize runs the same length check before parsing.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace PathSection
{
    internal sealed class RuntimeJsonSerializer
    {
        /// <summary>
        /// The cap counts string characters: 2 * 1024 * 1024 = 2,097,152.
        /// </summary>
        public int MaxJsonLength { get; set; } = 2 * 1024 * 1024;
        public int RecursionLimit { get; set; } = 100;

        private JsonSerializerSettings Settings() => new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            MaxDepth = RecursionLimit,
            DateParseHandling = DateParseHandling.None,
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            CheckAdditionalContent = true
        };

        public string Serialize(object value)
        {
            string json = JsonConvert.SerializeObject(value, Settings());
            CheckLength(json);
            using (JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(json)))
            {
                reader.MaxDepth = RecursionLimit;
                reader.DateParseHandling = DateParseHandling.None;
                // The loop only walks the text, so that the reader's MaxDepth refuses output
                // nested deeper than RecursionLimit before it is returned.
                while (reader.Read())
                {
                }
            }
            return json;
        }

        public T Deserialize<T>(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            CheckLength(json);
            // The settings enforce the same depth limit and refuse extra content after the root
            // value.
            return JsonConvert.DeserializeObject<T>(json, Settings());
        }

        private void CheckLength(string json)
        {
            if (json.Length > MaxJsonLength) throw new InvalidOperationException("本次数据过多，请拆分后重试。");
        }
    }
}
