/*
 * Describes one app-store transaction token attached to an order request: which store issued it,
 * the token text, and an optional type. In JSON the two nested enums serialize as their lowercase
 * EnumMember strings through StringEnumConverter, while the helper methods use the C# member
 * names. Values are fixed by the constructor, and both helpers read them in the same order: store,
 * token, type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine.Scripting;


namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// OrderRequestExternalTransactionTokensInner
    /// </summary>
    [Preserve]
    [DataContract(Name = "order_request_externalTransactionTokens_inner")]
    internal class OrderRequestExternalTransactionTokensInner
    {
        /// <summary>
        /// Store and token are required JSON fields. Type defaults to 0, which matches no
        /// TypeOptions member, and EmitDefaultValue=false then leaves it out of the JSON.
        /// </summary>
        [Preserve]
        public OrderRequestExternalTransactionTokensInner(StoreOptions store, string token, TypeOptions type = default(TypeOptions))
        {
            this.Store = store;
            this.Token = token;
            this.Type = type;
        }

        /// <summary>
        /// Defines Store
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StoreOptions
        {
            /// <summary>
            /// Enum Apple for apple
            /// </summary>
            [EnumMember(Value = "apple")]
            Apple = 1,
            /// <summary>
            /// Enum Google for google
            /// </summary>
            [EnumMember(Value = "google")]
            Google = 2
        }

        /// <summary>
        /// Gets or Sets Store
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [DataMember(Name="store", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public StoreOptions Store { get; }

        /// <summary>
        /// Gets or Sets Token
        /// </summary>
        [DataMember(Name="token", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public string Token { get; }

        /// <summary>
        /// Defines Type
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TypeOptions
        {
            /// <summary>
            /// Enum Acquisition for acquisition
            /// </summary>
            [EnumMember(Value = "acquisition")]
            Acquisition = 1,
            /// <summary>
            /// Enum Services for services
            /// </summary>
            [EnumMember(Value = "services")]
            Services = 2,
            /// <summary>
            /// Enum LinkOut for linkOut
            /// </summary>
            [EnumMember(Value = "linkOut")]
            LinkOut = 3
        }

        /// <summary>
        /// Gets or Sets Type
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [DataMember(Name="type", EmitDefaultValue=false)]
        [Preserve]
        public TypeOptions Type { get; }

        internal string SerializeAsPathParam()
        {
            string parameter = "";
            
            // Store is a value type, so it is written unconditionally; Enum.ToString() gives the
            // member name, e.g. Apple rather than apple.
            parameter += "store," + this.Store.ToString() + ",";
            
            // Only the string field can be null, and it is skipped when it is.
            if (this.Token != null)
            {
                parameter += "token," + this.Token + ",";
            }
            
            // Type is written even at its default, where a value of 0 prints as "0". Example
            // output: "store,Google,token,abc,type,LinkOut".
            parameter += "type," + this.Type.ToString();

            return parameter;
        }

        internal Dictionary<string,string> GetAsQueryParam()
        {
            var parameters = new Dictionary<string, string>();
            string storeValue = this.Store.ToString();
            // Keys are distinct literals, so Dictionary.Add cannot throw for a duplicate.
            parameters.Add("store", storeValue);
            
            if (this.Token != null)
            {
                string tokenValue = this.Token.ToString();
                parameters.Add("token", tokenValue);
            }
            // As in the string form, Type is added whether or not it was supplied.
            string typeValue = this.Type.ToString();
            parameters.Add("type", typeValue);
            return parameters;
        }
    }
}
