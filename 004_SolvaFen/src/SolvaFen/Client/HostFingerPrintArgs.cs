/*
 * Carries a fingerprint byte array with an Accept flag that starts true.
 */
namespace SolvaFen.Client;

public class HostFingerPrintArgs : EventArgs
{
    public bool Accept = true;
    public byte[] FingerPrint;

    internal HostFingerPrintArgs(byte[] fingerPrint)
        => FingerPrint = fingerPrint;
}
