using System;
using System.Text;

namespace ProxyClient
{
    internal class AuthBuilder
    {
        /// <summary>
        /// The field sizes mirror the request envelope. BuildAuthBlob only reads Magic, the offsets and the
        /// length fields; the Block arrays are allocated but never written into the blob.
        /// </summary>
        internal struct AuthHeader
        {  //Authentication Request Envelope Structure
            public byte[] Block8;
            public byte Flag;
            public byte[] Block3;
            public ushort Magic;
            public byte[] Block2A;
            public short LengthA;
            public short LengthB;
            public short Zero;
            public byte[] Block2B;
            public short LengthC;
            public short LengthD;
            public short Padding;
            public byte[] Block2C;
        };

        protected AuthHeader header;

        /// <summary>
        /// Constructor
        /// </summary>
        public AuthBuilder()
        {
            header.Flag = 0;
            header.Block8 = new byte[8];
            header.Block3 = new byte[3];
            header.Block2A = new byte[2];
            header.Block2B = new byte[2];
            header.Block2C = new byte[2];
        }

        /// <summary>
        /// This method builds the base64 encoded data sent to the proxy server
        /// during a CONNECT request when NTLM authentication is used.
        /// </summary>
        /// <param name="host">Host name.</param>
        /// <param name="domain">Domain or Computer name.</param>
        /// <returns></returns>
        public string BuildAuthBlob(string host, string domain)
        {
            byte[] padding = new byte[3];
            byte[] type = new byte[1];
            MessageBuffer buffer = new MessageBuffer();

            //Signature
            buffer.A(Localization.StringTable.GetString288());

            //Type 1
            type[0] = 1;
            buffer.A(ref type);
            buffer.A(ref padding);

            //Flags
            header.Magic = 0xB203;
            byte[] bytes = System.BitConverter.GetBytes(header.Magic);
            buffer.A(ref bytes);
            // From here on every padding run is 2 bytes, not 3.
            padding = new byte[2];
            buffer.A(ref padding);

            //Host name lengths
            header.LengthA = header.LengthB = (short)(host.Length);
            bytes = System.BitConverter.GetBytes(header.LengthA);
            buffer.A(ref bytes);
            bytes = System.BitConverter.GetBytes(header.LengthB);
            buffer.A(ref bytes);
            header.Zero = (short)(32 + domain.Length);
            bytes = System.BitConverter.GetBytes(header.Zero);
            buffer.A(ref bytes);
            buffer.A(ref padding);

            //Domain Name lengths
            header.LengthC = header.LengthD = (short)(domain.Length);
            bytes = System.BitConverter.GetBytes(header.LengthC);
            buffer.A(ref bytes);
            bytes = System.BitConverter.GetBytes(header.LengthD);
            buffer.A(ref bytes);
            header.Padding = 32;
            bytes = System.BitConverter.GetBytes(header.Padding);
            buffer.A(ref bytes);
            buffer.A(ref padding);

            //Names
            if (domain.Length > 0)
            {
                bytes = Encoding.ASCII.GetBytes(domain.ToUpper());
                buffer.A(ref bytes);
            }
            if (host.Length > 0)
            {
                bytes = Encoding.ASCII.GetBytes(host.ToUpper());
                buffer.A(ref bytes);
            }

            return Convert.ToBase64String(buffer.D());
        }
    }
}
