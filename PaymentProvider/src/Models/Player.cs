using UnityEngine.Scripting;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// Object representing the player&#39;s information from Authentication, includes player&#39;s identity. 
    /// </summary>
    [Preserve]
    [DataContract(Name = "player")]
    internal class Player
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Player" /> class.
        /// </summary>
        /// <param name="locale">The locale of the user&#39;s device/platform (required).</param>
        /// <param name="identity">identity (required).</param>
        /// <param name="playerId">The player ID generated during Authentication.</param>
        /// <param name="displayName">The player&#39;s display name, optional..</param>
        [Preserve]
        public Player(string locale, PlayerIdentity identity, string playerId = default(string), string displayName = default(string))
        {
            // locale and identity come first in the signature because they have no default.
            // playerId and displayName may be omitted and then stay null.
            this.PlayerId = playerId;
            this.DisplayName = displayName;
            this.Locale = locale;
            this.Identity = identity;
        }

        /// <summary>
        /// The player ID generated during Authentication
        /// </summary>
        /// <value>The player ID generated during Authentication</value>
        [Preserve]
        [DataMember(Name = "playerId", EmitDefaultValue = false)]
        public string PlayerId { get; }

        /// <summary>
        /// The player&#39;s display name, optional.
        /// </summary>
        /// <value>The player&#39;s display name, optional.</value>
        [Preserve]
        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; }

        /// <summary>
        /// The locale of the user&#39;s device/platform
        /// </summary>
        /// <value>The locale of the user&#39;s device/platform</value>
        [Preserve]
        [DataMember(Name = "locale", IsRequired = true, EmitDefaultValue = true)]
        public string Locale { get; }

        /// <summary>
        /// Gets Identity
        /// </summary>
        [Preserve]
        [DataMember(Name = "identity", IsRequired = true, EmitDefaultValue = true)]
        public PlayerIdentity Identity { get; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        internal string SerializeAsPathParam()
        {
            // Pairs are written in declaration order, and Identity is last with no trailing comma.
            // A null field is skipped, so a missing identity leaves the output ending in a comma
            // after the locale pair.
            var output = string.Empty;
            if (PlayerId != null)
            {
                output += $"playerId,{PlayerId},";
            }
            if (DisplayName != null)
            {
                output += $"displayName,{DisplayName},";
            }
            if (Locale != null)
            {
                output += $"locale,{Locale},";
            }
            if (Identity != null)
            {
                output += $"identity,{Identity}";
            }

            return output;
        }

        internal Dictionary<string, string> GetAsQueryParam()
        {
            // Only the three string fields become keys, and Identity gets no entry in this map. A
            // null field adds no key.
            var queryParams = new Dictionary<string, string>();
            if (PlayerId != null)
            {
                var value = PlayerId.ToString();
                queryParams.Add("playerId", value);
            }
            if (DisplayName != null)
            {
                var value = DisplayName.ToString();
                queryParams.Add("displayName", value);
            }
            // Locale is required in the JSON contract but is null-checked here, so a null locale
            // drops the key instead of throwing.
            if (Locale != null)
            {
                var value = Locale.ToString();
                queryParams.Add("locale", value);
            }

            return queryParams;
        }
    }
}
