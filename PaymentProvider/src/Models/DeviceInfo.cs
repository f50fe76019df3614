using UnityEngine.Scripting;
using System.Runtime.Serialization;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// Optional information about the player's device, sent with an order or a link-out session.
    /// </summary>
    [Preserve]
    [DataContract(Name = "device-info")]
    internal class DeviceInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInfo" /> class.
        /// </summary>
        /// <param name="platform">The runtime platform, such as "Android".</param>
        /// <param name="osVersion">The operating system and its version.</param>
        [Preserve]
        public DeviceInfo(string platform = default(string), string osVersion = default(string))
        {
            this.Platform = platform;
            this.OsVersion = osVersion;
        }

        [Preserve]
        [DataMember(Name = "platform", EmitDefaultValue = false)]
        public string Platform { get; }

        [Preserve]
        [DataMember(Name = "osVersion", EmitDefaultValue = false)]
        public string OsVersion { get; }

        public override string ToString() => $"platform,{Platform},osVersion,{OsVersion}";
    }
}
