/*
 * Base for key messages that are read from and written to a MessageBuffer. Every read method
 * returns false, every write method returns null, and VerifyServerKey and Derive fail until a
 * subclass overrides them. MessageType starts as a table string that subclasses replace in their
 * constructors.
 */
using App.Strings;

namespace App.Data;

internal abstract class ProtocolMessage
{
	internal string MessageType;

	/// <summary>
	/// Bit values for the flags argument of Derive; EcdhMessage tests the bit with value 2.
	/// </summary>
	internal const int FlagFirst = 1;

	internal const int FlagSecond = 2;

	internal ProtocolMessage()
	{
		MessageType = StringTable.CachedText114();
	}

	internal virtual bool VerifyServerKey(ref byte[] data, ref byte[] signature)
	{
		return false;
	}

	internal virtual bool ReadHeader(ref MessageBuffer buffer)
	{
		return false;
	}

	internal virtual bool ReadRecord(ref MessageBuffer buffer)
	{
		return false;
	}

	internal virtual bool ReadBody(ref MessageBuffer buffer)
	{
		return false;
	}

	internal virtual MessageBuffer WriteHeader()
	{
		return null;
	}

	internal virtual MessageBuffer WriteRecord()
	{
		return null;
	}

	internal virtual MessageBuffer WriteBody()
	{
		return null;
	}

	internal virtual byte[] Derive(ref byte[] data, int offset, int count, int flags)
	{
		return null;
	}
}
