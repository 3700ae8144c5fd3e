/*
 * Maps a single subscriber record, an <xml> root with one <subscriber> child, onto xmlSubscriber,
 * whose members each read the child element of the same name. Most values stay strings and pass
 * through unchecked, including names, dates and settings such as vmail_enabled. The ushort, byte
 * and ulong members are parsed, so text that is empty, non-numeric or out of range makes the whole
 * deserialization throw. Object-typed members receive XmlNode content instead of text, and a
 * missing element leaves its member null or 0.
 */
using System.Xml.Serialization;

namespace Device.NetSapiens.Client.DTO.Xml 
{
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	[System.Xml.Serialization.XmlRootAttribute("xml", Namespace = "", IsNullable = false)]
	public class SubscriberDto {
		
		private xmlSubscriber subscriberField;
		
		/// <summary>
		/// Null when the document has no &lt;subscriber&gt; element, so callers must check it
		/// before reading any member.
		/// </summary>
		public xmlSubscriber subscriber {
			get {
				return this.subscriberField;
			}
			set {
				this.subscriberField = value;
			}
		}
	}
	
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public class xmlSubscriber {
		
		/// <summary>
		/// dir and user are ushort: only digits 0 to 65535 parse, and leading zeros are lost, so
		/// "0101" reads back as 101 and would be written out as "101".
		/// </summary>
		private ushort dirField;
		
		private ushort userField;
		
		private string domainField;
		
		private object messageField;
		
		/// <summary>
		/// vmail_provisioned and the other vmail_ settings are strings, so their values are stored
		/// verbatim and never converted to booleans; comparisons must match the exact text sent.
		/// </summary>
		private string vmail_provisionedField;
		
		private string acceptField;
		
		private string rejectField;
		
		private string screenField;
		
		private string first_nameField;
		
		private string last_nameField;
		
		private string groupField;
		
		private string siteField;
		
		/// <summary>
		/// A string, so values containing letters or punctuation are accepted, unlike the ushort
		/// user member.
		/// </summary>
		private string subscriber_loginField;
		
		/// <summary>
		/// Kept as a string, so a value such as "0042" keeps its leading zeros, unlike the numeric
		/// members.
		/// </summary>
		private string subscriber_pinField;
		
		private string languageField;
		
		/// <summary>
		/// ushort, so 0 to 65535; a larger value such as 70000 fails the document.
		/// </summary>
		private ushort data_limitField;
		
		/// <summary>
		/// byte, so 0 to 255; a value of 256 or more, or a negative one, throws during
		/// deserialization.
		/// </summary>
		private byte call_limitField;
		
		private string time_zoneField;
		
		private string dir_ancField;
		
		/// <summary>
		/// byte, with the same 0 to 255 rule as call_limit.
		/// </summary>
		private byte directory_orderField;
		
		/// <summary>
		/// Like the other object-typed members (message, vmail_fwd_to, srv_code), this arrives as
		/// XmlNode content, so its text must be read from the nodes.
		/// </summary>
		private object vmail_greetingField;
		
		private string vmail_enabledField;
		
		private string rej_anonyField;
		
		private string vmail_annc_timeField;
		
		private string vmail_annc_cidField;
		
		private string vmail_sort_lifoField;
		
		private object vmail_fwd_toField;
		
		private string vmail_notifyField;
		
		private string emailField;
		
		private string ntfy_missed_callField;
		
		private string ntfy_data_limitField;
		
		private string dial_planField;
		
		private string dial_policyField;
		
		/// <summary>
		/// ulong parses up to 18446744073709551615; a number written with dashes, inner spaces or
		/// letters, or an empty element, makes deserialization throw, and leading zeros are
		/// dropped.
		/// </summary>
		private ulong callid_nmbrField;
		
		private string callid_nameField;
		
		/// <summary>
		/// Same ulong rule as callid_nmbr.
		/// </summary>
		private ulong callid_emgrField;
		
		/// <summary>
		/// ushort, so a value written with a leading zero, such as "012", becomes 12.
		/// </summary>
		private ushort area_codeField;
		
		private string presenceField;
		
		private string dir_listField;
		
		/// <summary>
		/// date_created and last_update are strings, so no date parsing happens and any format is
		/// kept as sent.
		/// </summary>
		private string date_createdField;
		
		private object srv_codeField;
		
		private string scopeField;
		
		private string last_updateField;
		
		/// <summary>
		/// byte: a value above 255 fails the document.
		/// </summary>
		private byte gauSessionField;
		
		/// <summary>
		/// Text passed through as received; nothing here checks or transforms it.
		/// </summary>
		private string pwd_hashField;
		
		private string vmail_transcribeField;
		
		/// <summary>
		/// A plain string, so any status text is accepted without validation.
		/// </summary>
		private string account_statusField;
		
		public ushort dir {
			get {
				return this.dirField;
			}
			set {
				this.dirField = value;
			}
		}
		
		public ushort user {
			get {
				return this.userField;
			}
			set {
				this.userField = value;
			}
		}
		
		public string domain {
			get {
				return this.domainField;
			}
			set {
				this.domainField = value;
			}
		}
		
		public object message {
			get {
				return this.messageField;
			}
			set {
				this.messageField = value;
			}
		}
		
		public string vmail_provisioned {
			get {
				return this.vmail_provisionedField;
			}
			set {
				this.vmail_provisionedField = value;
			}
		}
		
		public string accept {
			get {
				return this.acceptField;
			}
			set {
				this.acceptField = value;
			}
		}
		
		public string reject {
			get {
				return this.rejectField;
			}
			set {
				this.rejectField = value;
			}
		}
		
		public string screen {
			get {
				return this.screenField;
			}
			set {
				this.screenField = value;
			}
		}
		
		public string first_name {
			get {
				return this.first_nameField;
			}
			set {
				this.first_nameField = value;
			}
		}
		
		public string last_name {
			get {
				return this.last_nameField;
			}
			set {
				this.last_nameField = value;
			}
		}
		
		public string group {
			get {
				return this.groupField;
			}
			set {
				this.groupField = value;
			}
		}
		
		public string site {
			get {
				return this.siteField;
			}
			set {
				this.siteField = value;
			}
		}
		
		public string subscriber_login {
			get {
				return this.subscriber_loginField;
			}
			set {
				this.subscriber_loginField = value;
			}
		}
		
		public string subscriber_pin {
			get {
				return this.subscriber_pinField;
			}
			set {
				this.subscriber_pinField = value;
			}
		}
		
		public string language {
			get {
				return this.languageField;
			}
			set {
				this.languageField = value;
			}
		}
		
		public ushort data_limit {
			get {
				return this.data_limitField;
			}
			set {
				this.data_limitField = value;
			}
		}
		
		public byte call_limit {
			get {
				return this.call_limitField;
			}
			set {
				this.call_limitField = value;
			}
		}
		
		public string time_zone {
			get {
				return this.time_zoneField;
			}
			set {
				this.time_zoneField = value;
			}
		}
		
		public string dir_anc {
			get {
				return this.dir_ancField;
			}
			set {
				this.dir_ancField = value;
			}
		}
		
		public byte directory_order {
			get {
				return this.directory_orderField;
			}
			set {
				this.directory_orderField = value;
			}
		}
		
		public object vmail_greeting {
			get {
				return this.vmail_greetingField;
			}
			set {
				this.vmail_greetingField = value;
			}
		}
		
		public string vmail_enabled {
			get {
				return this.vmail_enabledField;
			}
			set {
				this.vmail_enabledField = value;
			}
		}
		
		public string rej_anony {
			get {
				return this.rej_anonyField;
			}
			set {
				this.rej_anonyField = value;
			}
		}
		
		public string vmail_annc_time {
			get {
				return this.vmail_annc_timeField;
			}
			set {
				this.vmail_annc_timeField = value;
			}
		}
		
		public string vmail_annc_cid {
			get {
				return this.vmail_annc_cidField;
			}
			set {
				this.vmail_annc_cidField = value;
			}
		}
		
		public string vmail_sort_lifo {
			get {
				return this.vmail_sort_lifoField;
			}
			set {
				this.vmail_sort_lifoField = value;
			}
		}
		
		public object vmail_fwd_to {
			get {
				return this.vmail_fwd_toField;
			}
			set {
				this.vmail_fwd_toField = value;
			}
		}
		
		public string vmail_notify {
			get {
				return this.vmail_notifyField;
			}
			set {
				this.vmail_notifyField = value;
			}
		}
		
		public string email {
			get {
				return this.emailField;
			}
			set {
				this.emailField = value;
			}
		}
		
		public string ntfy_missed_call {
			get {
				return this.ntfy_missed_callField;
			}
			set {
				this.ntfy_missed_callField = value;
			}
		}
		
		public string ntfy_data_limit {
			get {
				return this.ntfy_data_limitField;
			}
			set {
				this.ntfy_data_limitField = value;
			}
		}
		
		public string dial_plan {
			get {
				return this.dial_planField;
			}
			set {
				this.dial_planField = value;
			}
		}
		
		public string dial_policy {
			get {
				return this.dial_policyField;
			}
			set {
				this.dial_policyField = value;
			}
		}
		
		public ulong callid_nmbr {
			get {
				return this.callid_nmbrField;
			}
			set {
				this.callid_nmbrField = value;
			}
		}
		
		public string callid_name {
			get {
				return this.callid_nameField;
			}
			set {
				this.callid_nameField = value;
			}
		}
		
		public ulong callid_emgr {
			get {
				return this.callid_emgrField;
			}
			set {
				this.callid_emgrField = value;
			}
		}
		
		public ushort area_code {
			get {
				return this.area_codeField;
			}
			set {
				this.area_codeField = value;
			}
		}
		
		public string presence {
			get {
				return this.presenceField;
			}
			set {
				this.presenceField = value;
			}
		}
		
		public string dir_list {
			get {
				return this.dir_listField;
			}
			set {
				this.dir_listField = value;
			}
		}
		
		public string date_created {
			get {
				return this.date_createdField;
			}
			set {
				this.date_createdField = value;
			}
		}
		
		public object srv_code {
			get {
				return this.srv_codeField;
			}
			set {
				this.srv_codeField = value;
			}
		}
		
		public string scope {
			get {
				return this.scopeField;
			}
			set {
				this.scopeField = value;
			}
		}
		
		public string last_update {
			get {
				return this.last_updateField;
			}
			set {
				this.last_updateField = value;
			}
		}
		
		public byte gauSession {
			get {
				return this.gauSessionField;
			}
			set {
				this.gauSessionField = value;
			}
		}
		
		public string pwd_hash {
			get {
				return this.pwd_hashField;
			}
			set {
				this.pwd_hashField = value;
			}
		}
		
		public string vmail_transcribe {
			get {
				return this.vmail_transcribeField;
			}
			set {
				this.vmail_transcribeField = value;
			}
		}
		
		public string account_status {
			get {
				return this.account_statusField;
			}
			set {
				this.account_statusField = value;
			}
		}
	}
}
