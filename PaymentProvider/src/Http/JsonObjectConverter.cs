using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// Reads any JSON value into a JsonObject (an IDeserializable) and writes it back unchanged.
    /// </summary>
    internal class JsonObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(IDeserializable).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null rather than a wrapper; any other token, whether object, array
            // or scalar, is loaded whole.
            return reader.TokenType == JsonToken.Null ? null : new JsonObject(JToken.Load(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Written from the compact string form, so what goes out is the value as it was read.
            JToken.Parse(((IDeserializable)value).GetAsString()).WriteTo(writer);
        }
    }

    /// <summary>
    /// A JSON value kept as read, to be typed later with GetAs.
    /// </summary>
    internal class JsonObject : IDeserializable
    {
        readonly JToken m_Token;

        public JsonObject(JToken token)
        {
            m_Token = token;
        }

        public string GetAsString() => m_Token.ToString(Formatting.None);

        public T GetAs<T>(DeserializationSettings deserializationSettings = null)
        {
            // No settings means the defaults. Every mode but Ignore maps to Error, so unknown
            // members then throw.
            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = (deserializationSettings ?? new DeserializationSettings()).MissingMemberHandling == MissingMemberHandling.Ignore
                    ? Newtonsoft.Json.MissingMemberHandling.Ignore
                    : Newtonsoft.Json.MissingMemberHandling.Error
            };
            // A fresh serializer: only these settings apply, not those of the serializer that read
            // the token.
            return m_Token.ToObject<T>(JsonSerializer.Create(settings));
        }
    }
}
