/*
 * Holds a terminal login made up of a username, a password and a TelnetProtocols value, saved as
 * the attributes of a TelnetCredential element. Unlike SNMPCredential, equality is decided by name
 * alone.
 */
using System;
using System.Xml;

namespace ValteMex.Net.CredentialLibrary
{
	public class TelnetCredential : CredentialBase, ICredential, ICloneable
	{
		private string _username;
		private string _password;
		private TelnetProtocols _protocol;

		#region Constructors

		/// <summary>
		/// Only _name is compared: two credentials with the same name but different logins,
		/// protocols or IDs are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			TelnetCredential other = obj as TelnetCredential;
			if (other == null)
				return false;
			return (this._name == other._name);
		}

		public TelnetCredential()
		{
		}

		/// <summary>
		/// ID, Order and ReadOnly are not copied, so the copy gets a new GUID, Order 0 and ReadOnly
		/// true.
		/// </summary>
		public TelnetCredential(TelnetCredential cred)
		{
			_name = cred._name;
			_username = cred._username;
			_password = cred._password;
			_protocol = cred._protocol;
		}

		public TelnetCredential(string name, string username, string password, TelnetProtocols protocol)
		{
			_name = name;
			_username = username;
			_password = password;
			_protocol = protocol;
		}

		#endregion

		#region Properties

		public TelnetProtocols Protocol
		{
			get { return _protocol; }
			set { _protocol = value; }
		}

		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		public string Username
		{
			get { return _username; }
			set { _username = value; }
		}

		#endregion

		public object Clone()
		{
			// Unlike the copy constructor, MemberwiseClone keeps the same ID, Order and ReadOnly
			// values.
			TelnetCredential result = (TelnetCredential) MemberwiseClone();
			return result;
		}

		public string ListName
		{
			// Uses the enum member name, so a credential named "core" using SSH2 shows as "core
			// [SSH2]".
			get { return _name + " [" + _protocol.ToString() + "]"; }
			set { _name = value; }
		}

		/// <summary>
		/// Username and Password start as null and are dereferenced here, so both need a value
		/// before saving.
		/// </summary>
		public void SerializeToXML(XmlElement element)
		{
			XmlDocument doc = element.OwnerDocument;
			XmlElement me = doc.CreateElement("TelnetCredential");
			element.AppendChild(me);

			XmlHelper.SetAttribute(doc, me, "Name", _name.ToString());
			XmlHelper.SetAttribute(doc, me, "ID", _guid.ToString());
			XmlHelper.SetAttribute(doc, me, "Order", _order.ToString());
			XmlHelper.SetAttribute(doc, me, "Username", _username.ToString());
			XmlHelper.SetAttribute(doc, me, "Password", _password.ToString());
			XmlHelper.SetAttribute(doc, me, "Protocol", _protocol.ToString());
			XmlHelper.SetAttribute(doc, me, "ReadOnly", ((_readOnly) ? bool.TrueString : bool.FalseString));

		}

		public void DeserializeFromXML(XmlElement element)
		{
			// Attribute names are matched case-insensitively, and any attribute that is missing
			// keeps the current value.
			foreach (XmlAttribute attrib in element.Attributes)
			{
				switch (attrib.Name.ToString().ToUpper())
				{
					case "NAME":
						_name = attrib.Value;
						break;
					case "ID":
						_guid = attrib.Value;
						break;
					case "ORDER":
						int order = 2;
						// An unreadable Order becomes 0, because TryParse overwrites the initial 2
						// when it fails.
						int.TryParse(attrib.Value, out order);
						_order = order;
						break;
					case "USERNAME":
						_username = attrib.Value;
						break;
					case "PASSWORD":
						_password = attrib.Value;
						break;
					case "PROTOCOL":
						try
						{
							// The parse is case-sensitive and the exception is swallowed, so an
							// unknown or empty protocol name keeps the previous value, which is
							// Telnet on a new object.
							_protocol = (TelnetProtocols) Enum.Parse(typeof (TelnetProtocols), attrib.Value);
						}
						catch (Exception)
						{
						}
						break;
					case "READONLY":
						bool ro = false;
						bool.TryParse(attrib.Value, out ro);
						_readOnly = ro;
						break;
				}
			}
		}

	}
}
