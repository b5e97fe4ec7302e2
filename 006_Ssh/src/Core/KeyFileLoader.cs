using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography; 
using Ssh.Algorithms;
namespace Ssh.Core
{
	/// <summary>
	/// A container for KeyAlgorithm objects. Also contains functions for loading different key formats.
	/// </summary>
	internal class KeyFileLoader
	{
		internal KeyAlgorithm Algorithm=null;
		internal KeyFileLoader()
		{
		}
		/// <summary>
		/// Clears the current host key.
		/// </summary>
		internal void Reset()
		{
			Algorithm=null;
		}
		/// <summary>
		/// Loads a private key from a file.
		/// </summary>
		/// <param name="filename">The name of the file to load from.</param>
		internal void LoadFile(string filename)
		{
			var w=new System.IO.FileStream(filename ,System.IO.FileMode.Open, System.IO.FileAccess.Read);
			LoadStream(w);
			w.Close();
		}
		private void DecodeKey(SshBuffer v)//DecodeKey
		{
			try
			{
				string w=v.E();
				if(w=="ssh-rsa")
				{
					Algorithm=new RsaKey();
					v.xe=0;
					if(!Algorithm.ReadPublicKey(ref v)) throw new Exception();
					Algorithm.ReadPrivateKey(ref v);
				}
                else if (w == "ssh-dss")
                {
					Algorithm=new DssKey();
					v.xe=0;
					if(!Algorithm.ReadPublicKey(ref v)) throw new Exception();
					Algorithm.ReadPrivateKey(ref v);
                }
                else
                {
                    throw new Exception();
                }
			}
            catch (System.Exception)
            {
                Algorithm=null;
				throw new System.Exception("Invalid key format.");
			}  
		}
		private SshBuffer EncodeKey()//EncodeKey
		{
			if(Algorithm==null) throw new System.Exception("No key loaded.");
			SshBuffer v=Algorithm.GetPublicBlob();
            SshBuffer w = Algorithm.GetPrivateBlob();
            v.A(ref w.xd, 0, w.A());
			return v;
		}
		/// <summary>
		/// Loads a key from a stream object.
		/// </summary>
		/// <param name="inputStream">Stream object to load key from.</param>
		internal void LoadStream(System.IO.Stream inputStream)
		{
			SshBuffer key=new SshBuffer();
            var buffer = new byte[8192];
			try
			{
				var n=inputStream.Read(buffer, 0, 8192);
                if (n > 0)
                {
                    key.A(ref buffer, 0, n);
                }
			}
            catch (System.Exception) { }
            DecodeKey(key);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SetKeyData(byte[] value)
        {
            if (value == null) { Reset(); return; }
            SshBuffer key = new SshBuffer();
            key.A(ref value);
            DecodeKey(key);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal byte[] GetKeyData()
        {
            if (Algorithm == null) return null;
            SshBuffer value = EncodeKey();
            byte[] buffer = new byte[value.A()];
            Array.Copy(value.xd, buffer, value.A());
            return buffer;
        }
	}
}
