namespace Algorithms
{
    internal class HmacSha1EtmMac : HmacSha1Mac //HMAC_SHA1_ETM
    {
        internal HmacSha1EtmMac()
        {
            MacName = "hmac-sha1-etm@openssh.com";
            IsStarted = true;
        }
    }

    internal class HmacSha1TruncatedMac : HmacSha1Mac //HMAC_SHA1_96
    {
        internal HmacSha1TruncatedMac()
        {
            Index = 12;
            MacName = "hmac-sha1-96";
        }
    }
}
