/*
 * XmlSerializer maps an <xml> root holding repeated <callqueue> elements into CallQueueDto, one
 * xmlCallqueue per element, each with four text children read as plain strings.
 */
using System.Xml.Serialization;

namespace Device.NetSapiens.Client.DTO.Xml 
{
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	[System.Xml.Serialization.XmlRootAttribute("xml", Namespace = "", IsNullable = false)]
	public class CallQueueDto
	{
		
		private xmlCallqueue[] callqueueField;

		/// <summary>
		/// Because XmlElement is applied to an array, the callqueue elements sit directly under the
		/// root with no wrapper element; the array is left null when none are present, not empty.
		/// </summary>
		[System.Xml.Serialization.XmlElementAttribute("callqueue")]
		public xmlCallqueue[] callqueue {
			get {
				return this.callqueueField;
			}
			set {
				this.callqueueField = value;
			}
		}
	}

	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public class xmlCallqueue
	{
		
		private string queue_nameField;
		
		private string descriptionField;
		
		private string domainField;
		
		/// <summary>
		/// Kept as a string, so any value the server sends is accepted without parsing.
		/// </summary>
		private string huntgroup_optionField;
		
		public string queue_name {
			get {
				return this.queue_nameField;
			}
			set {
				this.queue_nameField = value;
			}
		}
		
		public string description {
			get {
				return this.descriptionField;
			}
			set {
				this.descriptionField = value;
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
		
		public string huntgroup_option {
			get {
				return this.huntgroup_optionField;
			}
			set {
				this.huntgroup_optionField = value;
			}
		}
	}
}
