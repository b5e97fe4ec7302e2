/*
 * Pulls the server challenge and the Unicode choice out of a base64 NTLM challenge from a proxy.
 */
using System;

namespace Core
{
    internal class NtlmChallengeParser
    {
        protected ChallengeHeader Header = new ChallengeHeader();

        public NtlmChallengeParser()
        {
            Header.MessageType = 0;
            Header.TargetNameOffset = 0;
            Header.TargetNameLength = 0;
            Header.Signature = new byte[8];
            Header.Reserved = new byte[7];
            Header.TargetNamePadding = new byte[2];
            Header.FlagsBytes = new byte[2];
            Header.ServerChallenge = new byte[8];
            Header.ChallengeReserved = new byte[8];
        }
        /// <summary>
        /// serverChallenge must hold at least 8 bytes and receives data[24..31]. Input of 31 bytes
        /// or fewer leaves it untouched and returns true, and invalid base64 makes FromBase64String
        /// throw.
        /// </summary>
        public bool ParseChallenge(String challenge, ref byte[] serverChallenge)
        {
            bool unicode = true;
            byte[] data = Convert.FromBase64String(challenge);
            if (data.Length > 31)
            {
                Array.Copy(data, 24, serverChallenge, 0, 8);

                // Bit 0 of the flag word at offset 20 selects Unicode strings for the authenticate
                // message.
                Int32 flags = BitConverter.ToUInt16(data, 20);
                if ((flags & 0x00000001) != 0)
                    unicode = true;
                else
                    unicode = false;
            }

            return unicode;
        }
        /// <summary>
        /// ParseChallenge does not read this struct; it indexes the decoded bytes directly.
        /// </summary>
        internal struct ChallengeHeader
        {
            public byte[] Signature;
            public byte MessageType;
            public byte[] Reserved;
            public Int16 TargetNameLength;
            public byte[] TargetNamePadding;
            public Int16 TargetNameOffset;
            public byte[] FlagsBytes;
            public byte[] ServerChallenge;
            public byte[] ChallengeReserved;
        }
    }
}
