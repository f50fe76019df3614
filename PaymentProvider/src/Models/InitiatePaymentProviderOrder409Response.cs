using UnityEngine.Scripting;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// Body of a 409 when initiating an order: one of the listed problem bodies. The only one is
    /// PurchaseLimitReachedErrorResponse; Value holds it and Type names it.
    /// </summary>
    [Preserve]
    [JsonConverter(typeof(InitiatePaymentProviderOrder409ResponseJsonConverter))]
    internal class InitiatePaymentProviderOrder409Response : IOneOf
    {
        [Preserve]
        public InitiatePaymentProviderOrder409Response(PurchaseLimitReachedErrorResponse value)
        {
            this.Value = value;
            this.Type = typeof(PurchaseLimitReachedErrorResponse);
        }

        public Type Type { get; }

        public object Value { get; }

        public PurchaseLimitReachedErrorResponse AsPurchaseLimitReachedErrorResponse() => (PurchaseLimitReachedErrorResponse)Value;
    }

    /// <summary>
    /// Reads the 409 body as its one alternative (its required keys must be present) and writes
    /// back the alternative held.
    /// </summary>
    internal class InitiatePaymentProviderOrder409ResponseJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(InitiatePaymentProviderOrder409Response);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            return new InitiatePaymentProviderOrder409Response(JToken.Load(reader).ToObject<PurchaseLimitReachedErrorResponse>(serializer));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, ((IOneOf)value).Value);
        }
    }
}
