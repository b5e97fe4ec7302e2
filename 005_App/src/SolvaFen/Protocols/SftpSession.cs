/*
 * Defines the EventArgs types that session events carry: transfer progress, received bytes, file
 * attributes, listing entries, completion and connection results, a fingerprint, connection-loop
 * stages, state changes and negotiated algorithm names. Each type is filled through an internal
 * constructor and read through internal accessors or fields. ConnectedArgs.Banner is the one
 * public field.
 */
using System;

namespace SolvaFen.Protocols
{

	public class ProgressArgs : System.EventArgs
	{
		private long total;
		private long position;

		/// <summary>
		/// Takes position before total, and no check ties the two together.
		/// </summary>
		internal ProgressArgs(long p_position,long p_total)
		{
			this.position=p_position;
			this.total=p_total;
		}
		internal long Position()
		{
			return position;
		}
		internal long Total()
		{
			return total;
		}
	}

	public class RemoteDataArgs : System.EventArgs
	{
		private byte[] data;

		/// <summary>
		/// The array is kept by reference, so Data() returns the caller's own array and any later
		/// changes to it show through.
		/// </summary>
		internal RemoteDataArgs(byte[] p_data)
		{
			this.data=p_data;
		}
		internal byte[] Data()
		{
			return data;
		}
		/// <summary>
		/// Both this and ToString decode with ASCII, so any byte above 0x7F comes out as '?'
		/// through the encoding's default fallback.
		/// </summary>
		internal char[] DataChars()
		{
			return System.Text.Encoding.ASCII.GetChars(this.data);
		}

    public override string ToString()
    {
      return new string(System.Text.Encoding.ASCII.GetChars(this.data));
    }
	}

	public class AttributesArgs : System.EventArgs
	{
		private long size,allocation_size,user_id,group_id;
		private System.DateTime date_created,date_modified;
    private string name;

    internal AttributesArgs(string p_name,long p_size,long p_allocation_size,long p_user_id,long p_group_id,System.DateTime p_date_created,System.DateTime p_date_modified)
    {
      this.size=p_size;
      this.allocation_size=p_allocation_size;
      this.user_id=p_user_id;
      this.group_id=p_group_id;
      this.date_created=p_date_created;
      this.date_modified=p_date_modified;
      this.name=p_name;
    }

    internal long Size()
    {
      return size;
    }
    internal long AllocationSize()
    {
      return allocation_size;
    }
    internal long UserId()
    {
      return user_id;
    }
    internal long GroupId()
    {
      return group_id;
    }
    internal System.DateTime Created()
    {
      return date_created;
    }
    internal System.DateTime Modified()
    {
      return date_modified;
    }
    internal string Name()
    {
      return this.name;
    }
	}

	public class ListItemsArgs : System.EventArgs
	{
		/// <summary>
		/// Item is internal and writable, so ItemName() returns whatever was last assigned, which
		/// need not be the constructor value.
		/// </summary>
		internal string Item;

		internal ListItemsArgs(string p_item)
		{
			this.Item=p_item;
		}

    internal string ItemName()
    {
      return Item;
    }
	}

	public class DoneArgs : System.EventArgs
	{
		private System.Exception exception;

		internal DoneArgs(System.Exception e)
		{
			this.exception=e;
		}

    internal System.Exception Error()
    {
      return exception;
    }
	}

	public class ConnectedArgs : System.EventArgs
	{
    private System.Exception exception;
		/// <summary>
		/// Banner is not set by the constructor and stays null until assigned.
		/// </summary>
		public string Banner;

		internal ConnectedArgs(System.Exception e)
		{
			this.exception=e;
		}

		internal System.Exception Failure()
		{
			return this.exception;
		}

	}

	public class FingerPrintArgs : System.EventArgs
	{
		internal byte[] Fingerprint;
		/// <summary>
		/// accepted starts true, so the fingerprint counts as accepted unless something sets it to
		/// false.
		/// </summary>
		internal bool accepted;
		internal FingerPrintArgs(ref byte[] p_fingerprint)
		{
			this.Fingerprint=p_fingerprint;
			this.accepted=true;
		}
	}

	public class LoopArgs : System.EventArgs
	{
		/// <summary>
		/// All five fields are internal and writable, so code in the assembly can change them after
		/// construction.
		/// </summary>
		internal string Host;
    internal string Port;
    internal bool Succeeded;
    internal System.Exception Error;
    internal App.Data.SftpSession.LoopMode Stage;

		internal LoopArgs(string p_host,string p_port,App.Data.SftpSession.LoopMode p_stage,bool p_succeeded,System.Exception p_error)
		{
			this.Host=p_host;
      this.Port=p_port;
      this.Stage=p_stage;
      this.Succeeded=p_succeeded;
      this.Error=p_error;
		}
	}
	public class StateChangedArgs : System.EventArgs
	{
		internal App.Data.SftpSession.SessionState PreviousState;
		internal App.Data.SftpSession.SessionState NextState;

		/// <summary>
		/// The parameters share the field names, so the this. prefix is what stores them in the
		/// fields.
		/// </summary>
		internal StateChangedArgs(App.Data.SftpSession.SessionState PreviousState,App.Data.SftpSession.SessionState NextState)
		{
			this.PreviousState=PreviousState;
			this.NextState=NextState;
		}
    internal App.Data.SftpSession.SessionState FromState()
    {
      return PreviousState;
    }
    internal App.Data.SftpSession.SessionState ToState()
    {
      return NextState;
    }
	}
	public class CryptoInformationArgs : System.EventArgs
	{
		internal string ClientCipherName;
    internal string ServerCipherName;
    internal string ClientMacName;
    internal string ServerMacName;
    internal string ClientCompressionName;
    internal string ServerCompressionName;
    internal string ServerLanguageName;
    internal bool Complete;

    /// <summary>
    /// The compression arguments come server first and client second, the reverse of the cipher and
    /// MAC pairs; each is stored under its matching name. Complete is always true once constructed.
    /// </summary>
    internal CryptoInformationArgs(string p_clientcipher,string p_servercipher,string p_clientmac,string p_servermac,string p_servercompression,string p_clientcompression,string p_serverlanguage)
    {
      this.ClientCipherName=p_clientcipher;
      this.ServerCipherName=p_servercipher;
      this.ClientMacName=p_clientmac;
      this.ServerMacName=p_servermac;
      this.ClientCompressionName=p_clientcompression;
      this.ServerCompressionName=p_servercompression;
      this.ServerLanguageName=p_serverlanguage;
      this.Complete=true;
    }

    internal string ClientCipher()
    {
      return this.ClientCipherName;
    }
    internal string ServerCipher()
    {
      return this.ServerCipherName;
    }
    internal string ClientMac()
    {
      return this.ClientMacName;
    }
    internal string ServerMac()
    {
      return this.ServerMacName;
    }
    internal string ServerCompression()
    {
      return this.ServerCompressionName;
    }
    internal string ClientCompression()
    {
      return this.ClientCompressionName;
    }
    internal string ServerLanguage()
    {
      return this.ServerLanguageName;
    }
	}
}
