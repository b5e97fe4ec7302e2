/*
 * Declares what every stored credential provides: a name, a display label, a sort order, and
 * reading and writing itself as XML.
 */
using System.Xml;

namespace ValteMex.Net.CredentialLibrary
{
    public interface ICredential
    {
        #region Properties

        string Name { get; set; }
        string ListName { get; }
        int Order { get; set; }

        #endregion

        /// <summary>
        /// In the shown implementations this appends a new child element under element, while
        /// DeserializeFromXML reads attributes straight from the element it is given, so the caller
        /// passes the parent when saving and the child when loading.
        /// </summary>
        void SerializeToXML(XmlElement element);
        void DeserializeFromXML(XmlElement element);
    }

    public enum TelnetProtocols
    {
        Telnet,
        SSH,
        RLogin,
        SSH2
    }
}
