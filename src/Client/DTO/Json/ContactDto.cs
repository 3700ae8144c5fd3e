/*
 * Binds a contact's JSON fields to string properties through Newtonsoft.Json, so phone numbers,
 * tags and presence stay unparsed text. Object and action travel alongside the contact data as
 * ordinary fields.
 */
using Newtonsoft.Json;

namespace Device.NetSapiens.Client.DTO.Json
{
    public class ContactDto
    {
        [JsonProperty("object")]
        public string Object { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }

        [JsonProperty("home_phone")]
        public string HomePhone { get; set; }

        [JsonProperty("cell_phone")]
        public string CellPhone { get; set; }

        [JsonProperty("work_phone")]
        public string WorkPhone { get; set; }

        [JsonProperty("format")]
        public string Format { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }

        /// <summary>
        /// Bound as one string, so a JSON array under this key fails to deserialize.
        /// </summary>
        [JsonProperty("tags")]
        public string Tags { get; set; }    

        [JsonProperty("contact_id")]
        public string ContactId { get; set; }

        [JsonProperty("presence")]
        public string Presence { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }

        [JsonProperty("site")]
        public string Site { get; set; }

        /// <summary>
        /// This is the only property marked to skip nulls: when serializing, a null Message is left
        /// out of the JSON, while the other null properties are written as null under default
        /// settings.
        /// </summary>
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }

        [JsonProperty("fax")]
        public string Fax { get; set; }
    }
}
