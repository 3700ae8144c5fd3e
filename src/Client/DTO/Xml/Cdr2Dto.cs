/*
 * Reads a call-record listing: an <xml> root with repeated <cdr> elements, each mapped by
 * XmlSerializer onto an xmlCdr whose members take the child element of the same name. Numeric
 * members are parsed during deserialization, so non-numeric text or a value outside the type's
 * range there makes Deserialize throw, while string members accept anything. A missing element
 * leaves its member at the default: null, or 0 for numbers.
 */
using System.Xml.Serialization;

namespace Device.NetSapiens.Client.DTO.Xml 
{
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	[System.Xml.Serialization.XmlRootAttribute("xml", Namespace = "", IsNullable = false)]
	public class Cdr2Dto {
		
		private xmlCdr[] cdrField;
		
		[System.Xml.Serialization.XmlElementAttribute("cdr")]
		public xmlCdr[] cdr {
			get {
				return this.cdrField;
			}
			set {
				this.cdrField = value;
			}
		}
	}
	
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public class xmlCdr {
		
		private string uidField;
		
		private string domainField;
		
		private string cdr_idField;
		
		/// <summary>
		/// byte holds 0 to 255; a value such as 256 fails the whole document rather than being
		/// truncated.
		/// </summary>
		private byte typeField;
		
		private uint time_startField;
		
		/// <summary>
		/// Unlike time_start and time_release this is a string, so an empty answer time is kept as
		/// text instead of failing numeric parsing.
		/// </summary>
		private string time_answerField;
		
		private uint time_releaseField;
		
		/// <summary>
		/// Read as its own element; nothing here derives it from the start and release times.
		/// </summary>
		private uint durationField;
		
		private string orig_to_uriField;
		
		private string numberField;
		
		/// <summary>
		/// Typed object, so XmlSerializer fills it with XmlNode content rather than a string; the
		/// same holds for tag, and callers must read the node text themselves.
		/// </summary>
		private object nameField;
		
		private byte onnetField;
		
		private byte hideField;
		
		private object tagField;
		
		public string uid {
			get {
				return this.uidField;
			}
			set {
				this.uidField = value;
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
		
		public string cdr_id {
			get {
				return this.cdr_idField;
			}
			set {
				this.cdr_idField = value;
			}
		}
		
		public byte type {
			get {
				return this.typeField;
			}
			set {
				this.typeField = value;
			}
		}
		
		public uint time_start {
			get {
				return this.time_startField;
			}
			set {
				this.time_startField = value;
			}
		}
		
		public string time_answer {
			get {
				return this.time_answerField;
			}
			set {
				this.time_answerField = value;
			}
		}
		
		public uint time_release {
			get {
				return this.time_releaseField;
			}
			set {
				this.time_releaseField = value;
			}
		}
		
		public uint duration {
			get {
				return this.durationField;
			}
			set {
				this.durationField = value;
			}
		}
		
		public string orig_to_uri {
			get {
				return this.orig_to_uriField;
			}
			set {
				this.orig_to_uriField = value;
			}
		}
		
		public string number {
			get {
				return this.numberField;
			}
			set {
				this.numberField = value;
			}
		}
		
		public object name {
			get {
				return this.nameField;
			}
			set {
				this.nameField = value;
			}
		}
		
		public byte onnet {
			get {
				return this.onnetField;
			}
			set {
				this.onnetField = value;
			}
		}
		
		public byte hide {
			get {
				return this.hideField;
			}
			set {
				this.hideField = value;
			}
		}
		
		public object tag {
			get {
				return this.tagField;
			}
			set {
				this.tagField = value;
			}
		}
	}
}
