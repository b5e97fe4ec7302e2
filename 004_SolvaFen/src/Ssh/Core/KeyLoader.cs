/*
 * Builds an SSH RSA or DSA key object from an XML key-value document, a file, a stream or a byte
 * blob, keeps it in currentKey, and exports it back as bytes. File, stream and KeyBlob input all
 * end in Import. Import reads the type string, picks the key class, rewinds, and lets the key
 * verify and read itself; any failure leaves currentKey null. ExportKeyBlob refuses to run without
 * a loaded key, and VerifySignature returns false without one.
 */
using System;
using System.IO;
using System.Xml;
using App.Cryptography;
using SolvaFen.Exceptions.FtpDLX;

namespace Ssh.Core
{
    internal class KeyLoader
    {
        internal SshKey currentKey = null;

        internal KeyLoader()
        {
        }

        internal void ClearKey()
        {
            currentKey = null;
        }

        internal void LoadFromFile(string filename)
        {
            var fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            LoadFromStream(fs);
            fs.Close();
        }

        internal void LoadFromXml(string xml)
        {
            var xd = new XmlDocument();
            // A null resolver stops XmlDocument from fetching external DTDs or entities while
            // parsing.
            xd.XmlResolver = null;
            xd.LoadXml(xml);

            // Root names are compared lowercased, so RSAKeyValue and rsakeyvalue both select
            // RsaKey. Each child element then passes its name and inner text to SetParameter.
            if (xd.DocumentElement.Name.ToLower() == "rsakeyvalue")
                currentKey = new RsaKey();
            else if (xd.DocumentElement.Name.ToLower() == "dsakeyvalue")
                currentKey = new DsaKeyAlgorithm();
            else
                throw new GeneralException("Invalid data");

            foreach (XmlElement xn in xd.DocumentElement.ChildNodes)
                currentKey.SetParameter(xn.Name, xn.InnerText);
        }

        private void Import(LineReader data)
        {
            try
            {
                var t = data.GetString();
                if (t == "ssh-rsa")
                {
                    currentKey = new RsaKey();
                    // The index returns to 0 because GetString moved past the type name, and
                    // VerifyKey and ReadKey parse from the start of the data.
                    data.index = 0;
                    if (!currentKey.VerifyKey(ref data)) throw new GeneralException("");
                    currentKey.ReadKey(ref data);
                }
                else if (t == "ssh-dss")
                {
                    currentKey = new DsaKeyAlgorithm();
                    data.index = 0;
                    if (!currentKey.VerifyKey(ref data)) throw new GeneralException("");
                    currentKey.ReadKey(ref data);
                }
                else throw new GeneralException("");
            }
            catch (Exception)
            {
                // Every error, including the two empty-message throws above, is turned into this
                // single message, and any partly built key is dropped.
                currentKey = null;
                throw new GeneralException("Invalid key format.");
            }
        }

        internal LineReader ExportKey()
        {
            return ExportKeyBlob(true);
        }

        internal LineReader ExportKeyBlob(bool IncludePrivate)
        {
            if (currentKey == null) throw new GeneralException("No key loaded.");
            var mb = currentKey.GetKey();
            // With IncludePrivate true, the GetPublic bytes are appended after the GetKey bytes in
            // the same reader.
            if (IncludePrivate)
            {
                var mb2 = currentKey.GetPublic();
                mb.PutArray(ref mb2.buffer, 0, mb2.Length());
            }
            return mb;
        }

        internal void LoadFromStream(Stream fs)
        {
            var data = new LineReader();

            var buf = new byte[8192];

            // A read exception ends the loop silently, and whatever was appended so far still goes
            // to Import.
            try
            {
                int len;
                while ((len = fs.Read(buf, 0, 8192)) > 0) data.PutArray(ref buf, 0, len);
            }
            catch (Exception) { }

            Import(data);
        }

        internal bool VerifySignature(byte[] sig)
        {
            if (currentKey == null) return false;
            return currentKey.VerifySignature(sig);
        }

        internal byte[] KeyBlob
        {
            set
            {
                // Assigning null clears the key instead of importing anything.
                if (value == null)
                    ClearKey();
                else
                {
                    var data = new LineReader();
                    data.PutArray(ref value);
                    Import(data);
                }
            }
            get
            {
                if (currentKey == null) return null;
                var b = ExportKey();
                var r = new byte[b.Length()];
                // Only the first Length() bytes of buffer are copied, giving an array sized to the
                // exported data.
                System.Array.Copy(b.buffer, r, b.Length());
                return r;
            }
        }
    }
}
