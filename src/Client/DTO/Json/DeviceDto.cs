/*
 * Binds one device entry from JSON to properties through Newtonsoft.Json. Timestamps such as
 * registration_time and registration_expires_time stay strings with no parsing here. Expires is
 * the only numeric field.
 */
using Newtonsoft.Json;

namespace Device.NetSapiens.Client.DTO.Json
{
    public class DeviceDto
    {
        [JsonProperty("subscriber_name")]
        public string SubscriberName { get; set; }

        [JsonProperty("aor")]
        public string Aor { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("user_agent")]
        public string UserAgent { get; set; }

        [JsonProperty("received_from")]
        public string ReceivedFrom { get; set; }

        [JsonProperty("contact")]
        public string Contact { get; set; }

        [JsonProperty("registration_time")]
        public string RegistrationTime { get; set; }

        [JsonProperty("subscriber_domain")]
        public string SubscriberDomain { get; set; }

        [JsonProperty("authentication_key")]
        public string AuthenticationKey { get; set; }

        [JsonProperty("call_processing_rule")]
        public string CallProcessingRule { get; set; }

        [JsonProperty("registration_expires_time")]
        public string RegistrationExpiresTime { get; set; }

        /// <summary>
        /// Because this is a non-nullable long, an absent key reads as 0 and a JSON null makes
        /// Newtonsoft.Json throw. A quoted number string is still converted.
        /// </summary>
        [JsonProperty("expires")]
        public long Expires { get; set; }

        [JsonProperty("callid_emgr")]
        public string CallidEmgr { get; set; }

        [JsonProperty("hostname")]
        public string Hostname { get; set; }

        [JsonProperty("sub_fullname")]
        public string SubFullname { get; set; }

        [JsonProperty("sub_login")]
        public string SubLogin { get; set; }

        [JsonProperty("aor_user")]
        public string AorUser { get; set; }

        [JsonProperty("sub_scope")]
        public string SubScope { get; set; }

        /// <summary>
        /// Held as plain text, so a JSON object under this key fails to deserialize.
        /// </summary>
        [JsonProperty("ndperror")]
        public string Ndperror { get; set; }
    }
}
