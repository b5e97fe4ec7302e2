/*
 * Connects a socket to a target either directly or through a proxy, running the proxy handshake
 * asynchronously. BeginProxyConnect resolves the target and proxy addresses and starts the
 * connect. On completion, OnProxyConnected sends the first handshake message for the chosen level
 * and starts a receive. OnReceived checks each reply against the level and stage and sends the
 * next message, until Fail ends the handshake, records any error and calls the caller's callback.
 * The caller then calls EndProxyConnect, which rethrows that error, before reading with
 * BeginProxyReceive and EndProxyReceive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using App.Strings;
using SolvaFen.Net.Sockets;

namespace App.Data
{
	internal class SocksSocket : Socket
	{
		/// <summary>
		/// Selects the handshake: First connects straight to the target, Second and Sixth send
		/// version-4 requests, Third runs a version-5 negotiation, Fourth sends a text request, and
		/// Fifth treats the proxy connection itself as ready.
		/// </summary>
		internal Level level;

		internal string proxyHost = StringTable.CachedText32();

		internal int proxyPort = 1080;

		internal string username = StringTable.CachedText32();

		internal string password = StringTable.CachedText32();

		/// <summary>
		/// Tracks handshake progress. Fifth marks it finished, whether it succeeded or failed, and
		/// switches the receive and send callbacks to pass-through.
		/// </summary>
		private Stage stage;

		/// <summary>
		/// Set by Fail and left null after a successful handshake. EndProxyConnect and
		/// EndProxyReceive rethrow it.
		/// </summary>
		private Exception error;

		private AsyncCallback connectCallback;

		private object connectState;

		private IPEndPoint targetEndPoint;

		/// <summary>
		/// Handshake replies accumulate here across receives. Bytes left after the final reply are
		/// handed out by EndProxyReceive before the socket is read again.
		/// </summary>
		private MessageBuffer buffer = new MessageBuffer();

		private string targetHost = StringTable.CachedText32();

		private int targetPort;

		private byte[] receiveBuffer = new byte[32800];

		/// <summary>
		/// Destination recorded by BeginProxyReceive when it serves buffered bytes, and filled by
		/// EndProxyReceive.
		/// </summary>
		private byte[] readBuffer;

		private int readOffset;

		private int readSize;

		private AsyncCallback receiveCallback;

		private AsyncCallback sendCallback;

		internal SocksSocket()
			: this(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
		{
		}

		internal SocksSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
			: base(addressFamily, socketType, protocolType)
		{
		}

		internal IAsyncResult BeginProxyConnect(string host, int port, AsyncCallback callback, object state)
		{
			// Cleared so that levels not resolved below leave it null rather than holding a stale
			// endpoint.
			targetEndPoint = null;
			targetHost = host;
			targetPort = port;
			switch (level)
			{
			case Level.First:
			case Level.Second:
			{
				// A host of only digits and dots is treated as an IPv4 literal. Exceptions from
				// IPAddress.Parse or Dns are not caught and leave this method.
				bool flag = true;
				char[] array = host.ToCharArray();
				for (int i = 0; i < array.Length && flag; i++)
				{
					if ((array[i] < '0' || array[i] > '9') && array[i] != '.')
					{
						flag = false;
					}
				}
				if (flag)
				{
					targetEndPoint = new IPEndPoint(IPAddress.Parse(host), targetPort);
					break;
				}
				char[] array2 = host.ToUpper().ToCharArray();
				bool flag2 = true;
				// A host made only of hex digits, ':' and '%' is parsed as an IPv6 literal, which
				// may carry a scope id. Anything else goes to DNS, and the first returned address
				// of a usable family is used, falling back to the first address.
				for (int j = 0; j < array2.Length && flag2; j++)
				{
					if (array2[j] < '0' || array2[j] > '9')
					{
						if (array2[j] < 'A' || array2[j] > 'F')
						{
							if (array2[j] != ':' && array2[j] != '%')
							{
								flag2 = false;
							}
						}
					}
				}
				if (flag2 && host.IndexOf(':') >= 0)
				{
					targetEndPoint = new IPEndPoint(IPAddress.Parse(host), targetPort);
					break;
				}
				IPAddress[] addressList = Dns.GetHostEntry(targetHost).AddressList;
				// Second copies exactly four address bytes into its request, so it requires IPv4.
				// First prefers the socket's own family.
				AddressFamily family = (level == Level.Second) ? AddressFamily.InterNetwork : AddressFamily;
				IPAddress iPAddress = Array.Find(addressList, a => a.AddressFamily == family) ?? addressList[0];
				targetEndPoint = new IPEndPoint(iPAddress, targetPort);
				break;
			}
			}
			// Direct mode: no proxy is used, the caller's callback receives the connect
			// completion, and a synchronous BeginConnect failure returns null.
			if (level == Level.First)
			{
				stage = Stage.Fifth;
				try
				{
					return BeginConnect(targetEndPoint, callback, state);
				}
				catch (Exception)
				{
					return null;
				}
			}
			// Uses the same literal detection as for the target, but a DNS name takes the first
			// address whatever its family.
			bool flag3 = true;
			char[] array3 = proxyHost.ToCharArray();
			for (int k = 0; k < array3.Length && flag3; k++)
			{
				if ((array3[k] < '0' || array3[k] > '9') && array3[k] != '.')
				{
					flag3 = false;
				}
			}
			IPEndPoint iPEndPoint;
			if (flag3)
			{
				iPEndPoint = new IPEndPoint(IPAddress.Parse(proxyHost), proxyPort);
			}
			else
			{
				char[] array4 = proxyHost.ToUpper().ToCharArray();
				bool flag4 = true;
				for (int l = 0; l < array4.Length && flag4; l++)
				{
					if (array4[l] < '0' || array4[l] > '9')
					{
						if (array4[l] < 'A' || array4[l] > 'F')
						{
							if (array4[l] != ':' && array4[l] != '%')
							{
								flag4 = false;
							}
						}
					}
				}
				if (flag4 && proxyHost.IndexOf(':') >= 0)
				{
					iPEndPoint = new IPEndPoint(IPAddress.Parse(proxyHost), proxyPort);
				}
				else
				{
					IPAddress iPAddress2 = Dns.GetHostEntry(proxyHost).AddressList[0];
					iPEndPoint = new IPEndPoint(iPAddress2, proxyPort);
				}
			}
			// Saved so that Fail can report the end of the handshake to the caller. The connect
			// itself completes into OnProxyConnected.
			connectCallback = callback;
			connectState = state;
			stage = Stage.Second;
			try
			{
				return BeginConnect(iPEndPoint, OnProxyConnected, state);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// In proxy modes this completes nothing itself and only rethrows what Fail recorded, so it
		/// belongs in the connect callback.
		/// </summary>
		internal void EndProxyConnect(IAsyncResult asyncResult)
		{
			if (level == Level.First)
			{
				EndConnect(asyncResult);
				return;
			}
			if (error != null)
			{
				throw error;
			}
		}

		/// <summary>
		/// Runs when the TCP connect to the proxy completes. It builds the first message for the
		/// level, sends it and starts the first receive. A connect failure goes straight to Fail.
		/// </summary>
		internal void OnProxyConnected(IAsyncResult asyncResult)
		{
			try
			{
				EndConnect(asyncResult);
			}
			catch (Exception e)
			{
				Fail(e, asyncResult);
				return;
			}
			stage = Stage.Second;
			string text = StringTable.CachedText32();
			byte[] array = null;
			switch (level)
			{
			case Level.Third:
				// Version-5 greeting: the count five followed by five method codes. The proxy's
				// choice among them is handled in OnReceived.
				array = new byte[7]
				{
					5,
					5,
					0,
					1,
					2,
					3,
					128
				};
				break;
			case Level.Fourth:
				// A text request is built from cached strings around the target host and port. If
				// either credential is set, the two are joined and base64-encoded into an extra
				// line.
				text = StringTable.CachedText209();
				text += targetHost;
				text += StringTable.CachedText52();
				text += "" + targetPort;
				text += StringTable.CachedText210();
				if (username.Length > 0 || password.Length > 0)
				{
					text += StringTable.CachedText211();
					text += Convert.ToBase64String(Encoding.ASCII.GetBytes(username + StringTable.CachedText52() + password));
					text += StringTable.CachedText142();
				}
				text += StringTable.CachedText142();
				array = Encoding.ASCII.GetBytes(text);
				break;
			case Level.Second:
			case Level.Sixth:
				if (stage == Stage.Second)
				{
					if (level == Level.Second)
					{
						array = new byte[9 + username.Length];
					}
					else
					{
						array = new byte[10 + username.Length + targetHost.Length];
					}
					array[0] = 4;
					array[1] = 1;
					array[2] = (byte)(targetPort / 256);
					array[3] = (byte)(targetPort % 256);
					if (level == Level.Second)
					{
						Array.Copy(targetEndPoint.Address.GetAddressBytes(), 0, array, 4, 4);
					}
					else
					{
						array[4] = 0;
						array[5] = 0;
						array[6] = 0;
						array[7] = 1;
					}
					if (username.Length > 0)
					{
						Encoding.ASCII.GetBytes(username, 0, username.Length, array, 8);
					}
					if (level == Level.Sixth)
					{
						Encoding.ASCII.GetBytes(targetHost, 0, targetHost.Length, array, username.Length + 9);
					}
				}
				break;
			case Level.Fifth:
				// With no handshake, success is reported as soon as the proxy connection exists.
				Fail(null, asyncResult);
				return;
			}
			if (array != null)
			{
				BeginSend(array, 0, array.Length, SocketFlags.None, OnSent, this);
			}
			BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, OnReceived, this);
		}

		internal void OnReceived(IAsyncResult asyncResult)
		{
			// Once the handshake has finished, completions pass straight to receiveCallback when
			// one is set.
			if (stage == Stage.Fifth)
			{
				if (receiveCallback != null)
				{
					receiveCallback.Invoke(asyncResult);
				}
				return;
			}
			int num = 0;
			try
			{
				num = EndReceive(asyncResult);
				// A zero-byte read means the peer closed. The socket is closed and SocketException
				// 10054 (connection reset) is reported through Fail.
				if (num == 0)
				{
					Close();
					throw new SocketException(10054);
				}
			}
			catch (Exception e)
			{
				Fail(e, asyncResult);
				return;
			}
			buffer.A(ref receiveBuffer, 0, num);
			byte[] array = null;
			try
			{
				switch (level)
				{
				case Level.Fourth:
				{
					string text = buffer.F();
					// The reply is accepted only if its first four characters and characters 9-11
					// match cached strings. The remaining lines are then pulled with F until it
					// returns the CachedText32 value. A reply that is too short makes Substring
					// throw, which the outer catch reports through Fail.
					if (text.Substring(0, 4).CompareTo(StringTable.CachedText212()) == 0)
					{
						if (text.Substring(9, 3).CompareTo(StringTable.CachedText213()) != 0)
						{
							throw new Exception(StringTable.CachedText214() + text);
						}
						while (buffer.F() != StringTable.CachedText32())
						{
						}
						Fail(null, asyncResult);
						break;
					}
					throw new Exception(StringTable.CachedText215() + text);
				}
				case Level.Second:
				case Level.Sixth:
				{
					// The second reply byte must be 90. Any other value, or a failed read, is
					// reported as a failed request.
					num = 0;
					try
					{
						buffer.c();
						num = buffer.c();
						if (num != 90)
						{
							throw new Exception(StringTable.CachedText32());
						}
					}
					catch (Exception)
					{
						Fail(new Exception(StringTable.CachedText216()), asyncResult);
						return;
					}
					buffer.B();
					Fail(null, asyncResult);
					break;
				}
				case Level.Third:
					// In stage Second the second byte is the chosen method. With 0 the connect
					// request is sent at once. With 2 a username/password message follows (version
					// 1, then length-prefixed name and password) and the stage moves to Third. 255
					// or any other value fails.
					if (stage == Stage.Second)
					{
						buffer.c();
						num = buffer.c();
						if (num == 255)
						{
							Fail(new Exception(StringTable.CachedText217()), asyncResult);
							return;
						}
						if (num == 0)
						{
							// Connect request: version 5, command 1, reserved 0, address type 3
							// and a length-prefixed host, then the port big-endian. For example,
							// host "a.b" and port 443 give 10 bytes ending in 1, 187. Length bytes
							// are unchecked casts, so a value over 255 keeps only its low byte.
							array = new byte[7 + targetHost.Length];
							array[0] = 5;
							array[1] = 1;
							array[2] = 0;
							array[3] = 3;
							array[4] = (byte)targetHost.Length;
							Encoding.ASCII.GetBytes(targetHost, 0, targetHost.Length, array, 5);
							array[5 + targetHost.Length] = (byte)(targetPort / 256);
							array[6 + targetHost.Length] = (byte)(targetPort % 256);
							stage = Stage.Fourth;
						}
						else if (num == 2)
						{
							array = new byte[3 + username.Length + password.Length];
							array[0] = 1;
							array[1] = (byte)username.Length;
							Encoding.ASCII.GetBytes(username, 0, username.Length, array, 2);
							array[2 + username.Length] = (byte)password.Length;
							Encoding.ASCII.GetBytes(password, 0, password.Length, array, 3 + username.Length);
							stage = Stage.Third;
						}
						else
						{
							Fail(new Exception(StringTable.CachedText217()), asyncResult);
							return;
						}
						break;
					}
					// In stage Third the second byte of the authentication reply must be 0 before
					// the same connect request is sent.
					if (stage == Stage.Third)
					{
						buffer.c();
						num = buffer.c();
						if (num != 0)
						{
							Fail(new Exception(StringTable.CachedText216()), asyncResult);
							return;
						}
						array = new byte[7 + targetHost.Length];
						array[0] = 5;
						array[1] = 1;
						array[2] = 0;
						array[3] = 3;
						array[4] = (byte)targetHost.Length;
						Encoding.ASCII.GetBytes(targetHost, 0, targetHost.Length, array, 5);
						array[5 + targetHost.Length] = (byte)(targetPort / 256);
						array[6 + targetHost.Length] = (byte)(targetPort % 256);
						stage = Stage.Fourth;
					}
					else if (stage == Stage.Fourth)
					{
						buffer.c();
						num = buffer.c();
						if (num != 0)
						{
							Fail(new Exception(StringTable.CachedText216()), asyncResult);
							return;
						}
						buffer.B();
						Fail(null, asyncResult);
					}
					break;
				}
			}
			catch (Exception e2)
			{
				Fail(e2, asyncResult);
				return;
			}
			// A follow-up message needs another receive for the next reply, or the handshake would
			// wait forever.
			if (array != null)
			{
				BeginSend(array, 0, array.Length, SocketFlags.None, OnSent, this);
				BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, OnReceived, this);
			}
		}

		/// <summary>
		/// Before the handshake finishes, send completions are only ended, with failures going
		/// through Fail. Afterwards they pass to sendCallback if set.
		/// </summary>
		internal void OnSent(IAsyncResult asyncResult)
		{
			if (stage == Stage.Fifth)
			{
				if (sendCallback != null)
				{
					sendCallback.Invoke(asyncResult);
				}
				return;
			}
			try
			{
				EndSend(asyncResult);
			}
			catch (Exception e)
			{
				Fail(e, asyncResult);
			}
		}

		/// <summary>
		/// Serves bytes left over from the handshake first, at most readSize of them, into the
		/// destination recorded by BeginProxyReceive. Otherwise it ends a real socket receive and
		/// returns 0 on ObjectDisposedException or InvalidOperationException.
		/// </summary>
		internal int EndProxyReceive(IAsyncResult asyncResult)
		{
			if (error != null)
			{
				throw error;
			}
			if (buffer.A() > 0)
			{
				int num = buffer.A();
				if (num > readSize)
				{
					num = readSize;
				}
				Array.Copy(buffer.xu, buffer.xv, readBuffer, readOffset, num);
				buffer.A(num);
				return num;
			}
			int result = 0;
			try
			{
				result = EndReceive(asyncResult);
			}
			catch (ObjectDisposedException)
			{
			}
			catch (InvalidOperationException)
			{
			}
			return result;
		}

		/// <summary>
		/// Valid only after the handshake: an earlier call records and throws an error that later
		/// End calls also rethrow. When bytes are buffered, the callback runs inline before this
		/// returns and should call EndProxyReceive.
		/// </summary>
		internal IAsyncResult BeginProxyReceive(byte[] data, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
		{
			if (stage == Stage.Fifth)
			{
				if (buffer.A() > 0)
				{
					readBuffer = data;
					readOffset = offset;
					readSize = size;
					AsyncResult asyncResult = new AsyncResult(callback, state);
					callback(asyncResult);
					return asyncResult;
				}
				return BeginReceive(data, offset, size, flags, callback, state);
			}
			error = new Exception(StringTable.CachedText218());
			throw error;
		}

		/// <summary>
		/// Ends the handshake, with a null exception meaning success. connectCallback is set only
		/// on the proxy path.
		/// </summary>
		private void Fail(Exception exception, IAsyncResult asyncResult)
		{
			stage = Stage.Fifth;
			error = exception;
			if (connectCallback != null)
			{
				connectCallback(asyncResult);
			}
		}
	}
}
