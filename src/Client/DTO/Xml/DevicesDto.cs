/*
 * Maps a device listing, an <xml> root with repeated <device> elements, onto xmlDevice objects.
 * Each member reads the child element of the same name; strings accept any text, while the ushort,
 * int and byte members are parsed and make deserialization throw on text that is empty,
 * non-numeric or out of range. Members typed object receive XmlNode content instead of strings.
 * The line member uses the serializer's Specified pattern, so a missing line element can be told
 * apart from a line of 0.
 */
using System.Xml.Serialization;

namespace Device.NetSapiens.Client.DTO.Xml 
{
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	[System.Xml.Serialization.XmlRootAttribute("xml", Namespace = "", IsNullable = false)]
	public class DevicesDto
	{
		private xmlDevice[] deviceField;
		
		[System.Xml.Serialization.XmlElementAttribute("device")]
		public xmlDevice[] device {
			get {
				return this.deviceField;
			}
			set {
				this.deviceField = value;
			}
		}
	}
	
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public class xmlDevice
	{
		/// <summary>
		/// ushort, so only digits 0 to 65535 parse; a value such as 70000, or any text with
		/// letters, fails the whole document.
		/// </summary>
		private ushort subscriber_nameField;
		
		private string aorField;
		
		private string modeField;
		
		private string user_agentField;
		
		private string received_fromField;
		
		private string contactField;
		
		/// <summary>
		/// Times are kept as strings, so their format is whatever the server sends and is not
		/// checked here.
		/// </summary>
		private string registration_timeField;
		
		private string subscriber_domainField;
		
		private string authentication_keyField;
		
		private string call_processing_ruleField;
		
		private string registration_expires_timeField;
		
		/// <summary>
		/// The only signed number in this type, so a negative value such as -1 parses where the
		/// unsigned members would fail.
		/// </summary>
		private int expiresField;
		
		private string callid_emgrField;
		
		private string sub_fullnameField;
		
		private string sub_loginField;
		
		/// <summary>
		/// Same range rule as subscriber_name: digits only, 0 to 65535.
		/// </summary>
		private ushort aor_userField;
		
		private string sub_scopeField;
		
		/// <summary>
		/// byte, so a value above 255 makes deserialization throw.
		/// </summary>
		private byte ndperrorField;
		
		private string serverField;
		
		/// <summary>
		/// owner, auth_user, auth_pass and overrides are object-typed, so their content arrives as
		/// XmlNode arrays rather than strings.
		/// </summary>
		private object ownerField;
		
		private object auth_userField;
		
		private object auth_passField;
		
		private string macField;
		
		private string modelField;
		
		private object overridesField;
		
		private string transportField;
		
		/// <summary>
		/// Set from &lt;line&gt; when present; a missing element leaves 0 here, and only
		/// lineFieldSpecified shows whether that 0 came from the document.
		/// </summary>
		private byte lineField;

		/// <summary>
		/// XmlSerializer sets this to true when it reads a &lt;line&gt; element; it stays false
		/// otherwise.
		/// </summary>
		private bool lineFieldSpecified;
		
		public ushort subscriber_name {
			get {
				return this.subscriber_nameField;
			}
			set {
				this.subscriber_nameField = value;
			}
		}
		
		public string aor {
			get {
				return this.aorField;
			}
			set {
				this.aorField = value;
			}
		}
		
		public string mode {
			get {
				return this.modeField;
			}
			set {
				this.modeField = value;
			}
		}
		
		public string user_agent {
			get {
				return this.user_agentField;
			}
			set {
				this.user_agentField = value;
			}
		}
		
		public string received_from {
			get {
				return this.received_fromField;
			}
			set {
				this.received_fromField = value;
			}
		}
		
		public string contact {
			get {
				return this.contactField;
			}
			set {
				this.contactField = value;
			}
		}
		
		public string registration_time {
			get {
				return this.registration_timeField;
			}
			set {
				this.registration_timeField = value;
			}
		}
		
		public string subscriber_domain {
			get {
				return this.subscriber_domainField;
			}
			set {
				this.subscriber_domainField = value;
			}
		}
		
		public string authentication_key {
			get {
				return this.authentication_keyField;
			}
			set {
				this.authentication_keyField = value;
			}
		}
		
		public string call_processing_rule {
			get {
				return this.call_processing_ruleField;
			}
			set {
				this.call_processing_ruleField = value;
			}
		}
		
		public string registration_expires_time {
			get {
				return this.registration_expires_timeField;
			}
			set {
				this.registration_expires_timeField = value;
			}
		}
		
		public int expires {
			get {
				return this.expiresField;
			}
			set {
				this.expiresField = value;
			}
		}
		
		public string callid_emgr {
			get {
				return this.callid_emgrField;
			}
			set {
				this.callid_emgrField = value;
			}
		}
		
		public string sub_fullname {
			get {
				return this.sub_fullnameField;
			}
			set {
				this.sub_fullnameField = value;
			}
		}
		
		public string sub_login {
			get {
				return this.sub_loginField;
			}
			set {
				this.sub_loginField = value;
			}
		}
		
		public ushort aor_user {
			get {
				return this.aor_userField;
			}
			set {
				this.aor_userField = value;
			}
		}
		
		public string sub_scope {
			get {
				return this.sub_scopeField;
			}
			set {
				this.sub_scopeField = value;
			}
		}
		
		public byte ndperror {
			get {
				return this.ndperrorField;
			}
			set {
				this.ndperrorField = value;
			}
		}
		
		public string server {
			get {
				return this.serverField;
			}
			set {
				this.serverField = value;
			}
		}
		
		public object owner {
			get {
				return this.ownerField;
			}
			set {
				this.ownerField = value;
			}
		}
		
		public object auth_user {
			get {
				return this.auth_userField;
			}
			set {
				this.auth_userField = value;
			}
		}
		
		public object auth_pass {
			get {
				return this.auth_passField;
			}
			set {
				this.auth_passField = value;
			}
		}
		
		public string mac {
			get {
				return this.macField;
			}
			set {
				this.macField = value;
			}
		}
		
		public string model {
			get {
				return this.modelField;
			}
			set {
				this.modelField = value;
			}
		}
		
		public object overrides {
			get {
				return this.overridesField;
			}
			set {
				this.overridesField = value;
			}
		}
		
		public string transport {
			get {
				return this.transportField;
			}
			set {
				this.transportField = value;
			}
		}
		
		public byte line {
			get {
				return this.lineField;
			}
			set {
				this.lineField = value;
			}
		}
		
		/// <summary>
		/// XmlIgnore keeps lineSpecified from becoming its own element; by its name the serializer
		/// pairs it with line, setting it on input and, when it is false on output, leaving the
		/// line element out entirely.
		/// </summary>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool lineSpecified {
			get {
				return this.lineFieldSpecified;
			}
			set {
				this.lineFieldSpecified = value;
			}
		}
	}
}
