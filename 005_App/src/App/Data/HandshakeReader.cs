/*
 * Loads a stored key message from a file, a stream or a byte array, and writes it back out as
 * bytes. The first string in the buffer selects ServerKeyMessage or EcdhMessage. The read position
 * is then reset to 0 so the chosen type rereads that string in its own header. The parsed object
 * is kept in State, and Payload serializes it as header followed by body.
 */
using System;
using App.Strings;
using Ciphers;

namespace App.Data;

internal class HandshakeReader
{
	internal ProtocolMessage State;

	internal HandshakeReader()
	{
	}

	internal void Reset()
	{
		State = null;
	}

	internal void LoadFile(string path)
	{
		System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
		try
		{
			ReadFrom(fileStream);
		}
		finally
		{
			// Closes the stream even when parsing throws.
			fileStream.Close();
		}
	}

	private void Load(MessageBuffer buffer)
	{
		try
		{
			string text = buffer.E();
			if (text == StringTable.CachedText92())
			{
				State = new ServerKeyMessage();
				// Rewinds to the start because ReadHeader checks the type string again.
				buffer.xv = 0;
				if (!State.ReadHeader(ref buffer))
				{
					throw new Exception(StringTable.CachedText32());
				}
				State.ReadBody(ref buffer);
			}
			else
			{
				if (!(text == StringTable.CachedText170()))
				{
					throw new Exception(StringTable.CachedText32());
				}
				State = new EcdhMessage();
				buffer.xv = 0;
				if (!State.ReadHeader(ref buffer))
				{
					throw new Exception(StringTable.CachedText32());
				}
				State.ReadBody(ref buffer);
			}
		}
		catch (Exception)
		{
			// Every failure, including an unknown type or a failed header, clears State and is
			// rethrown as one exception with a fixed message, so the inner cause is not passed on.
			State = null;
			throw new Exception(StringTable.CachedText171());
		}
	}

	private MessageBuffer BuildMessage()
	{
		if (State == null)
		{
			throw new Exception(StringTable.CachedText172());
		}
		MessageBuffer m = State.WriteHeader();
		MessageBuffer m2 = State.WriteBody();
		// Appends the body bytes after the header in the same buffer.
		m.A(ref m2.xu, 0, m2.A());
		return m;
	}

	/// <summary>
	/// The stream is read in chunks of up to 8192 bytes until it ends. Read errors are ignored,
	/// and Load then fails on the empty buffer.
	/// </summary>
	internal void ReadFrom(System.IO.Stream stream)
	{
		MessageBuffer m = new MessageBuffer();
		byte[] array = new byte[8192];
		try
		{
			int num;
			while ((num = stream.Read(array, 0, 8192)) > 0)
			{
				m.A(ref array, 0, num);
			}
		}
		catch (Exception)
		{
		}
		Load(m);
	}

	internal byte[] Payload
	{
		get
		{
			// Returns null when nothing is loaded, rather than the exception BuildMessage would
			// throw.
			if (State == null)
			{
				return null;
			}
			MessageBuffer m = BuildMessage();
			byte[] array = new byte[m.A()];
			Array.Copy(m.xu, array, m.A());
			return array;
		}
		set
		{
			// Setting null clears State instead of parsing.
			if (value == null)
			{
				Reset();
				return;
			}
			MessageBuffer m = new MessageBuffer();
			m.A(ref value);
			Load(m);
		}
	}
}
