using System;
using System.Xml;
using ValteMex.Net.CredentialLibrary;
using ValteMex.Net.SNMP;
using Xunit;

namespace CredentialLibrary.Tests
{
	public class CredentialXmlTests
	{
		static XmlElement Save(ICredential cred)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("credentials");
			doc.AppendChild(root);
			cred.SerializeToXML(root);
			// Reload from text so the round trip goes through real XML.
			XmlDocument reread = new XmlDocument();
			reread.LoadXml(doc.OuterXml);
			return (XmlElement) reread.DocumentElement.FirstChild;
		}

		[Fact]
		public void TelnetCredentialRoundTripKeepsEveryValue()
		{
			TelnetCredential cred = new TelnetCredential("router", "admin", "p@ss\"<>", TelnetProtocols.SSH2) { Order = 7, ReadOnly = false };
			TelnetCredential loaded = new TelnetCredential();
			loaded.DeserializeFromXML(Save(cred));

			Assert.Equal("router", loaded.Name);
			Assert.Equal(cred.ID, loaded.ID);
			Assert.Equal(7, loaded.Order);
			Assert.False(loaded.ReadOnly);
			Assert.Equal("admin", loaded.Username);
			Assert.Equal("p@ss\"<>", loaded.Password);
			Assert.Equal(TelnetProtocols.SSH2, loaded.Protocol);
			Assert.Equal("router [SSH2]", loaded.ListName);
		}

		[Fact]
		public void SnmpCredentialRoundTripKeepsEveryValueAndTheV3Part()
		{
			CV3SessionHandle v3 = new CV3SessionHandle
			{
				Username = "snmpuser", ContextName = "ctx", AuthType = SNMPAuth.HMAC_SHA1, AuthKey = "ak", AuthPassword = "ap",
				PrivacyType = SNMPPriv.AES256, PrivacyKey = "pk", PrivacyPassword = "pp"
			};
			SNMPCredential cred = new SNMPCredential(3, "private", v3, "core-switch") { Order = 4, ReadOnly = false };
			SNMPCredential loaded = new SNMPCredential();
			loaded.DeserializeFromXML(Save(cred));

			Assert.Equal(3, loaded.Version);
			Assert.Equal("private", loaded.Community);
			Assert.Equal("core-switch", loaded.Name);
			Assert.Equal(cred.ID, loaded.ID);
			Assert.Equal(4, loaded.Order);
			Assert.False(loaded.ReadOnly);
			Assert.Equal("core-switch [SNMPv3]", loaded.ListName);
			CV3SessionHandle got = loaded.V3Credential;
			Assert.Equal(new object[] { "snmpuser", "ctx", SNMPAuth.HMAC_SHA1, "ak", "ap", SNMPPriv.AES256, "pk", "pp" },
				new object[] { got.Username, got.ContextName, got.AuthType, got.AuthKey, got.AuthPassword, got.PrivacyType, got.PrivacyKey, got.PrivacyPassword });

			// The copy constructor gives the copy its own handle with the same values.
			SNMPCredential copy = new SNMPCredential(loaded);
			Assert.NotSame(loaded.V3Credential, copy.V3Credential);
			Assert.Equal(got.PrivacyPassword, copy.V3Credential.PrivacyPassword);
			Assert.Equal(got.AuthType, copy.V3Credential.AuthType);
		}

		[Fact]
		public void BadOrMissingAttributesFallBackAsTheLibraryDefines()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<c><TelnetCredential Name='n' Order='x' Protocol='ssh2' /><SNMPCredential Version='bad' ReadOnly='maybe'><V3Credential AuthType='SHA' PrivacyType='AES-192' /></SNMPCredential></c>");

			// An unknown (case-sensitive) protocol name keeps Telnet; an unparsable order loads as 0.
			TelnetCredential telnet = new TelnetCredential { Order = 5 };
			telnet.DeserializeFromXML((XmlElement) doc.DocumentElement.ChildNodes[0]);
			Assert.Equal(TelnetProtocols.Telnet, telnet.Protocol);
			Assert.Equal(0, telnet.Order);
			Assert.Null(telnet.Username);

			// A bad version loads as 0, a bad ReadOnly as false; "SHA" is no known auth prefix.
			SNMPCredential snmp = new SNMPCredential();
			snmp.DeserializeFromXML((XmlElement) doc.DocumentElement.ChildNodes[1]);
			Assert.Equal(0, snmp.Version);
			Assert.False(snmp.ReadOnly);
			Assert.Equal("public", snmp.Community);
			Assert.Equal(SNMPAuth.None, snmp.V3Credential.AuthType);
			Assert.Equal(SNMPPriv.AES192, snmp.V3Credential.PrivacyType);

			Assert.Throws<ArgumentNullException>(() => snmp.DeserializeFromXML(null));
			Assert.Throws<ArgumentNullException>(() => XmlHelper.GetV3Credential(null, new CV3SessionHandle()));
			// Username and Password must be set before a Telnet profile is saved.
			Assert.Throws<NullReferenceException>(() => Save(new TelnetCredential { Name = "n" }));
		}

		[Theory]
		[InlineData("AES-256", SNMPPriv.AES256)]
		[InlineData("aes192", SNMPPriv.AES192)]
		[InlineData("AES", SNMPPriv.AES128)]
		[InlineData("DES56", SNMPPriv.DES56)]
		[InlineData("3DES", SNMPPriv.None)]
		public void PrivacyNamesMatchByPrefixWithLongerAesNamesFirst(string text, SNMPPriv expected)
		{
			Assert.Equal(expected, XmlHelper.GetSNMPv3PrivType(text));
		}
	}
}
