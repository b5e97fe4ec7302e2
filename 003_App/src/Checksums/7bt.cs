/*
 * Defines the event-argument types and the abstract base for a file-transfer session that talks to
 * an FtpSession. Each event-args class carries only the values its constructor receives. Some also
 * expose getters for those values. The base class declares the session operations that subclasses
 * must implement. It holds shared state: session state, last error, a completion event, and stream
 * offsets. It also supplies an address-family lookup and zlib-style compress and decompress
 * helpers. Call Configure (or ResetInflate) before the stream helpers, so the two ZStream objects
 * are initialised.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using SolvaFen.Client;
using App.Text;

namespace Checksums
{
	//  Certificate error call-back
	internal class CertificateValidationEventArgs : System.EventArgs 
	{ 
		internal X509Certificate    Certificate;
		internal SslPolicyErrors    SslErrors;
		/// <summary>
		/// Starts true and stays so unless changed after construction.
		/// </summary>
		internal bool				IsValid = true;
		/// <summary>
		/// The constructor always overwrites this initial value with its own Message argument.
		/// </summary>
		internal string				Message = StringTable.GetText000();

		internal CertificateValidationEventArgs(X509Certificate Certificate, string Message, SslPolicyErrors SslErrors)
		{
			this.Certificate = Certificate;
			this.SslErrors   = SslErrors;
			this.Message     = Message;
		}
	}
	
	//  Common event args
	internal class StringEventArgs : System.EventArgs 
	{ 
		internal string Value;

		internal StringEventArgs(string Value)
		{
			this.Value = Value;
		}
		internal string GetValue()
		{
			return this.Value;
		}
	}
	
	internal class DataBufferEventArgs : System.EventArgs 
	{ 
		internal byte[] Data;
		/// <summary>
		/// Defaults to true, so the buffer counts as handled unless it is cleared.
		/// </summary>
		internal bool   Handled = true;

		/// <summary>
		/// Although Data is passed by ref, only the array reference is stored, so later changes to
		/// the array's contents are visible through this object.
		/// </summary>
		internal DataBufferEventArgs(ref byte[] Data)
		{
			this.Data = Data;
		}
	}

    internal class TransferProgressEventArgs : System.EventArgs
    {
        internal long BytesTransferred;
        internal long TotalBytes;

        internal TransferProgressEventArgs(long BytesTransferred, long TotalBytes)
        {
            this.BytesTransferred = BytesTransferred;
            this.TotalBytes = TotalBytes;
        }
        internal long GetBytesTransferred()
        {
            return this.BytesTransferred;
        }
        internal long GetTotalBytes()
        {
            return this.TotalBytes;
        }
    }

    internal class NamedEntryEventArgs : System.EventArgs
	{ 
		internal string Name, Path;
		internal int	Index;

		internal NamedEntryEventArgs(string Name, int Index, string Path)
		{
			this.Name  = Name;
			this.Index = Index;
			this.Path  = Path;
		}
	}
    
	internal class ErrorEventArgs : System.EventArgs
	{ 
		internal Exception Error;
		internal ErrorEventArgs(Exception Error)
		{
			this.Error = Error;
		}
		internal Exception GetError()
		{
			return this.Error;
		}
	}

   internal class StateChangeEventArgs : System.EventArgs
    {
        internal States OldState;
        internal States NewState;

        internal StateChangeEventArgs(States OldState, States NewState)
		{
			this.OldState	= OldState;
			this.NewState	= NewState;
        }

        internal States GetOldState()
        {
            return this.OldState;
        }

        internal States GetNewState()
        {
            return this.NewState;
        }
    }

    internal class CodeMessageEventArgs : System.EventArgs
    {
        internal int Code;
        internal string Text;

        internal CodeMessageEventArgs(int Code, string Text)
        {
            this.Code = Code;
            this.Text = Text;
        }

        internal int GetCode()
        {
            return this.Code;
        }

        internal string GetText()
        {
            return this.Text;
        }
    }

    internal class DirectoryItemEventArgs : System.EventArgs
    {
        internal string Name;
        internal string Path;
        internal bool IsDirectory;
        internal Exception Error;
        internal DirItemTypes ItemType;

        internal DirectoryItemEventArgs(string Name, string Path, DirItemTypes ItemType, bool IsDirectory, Exception Error)
        {
            this.Name = Name;
            this.Path = Path;
            this.ItemType = ItemType;
            this.IsDirectory = IsDirectory;
            this.Error = Error;
        }
    }

	internal class PathPairEventArgs : System.EventArgs 
	{ 
		internal string Source;
		internal string Destination;

		internal PathPairEventArgs(string Source, string Destination)
		{
			this.Source = Source;
			this.Destination = Destination;
		}
	}


	//
	// Internal abstract class TransferSessionBase
	//
	internal abstract class TransferSessionBase : IDisposable
	{ 
		internal States             State;
		internal Exception			LastError;
		internal AutoResetEvent     CompletionEvent;
		internal bool				IsComplete;

		// Streams
		internal System.IO.Stream   DataStream;
		internal long				StartOffset, EndOffset;
		internal long				ChunkSize, TotalLength;
		internal bool				Finished;

		// Compression state
		private bool				bDeflateStarted;
		private bool				bInflateStarted;

		/// <summary>
		/// Subclasses implement these session operations; this class calls none of them itself.
		/// </summary>
		internal abstract void ProcessResponse(FtpSession Session);
		internal abstract void ProcessResponseFlagged(FtpSession Session, bool Flag);
		internal abstract void ReportStatus(bool Success, string Message);
		internal abstract void SendCommandWithArgument(string Command, string Argument);
		internal abstract void SendCommand(string Command);
		internal abstract void ReceiveLine(string Line);
		internal abstract void SendText(string Text);
		internal abstract void LogMessage(string Message);
		internal abstract void OpenRemoteFile(string Path);
		internal abstract void ProcessListing(global::App.SecureSocket.FtpSession.FileTimeInfo Info);
		internal abstract void Connect();
		internal abstract void SetPassive(bool Passive);
		internal abstract void ChangeState(States NewState);
		internal abstract void ChangeDirectory(string Path);
		internal abstract void RemoveItem(string Path);
		internal abstract void Disconnect();
		internal abstract void Abort();
		internal abstract void VerifyIntegrity(IntegrityCheckTypes CheckType, string Path, int Start, int End);

		// Misc local variables
		internal DateTime           UnixEpoch = new System.DateTime(1970, 1, 1, 0, 0, 0);
		internal int				CompressionLevel = 6;

		/// <summary>
		/// Each session owns its own compressor and decompressor, so their state is not shared
		/// between sessions.
		/// </summary>
		internal ZStream			Decompressor			= new ZStream();
		internal ZStream			Compressor				= new ZStream();
		
		internal TransferSessionBase()
		{ 
		}

		public virtual void Dispose()
		{}

		// HELPER FUNCTIONS...

  		// Grab the address family for this 
		internal System.Net.Sockets.AddressFamily ResolveAddressFamily(string HostName)
		{
			// Tests IPv4 first, then IPv6, and falls back to DNS. An empty name passes the IPv4
			// test, because the loop never runs.
			bool bIpv4 = true;
			char[] Chars = HostName.ToCharArray();

			for (int i = 0; i < Chars.Length && bIpv4 == true; i++)
			{
				if (Chars[i] < 48 || Chars[i] > 57)
				{
					if (Chars[i] != 46)
					{
						bIpv4 = false;
					}
				}
			}
			if (bIpv4 == true)
			{
				return System.Net.Sockets.AddressFamily.InterNetwork;
			}
			// if we are here now. it must be an address seperated by ':', or
			// it is some address naming format that we do not support.

			bool bIpv6 = true;
			// Upper-casing lets one range test cover both 'a' to 'f' and 'A' to 'F'.
			char[] Chars2 = HostName.ToUpper().ToCharArray();
		
			for (int i = 0; i < Chars2.Length && bIpv6 == true; i++)
			{
				if (Chars2[i] < 48 || Chars2[i] > 57)
				{
					if (Chars2[i] < 65 || Chars2[i] > 70)
					{
						// Besides hex digits, only ':' (58) and '%' (37, a zone index such as
						// "fe80::1%4") are allowed. A name made only of hex letters, such as
						// "cafe", has no ':' and is looked up in DNS.
						if (Chars2[i] != 58 && Chars2[i] != 37)
						{
							bIpv6 = false;
						}
					}
				}
			}
			// Requires at least one ':', so "fe80::1" gives InterNetworkV6. Otherwise the family
			// of the first address that DNS returns for the name is used.
			if (bIpv6 == true && HostName.IndexOf(':') >= 0)
			{
				return System.Net.Sockets.AddressFamily.InterNetworkV6;
			}
			// if we got here, then the address given was not straight IP, so we need to lookup
			// what address family he told us we are going to connect to

			return Dns.GetHostEntry(HostName).AddressList[0].AddressFamily;
            
		}

        /// <summary>
        /// Re-initialises both directions: deflate at the given level and inflate fresh. Afterwards
        /// Finished is true.
        /// </summary>
        public void Configure(int iLevel)
        {
			this.ResetDeflate(iLevel);
			this.ResetInflate();
			Finished = true;
		}

        /// <summary>
        /// Ends a running deflate first, so that repeated Configure calls do not initialise over
        /// live state. For example, a level of 12 or -1 becomes 6.
        /// </summary>
        private void ResetDeflate(int iLevel)
		{
			if(bDeflateStarted == true)
			{
				Compressor.DeflateEnd();
			}
			// Levels outside 0..9 fall back to zlib's default level 6.
			if(iLevel < 0 || iLevel > 9)
				iLevel = 6;

			Compressor.DeflateInit(iLevel);
			// Set only after DeflateInit, so the next reset calls DeflateEnd on an initialised
			// compressor.
			bDeflateStarted = true;
		}

        /// <summary>
        /// Unlike ResetDeflate, the flag is set before InflateInit runs.
        /// </summary>
        public void ResetInflate()
        {
			if (bInflateStarted == true)
			{
				Decompressor.InflateEnd();
			}
			bInflateStarted = true;

			Decompressor.InflateInit();
		}

		/// <summary>
		/// Feeds all input in one go and drains the output in 4096-byte passes until a pass leaves
		/// room in the buffer.
		/// </summary>
		public void CompressStream(ref LineReader baInput, ref LineReader baOutput)
		{
			byte[] arrThisBuffer = new byte[4096];

			// Empty input returns at once and adds nothing to the output.
			if(baInput.Length() == 0)
			{
				return;
			}

			Compressor.NextIn = baInput.GetBytes();
			Compressor.AvailIn = baInput.Length();
			Compressor.NextInIndex = 0;

			do
			{
				Compressor.NextOut = arrThisBuffer;
				Compressor.NextOutIndex = 0;
				Compressor.AvailOut = arrThisBuffer.Length;

				// Each successful pass appends only the bytes written, which is 4096 minus
				// AvailOut. For example, 9000 output bytes arrive as 4096, 4096 and 808, and the
				// loop stops after the third pass. A non-zero status returns and drops that pass's
				// output.
				if(Compressor.Deflate(1) == 0)
				{
					// append the output buffer with the data we have compressed
					baOutput.Add(ref arrThisBuffer, 0, arrThisBuffer.Length - Compressor.AvailOut);
				}
				else
				{
					return;
				}

			}while(Compressor.AvailOut == 0); // if remaining is bigger than 0, then we did not fill our buffer
		}

		/// <summary>
		/// Unlike CompressStream, empty input is not checked. Inflate is called anyway, and its
		/// status decides what happens.
		/// </summary>
		public void   DecompressStream(ref LineReader baInput, ref LineReader baOutput)
		{
			byte[] arrThisBuffer = new byte[4096];

			Decompressor.NextIn = baInput.GetBytes();
			Decompressor.AvailIn = baInput.Length();
			Decompressor.NextInIndex = 0;

			while(true)
			{
				Decompressor.NextOut = arrThisBuffer;
				Decompressor.AvailOut = arrThisBuffer.Length;
				Decompressor.NextOutIndex = 0;

				// Status 0 appends the pass and loops, even when the buffer was not filled.
				int Status = Decompressor.Inflate(1);	

				// This status returns without the final append below.
				if(Status == -5)
				{
					return;
				}

				if(Status != 0)
				{
					break;
				}

				baOutput.Add(ref arrThisBuffer, 0, arrThisBuffer.Length - Decompressor.AvailOut);
			}

			// After any other non-zero status, the bytes written in that last pass are still
			// appended.
			if(Decompressor.AvailOut > 0)
			{
				// append the output buffer
				// with the data we have decompressed
				baOutput.Add(ref arrThisBuffer, 0, arrThisBuffer.Length - Decompressor.AvailOut);
			}
		}
	} // TransferSessionBase class
} // namespace...
