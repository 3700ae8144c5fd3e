/*
 * Maps a contact listing whose <xml> root holds repeated contact entries onto xmlContact objects.
 * XML names are case-sensitive, so elements spelled <contact> and <Contact> are collected into two
 * separate arrays; a document may fill either or both, and code reading the result has to look at
 * both properties. Every member of a contact is a string except message, so no numeric parsing can
 * fail here.
 */
using System.Xml.Serialization;

namespace Device.NetSapiens.Client.DTO.Xml 
{
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	[System.Xml.Serialization.XmlRootAttribute("xml", Namespace = "", IsNullable = false)]
	public class ContactDto
	{
		private xmlContact[] contactField;
		/// <summary>
		/// Backs the capitalized Contact property; entries land here only when the element name
		/// starts with an uppercase C.
		/// </summary>
		private xmlContact[] ContactField;
		
		[System.Xml.Serialization.XmlElementAttribute("contact")]
		public xmlContact[] contact {
			get {
				return this.contactField;
			}
			set {
				this.contactField = value;
			}
		}

		/// <summary>
		/// Same item type as contact; only the element name differs, and the serializer never
		/// merges the two arrays.
		/// </summary>
		[System.Xml.Serialization.XmlElementAttribute("Contact")]
		public xmlContact[] Contact 
		{
			get {
				return this.ContactField;
			}
			set {
				this.ContactField = value;
			}
		}
	}

	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	[System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
	public class xmlContact
	{
		
		private string contact_idField;
		
		private string first_nameField;
		
		private string last_nameField;

		private string work_phoneField;

		private string cell_phoneField;

		private string home_phoneField;
		
		private string domainField;
		
		private string groupField;
		
		private string siteField;
		
		private string userField;
		
		private string uidField;
		
		private string emailField;

		private string faxField; 
		
		
		private string presenceField;
		
		/// <summary>
		/// As an object, message deserializes to XmlNode content, not text, so its value must be
		/// pulled out of those nodes.
		/// </summary>
		private object messageField;
		
		public string contact_id {
			get {
				return this.contact_idField;
			}
			set {
				this.contact_idField = value;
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
		
		public string work_phone {
			get {
				return this.work_phoneField;
			}
			set {
				this.work_phoneField = value;
			}
		}

		public string cell_phone
		{
			get
			{
				return this.cell_phoneField;
			}
			set
			{
				this.cell_phoneField = value;
			}
		}
		
		public string home_phone
		{
			get
			{
				return this.home_phoneField;
			}
			set
			{
				this.home_phoneField = value;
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
		
		public string user {
			get {
				return this.userField;
			}
			set {
				this.userField = value;
			}
		}
		
		public string uid {
			get {
				return this.uidField;
			}
			set {
				this.uidField = value;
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
		
		public string fax
		{
			get
			{
				return this.faxField;
			}
			set
			{
				this.faxField = value;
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
		
		public object message {
			get {
				return this.messageField;
			}
			set {
				this.messageField = value;
			}
		}
	}
}
