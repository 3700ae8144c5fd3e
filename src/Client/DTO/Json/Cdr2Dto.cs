/*
 * Binds one JSON record to properties through Newtonsoft.Json, mapping each property by its
 * JsonProperty key with no conversion of its own.
 */
using Newtonsoft.Json;

namespace Device.NetSapiens.Client.DTO.Json
{
    public class Cdr2Dto
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }
        [JsonProperty("domain")]
        public string Domain { get; set; }
        [JsonProperty("cdr_id")]
        public string CdrId { get; set; }
        [JsonProperty("type")]
        public int Type { get; set; }
        [JsonProperty("time_start")]
        public long TimeStart { get; set; }
        /// <summary>
        /// Nullable, so a JSON null leaves null here, whereas a null for a plain long such as
        /// time_start makes Newtonsoft.Json throw.
        /// </summary>
        [JsonProperty("time_answer")]
        public long? TimeAnswer { get; set; }
        [JsonProperty("time_release")]
        public long? TimeRelease { get; set; }
        [JsonProperty("duration")]
        public long Duration { get; set; }
        [JsonProperty("orig_to_uri")]
        public string OrigToUri { get; set; }
        [JsonProperty("number")]
        public string Number { get; set; }
        /// <summary>
        /// Typed as object, so a string or number arrives as that primitive, and a JSON object or
        /// array arrives as a JObject or JArray.
        /// </summary>
        [JsonProperty("name")]
        public object Name { get; set; }
        [JsonProperty("onnet")]
        public long Onnet { get; set; }
        [JsonProperty("hide")]
        public long Hide { get; set; }
        [JsonProperty("tag")]
        public string Tag { get; set; }
    }
}
