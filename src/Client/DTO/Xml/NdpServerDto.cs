/*
 * Maps an <xml> root with one <ndpserver> child onto xmlNdpserver, giving a name, a host name and
 * a port; when that child is absent, ndpserver stays null and callers must check it.
 */
using System.Xml.Serialization;

namespace Device.NetSapiens.Client.DTO.Xml 
{
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	[System.Xml.Serialization.XmlRootAttribute("xml", Namespace = "", IsNullable = false)]
	public class NdpServerDto
	{
		private xmlNdpserver ndpserverField;
		
		public xmlNdpserver ndpserver {
			get {
				return this.ndpserverField;
			}
			set {
				this.ndpserverField = value;
			}
		}
	}
	
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public class xmlNdpserver
	{
		
		private string nameField;
		
		private string hostnameField;
		
		/// <summary>
		/// Parsed as ushort, so only 0 to 65535 is accepted; anything else makes deserialization
		/// throw.
		/// </summary>
		private ushort portField;
		
		public string name {
			get {
				return this.nameField;
			}
			set {
				this.nameField = value;
			}
		}
		
		public string hostname {
			get {
				return this.hostnameField;
			}
			set {
				this.hostnameField = value;
			}
		}
		
		public ushort port {
			get {
				return this.portField;
			}
			set {
				this.portField = value;
			}
		}
	}
}
