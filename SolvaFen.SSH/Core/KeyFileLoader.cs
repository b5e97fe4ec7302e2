using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography; 
using Blowfish;
namespace Core
{
	/// <summary>
	/// A container for KeyAlgorithm objects. Also contains functions for loading different key formats.
	/// </summary>
	internal class KeyContainer
	{
		internal KeyAlgorithm Key=null;
		internal KeyContainer()
		{
		}
		/// <summary>
		/// Clears the current host key.
		/// </summary>
		internal void Reset()
		{
			Key=null;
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
				string w=v.ReadString();
				if(w=="ssh-rsa")
				{
					Key=new RsaKey();
					v.Start=0;
					if(!Key.ReadPublicKey(ref v)) throw new Exception();
					Key.ReadPrivateKey(ref v);
				}
                else if (w == "ssh-dss")
                {
					Key=new DssKey();
					v.Start=0;
					if(!Key.ReadPublicKey(ref v)) throw new Exception();
					Key.ReadPrivateKey(ref v);
                }
                else
                {
                    throw new Exception();
                }
			}
            catch (System.Exception)
            {
                Key=null;
				throw new System.Exception("Invalid key format.");
			}  
		}
		private SshBuffer EncodeKey()//EncodeKey
		{
			if(Key==null) throw new System.Exception("No key loaded.");
			SshBuffer v=Key.WritePublicKey();
            SshBuffer w = Key.WritePrivateKey();
            v.WriteRange(ref w.Data, 0, w.Available());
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
				int n;
                while ((n = inputStream.Read(buffer, 0, 8192)) > 0)
                {
                    key.WriteRange(ref buffer, 0, n);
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
            key.WriteBytes(ref value);
            DecodeKey(key);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal byte[] GetKeyData()
        {
            if (Key == null) return null;
            SshBuffer value = EncodeKey();
            byte[] buffer = new byte[value.Available()];
            Array.Copy(value.Data, buffer, value.Available());
            return buffer;
        }
	}
}
