using Newtonsoft.Json;
using UnityEngine.Scripting;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// Internal interface of deserializables that can get themselves deserialized into
    /// an object of a generic type - <see cref="GetAs{T}(DeserializationSettings)" />
    /// </summary>
    [Preserve]
    [JsonConverter(typeof(JsonObjectConverter))]
    interface IDeserializable
    {
        /// <summary>
        /// Retrieve the deserializable as a string.
        /// </summary>
        /// <returns>The raw contents of the JSON object.</returns>
        string GetAsString();

        /// <summary>
        /// Deserialize the deserializable as an object of type T.
        /// </summary>
        /// <returns>The contents of this deserializable typed as the type T.</returns>
        T GetAs<T>(DeserializationSettings deserializationSettings = null);
    }
}
