/*
 * Holds a read-only Json.NET converter that accepts either a single JSON value or an array
 * wherever a List<T> is expected.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace GarmeTor
{
    public class JsonUtils
    {
        /// <summary>
        /// Reads a JSON value that may be either a single item or an array into a list.
        /// </summary>
        public class SingleOrArrayConverter<T> : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(List<T>);
            }

            /// <summary>
            /// Loads the whole token first so its kind can be checked. An array maps straight to
            /// List&lt;T&gt;, and anything else becomes a one-element list, so for List&lt;int&gt;
            /// the input 5 reads as [5].
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                if (token.Type == JTokenType.Array)
                {
                    return token.ToObject<List<T>>();
                }
                return new List<T> { token.ToObject<T>() };
            }

            /// <summary>
            /// Because CanWrite is false, Json.NET falls back to its default serialization when
            /// writing and does not call WriteJson.
            /// </summary>
            public override bool CanWrite
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
