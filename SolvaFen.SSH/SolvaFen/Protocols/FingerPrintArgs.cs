using System;
namespace SolvaFen.Protocols
{
  public class FingerPrintArgs : System.EventArgs
  {
    public byte [] FingerPrint;
    public bool Accept;
    internal string KeyBlob;
    internal string KeyAlgorithm;
    public string PublicKeyOpenSSH;
    public string PublicKeySSH;

    internal FingerPrintArgs(ref byte[] fingerprint, string  sBase64_KeyData, string supportedCryptoKeyTypeName)
    {
      FingerPrint = fingerprint;
      //accept it by default
      Accept = true;

      this.KeyBlob = sBase64_KeyData;
      this.KeyAlgorithm = supportedCryptoKeyTypeName;

      this.PublicKeyOpenSSH = (supportedCryptoKeyTypeName + " " + sBase64_KeyData);
      this.PublicKeySSH = "---- BEGIN SSH2 PUBLIC KEY ----\r\n";

      while (sBase64_KeyData.Length > 0) 
      { 
        string line = sBase64_KeyData;
        if (line.Length > 70) 
        {
          line = sBase64_KeyData.Substring(0, 70);
          sBase64_KeyData = sBase64_KeyData.Substring(70);
        }
        else sBase64_KeyData = "";
        PublicKeySSH += line;
        PublicKeySSH += "\r\n";
      }
      PublicKeySSH += "---- END SSH2 PUBLIC KEY ----";
    }
  }
}
