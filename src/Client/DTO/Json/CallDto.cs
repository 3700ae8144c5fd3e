/*
 * Holds one call record as flat string properties that Newtonsoft.Json reads from, or writes to, a
 * JSON object, with each key given by a JsonProperty attribute. The keys fall into an orig_ group,
 * a by_ group, a term_ group, a set of time_ fields and a tail of single fields. The class has no
 * logic, so every value, including times, addresses and identifiers, stays as raw text, and any
 * parsing or checking is left to the code that uses it. A key missing from the input leaves its
 * property null, and extra keys in the input are not stored on the object.
 */
using System;
using Newtonsoft.Json;

namespace Device.NetSapiens.Client.DTO.Json
{
    /// <summary>
    /// Only the attribute string ties a property to a key. Renaming a C# property leaves the JSON
    /// mapping unchanged, while editing an attribute changes which key is read and written.
    /// </summary>
    public class CallDto
    {
        /// <summary>
        /// The orig_ block runs from here through orig_user. Its callid and leg_tag keys have term_
        /// counterparts with the same suffixes, so code that compares the two sides reads matching
        /// pairs.
        /// </summary>
        [JsonProperty("orig_callid")]
        public string OrigCallid { get; set; }

        [JsonProperty("orig_leg_tag")]
        public string OrigLegTag { get; set; }

        [JsonProperty("orig_ip")]
        public string OrigIp { get; set; }

        [JsonProperty("orig_match")]
        public string OrigMatch { get; set; }

        [JsonProperty("orig_sub")]
        public string OrigSub { get; set; }

        [JsonProperty("orig_domain")]
        public string OrigDomain { get; set; }

        [JsonProperty("orig_own_sub")]
        public string OrigOwnSub { get; set; }

        [JsonProperty("orig_own_domain")]
        public string OrigOwnDomain { get; set; }

        [JsonProperty("orig_type")]
        public string OrigType { get; set; }

        [JsonProperty("orig_group")]
        public string OrigGroup { get; set; }

        [JsonProperty("orig_site")]
        public string OrigSite { get; set; }

        [JsonProperty("orig_territory")]
        public string OrigTerritory { get; set; }

        /// <summary>
        /// The URI here and the user and host keys below are three separate strings. Nothing in the
        /// class derives one from another, so a caller that changes one must keep the others
        /// consistent itself.
        /// </summary>
        [JsonProperty("orig_from_uri")]
        public string OrigFromUri { get; set; }

        [JsonProperty("orig_logi_uri")]
        public string OrigLogiUri { get; set; }

        [JsonProperty("orig_from_name")]
        public string OrigFromName { get; set; }

        [JsonProperty("orig_from_user")]
        public string OrigFromUser { get; set; }

        [JsonProperty("orig_from_host")]
        public string OrigFromHost { get; set; }

        [JsonProperty("orig_req_uri")]
        public string OrigReqUri { get; set; }

        [JsonProperty("orig_req_user")]
        public string OrigReqUser { get; set; }

        [JsonProperty("orig_req_host")]
        public string OrigReqHost { get; set; }

        [JsonProperty("orig_to_uri")]
        public string OrigToUri { get; set; }

        [JsonProperty("orig_to_user")]
        public string OrigToUser { get; set; }

        [JsonProperty("orig_to_host")]
        public string OrigToHost { get; set; }

        [JsonProperty("orig_id")]
        public string OrigId { get; set; }

        [JsonProperty("orig_call_info")]
        public string OrigCallInfo { get; set; }

        [JsonProperty("orig_name")]
        public string OrigName { get; set; }

        [JsonProperty("orig_user")]
        public string OrigUser { get; set; }

        /// <summary>
        /// The by_ block runs from here through by_id and sits between the orig_ and term_ groups.
        /// It has no own_, ip, match or leg_tag keys, unlike those two groups.
        /// </summary>
        [JsonProperty("by_action")]
        public string ByAction { get; set; }

