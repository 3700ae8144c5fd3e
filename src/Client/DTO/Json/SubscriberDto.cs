/*
 * Holds one subscriber record read from or written to JSON with Newtonsoft.Json. Each public
 * property is bound by its JsonProperty attribute to a snake_case key, and the class has no logic,
 * validation or defaults of its own. Keys missing from the input leave strings null and numbers
 * zero. With default serializer settings, keys in the input that match no property are ignored.
 */
using Newtonsoft.Json;

namespace Device.NetSapiens.Client.DTO.Json
{
    public class SubscriberDto
    {

        /// <summary>
        /// The attribute name, not the C# property name, is the key used for reading and writing. A
        /// property can be renamed without changing the JSON, but editing an attribute string
        /// changes the key that is read and written.
        /// </summary>
        [JsonProperty("dir")]
        public string Dir { get; set; }
        [JsonProperty("user")]
        public string User { get; set; }
        [JsonProperty("domain")]
        public string Domain { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        /// <summary>
        /// Flag-like fields such as this one are plain strings, so the text is kept as given and
        /// nothing here turns it into a bool.
        /// </summary>
        [JsonProperty("vmail_provisioned")]
        public string VmailProvisioned { get; set; }
        [JsonProperty("accept")]
        public string Accept { get; set; }
        [JsonProperty("reject")]
        public string Reject { get; set; }
        [JsonProperty("screen")]
        public string Screen { get; set; }
        [JsonProperty("first_name")]
        public string FirstName { get; set; }
        [JsonProperty("last_name")]
        public string LastName { get; set; }
        [JsonProperty("group")]
        public string Group { get; set; }
        [JsonProperty("site")]
        public string Site { get; set; }
        [JsonProperty("subscriber_login")]
        public string SubscriberLogin { get; set; }
        [JsonProperty("subscriber_pin")]
        public string SubscriberPin { get; set; }
        [JsonProperty("language")]
        public string Language { get; set; }
        /// <summary>
        /// Numeric fields are long rather than string. A JSON number or numeric string fills them,
        /// but a non-numeric value or a null makes deserialization throw instead of storing the
        /// text.
        /// </summary>
        [JsonProperty("data_limit")]
        public long DataLimit { get; set; }
        [JsonProperty("call_limit")]
        public long CallLimit { get; set; }
        [JsonProperty("time_zone")]
        public string TimeZone { get; set; }
        [JsonProperty("dir_anc")]
        public string DirAnc { get; set; }
        [JsonProperty("directory_order")]
        public long DirectoryOrder { get; set; }
        [JsonProperty("vmail_greeting")]
        public string VmailGreeting { get; set; }
        [JsonProperty("vmail_enabled")]
        public string VmailEnabled { get; set; }
        [JsonProperty("rej_anony")]
        public string RejAnony { get; set; }
        [JsonProperty("vmail_annc_time")]
        public string VmailAnncTime { get; set; }
        [JsonProperty("vmail_annc_cid")]
        public string VmailAnncCid { get; set; }
        [JsonProperty("vmail_sort_lifo")]
        public string VmailSortLifo { get; set; }
        [JsonProperty("vmail_fwd_to")]
        public string VmailFwdTo { get; set; }
        [JsonProperty("vmail_notify")]
        public string VmailNotify { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("ntfy_missed_call")]
        public string NtfyMissedCall { get; set; }
        [JsonProperty("ntfy_data_limit")]
        public string NtfyDataLimit { get; set; }
        [JsonProperty("dial_plan")]
        public string DialPlan { get; set; }
        [JsonProperty("dial_policy")]
        public string DialPolicy { get; set; }
        [JsonProperty("callid_nmbr")]
        public string CallidNmbr { get; set; }
        [JsonProperty("callid_name")]
        public string CallidName { get; set; }
        [JsonProperty("callid_emgr")]
        public string CallidEmgr { get; set; }
        [JsonProperty("area_code")]
        public string AreaCode { get; set; }
        [JsonProperty("presence")]
        public string Presence { get; set; }
        [JsonProperty("dir_list")]
        public string DirList { get; set; }
        /// <summary>
        /// Dates are typed as string rather than DateTime, so callers that compare or sort them
        /// must parse the text themselves.
        /// </summary>
        [JsonProperty("date_created")]
        public string DateCreated { get; set; }
        [JsonProperty("srv_code")]
        public string SrvCode { get; set; }
        [JsonProperty("scope")]
        public string Scope { get; set; }
        [JsonProperty("last_update")]
        public string LastUpdate { get; set; }
        /// <summary>
        /// Unlike the other keys, this one is camelCase. It must stay spelled exactly as given so
        /// that writing produces the same key.
        /// </summary>
        [JsonProperty("gauSession")]
        public long GauSession { get; set; }
        [JsonProperty("pwd_hash")]
        public string PwdHash { get; set; }
        [JsonProperty("vmail_transcribe")]
        public string VmailTranscribe { get; set; }
        /// <summary>
        /// Status is free text: the type does not limit it to a fixed set of values.
        /// </summary>
        [JsonProperty("account_status")]
        public string AccountStatus { get; set; }
    }
}