        [JsonProperty("by_sub")]
        public string BySub { get; set; }

        [JsonProperty("by_domain")]
        public string ByDomain { get; set; }

        [JsonProperty("by_type")]
        public string ByType { get; set; }

        [JsonProperty("by_group")]
        public string ByGroup { get; set; }

        [JsonProperty("by_site")]
        public string BySite { get; set; }

        [JsonProperty("by_territory")]
        public string ByTerritory { get; set; }

        [JsonProperty("by_uri")]
        public string ByUri { get; set; }

        [JsonProperty("by_callid")]
        public string ByCallid { get; set; }

        [JsonProperty("by_id")]
        public string ById { get; set; }

        /// <summary>
        /// The term_ block mirrors the orig_ block key for key up to term_logi_uri, then ends with
        /// term_id, term_call_info, term_uri and term_user.
        /// </summary>
        [JsonProperty("term_callid")]
        public string TermCallid { get; set; }

        [JsonProperty("term_leg_tag")]
        public string TermLegTag { get; set; }

        [JsonProperty("term_ip")]
        public string TermIp { get; set; }

        [JsonProperty("term_match")]
        public string TermMatch { get; set; }

        [JsonProperty("term_sub")]
        public string TermSub { get; set; }

        [JsonProperty("term_domain")]
        public string TermDomain { get; set; }

        [JsonProperty("term_own_sub")]
        public string TermOwnSub { get; set; }

        [JsonProperty("term_own_domain")]
        public string TermOwnDomain { get; set; }

        [JsonProperty("term_type")]
        public string TermType { get; set; }

        [JsonProperty("term_group")]
        public string TermGroup { get; set; }

        [JsonProperty("term_site")]
        public string TermSite { get; set; }

        [JsonProperty("term_territory")]
        public string TermTerritory { get; set; }

        [JsonProperty("term_to_uri")]
        public string TermToUri { get; set; }

        [JsonProperty("term_logi_uri")]
        public string TermLogiUri { get; set; }

        [JsonProperty("term_id")]
        public string TermId { get; set; }

        [JsonProperty("term_call_info")]
        public string TermCallInfo { get; set; }

        [JsonProperty("term_uri")]
        public string TermUri { get; set; }

        [JsonProperty("term_user")]
        public string TermUser { get; set; }

        /// <summary>
        /// The time_ fields are not parsed here, so their format is whatever the JSON carries.
        /// Sorting or subtracting them needs a conversion in the calling code first.
        /// </summary>
        [JsonProperty("time_start")]
        public string TimeStart { get; set; }

        [JsonProperty("time_answer")]
        public string TimeAnswer { get; set; }

        [JsonProperty("time_refresh")]
        public string TimeRefresh { get; set; }

        [JsonProperty("time_begin")]
        public string TimeBegin { get; set; }

        [JsonProperty("route_to")]
        public string RouteTo { get; set; }

        [JsonProperty("route_class")]
        public string RouteClass { get; set; }

        [JsonProperty("media")]
        public string Media { get; set; }

        [JsonProperty("pac")]
        public string Pac { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("action_parameter")]
        public string ActionParameter { get; set; }

        [JsonProperty("action_by")]
        public string ActionBy { get; set; }

        [JsonProperty("hostname")]
        public string Hostname { get; set; }

        /// <summary>
        /// This key is camelCase, unlike the snake_case keys around it, and it is written with that
        /// exact spelling when the object is serialized.
        /// </summary>
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }

        [JsonProperty("ts")]
        public string Ts { get; set; }

        [JsonProperty("dnis")]
        public string Dnis { get; set; }

        [JsonProperty("ani")]
        public string Ani { get; set; }

        [JsonProperty("acr_id")]
        public string AcrId { get; set; }

        /// <summary>
        /// Like every other field this is a string, so no bool or number conversion happens during
        /// deserialization, and code testing it must compare text.
        /// </summary>
        [JsonProperty("remove")]
        public string Remove { get; set; }
    }
}
