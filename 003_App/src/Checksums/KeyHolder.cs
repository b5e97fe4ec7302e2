/*
 * Holds one key codec and routes loading, export and checks through it; the codec is picked from
 * the data's format marker or the XML root name. Binary input from a file, stream or byte array is
 * collected into a LineReader and passed to Load. XML goes to LoadXml, which fills codec
 * parameters by element name. Export and GetPayload join public and private data. While no codec
 * is loaded, Validate returns false, GetPayload returns null and Export throws.
 */
using System;
using System.Xml;
using System.IO;
using SolvaFen.Exceptions.FtpDLX;
using App.SecureSocket;
using App.Text;

namespace Checksums
{
	class KeyHolder
	{
		internal KeyCodec activeCodec;
		
		internal KeyHolder()
		{

		}
		
		internal void Reset()
		{
		    activeCodec = null;
		}
		
		internal void LoadFromFile(string path)
		{
		    FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
		    LoadStream(stream);
		    stream.Close();
		}
		
		internal void LoadXml(string xml)
		{
		    XmlDocument document = new XmlDocument();
		    // A null XmlResolver stops the document from resolving external resources while it
		    // parses.
		    document.XmlResolver = null;
		    document.LoadXml(xml);
		    
		    // Root names are lowercased before the comparison. Any other root throws without
		    // changing activeCodec.
		    if(document.DocumentElement.Name.ToLower() == StringTable.GetText127())
		    {
		        activeCodec = new ElementCodec();
		    }
		    else if(document.DocumentElement.Name.ToLower() == StringTable.GetText128())
		    {
		        activeCodec = new DocumentCodec();
		    }
		    else
		    {
		        throw new GeneralException(StringTable.GetText129());
		    }
		    
		    // The foreach casts every child node to XmlElement, so a text or comment child makes
		    // it throw. Each element's name and inner text are passed on as a parameter.
		    foreach(XmlElement element in document.DocumentElement.ChildNodes)
		    {
                activeCodec.SetParameter(element.Name, element.InnerText);
		    }
		}
		
		private void Load(LineReader reader)
		{
		    try
		    {
		        // The leading string picks the codec. Position goes back to 0 so that ReadHeader
		        // reads from the start, including the format string.
		        string format = reader.ReadString();
		        if(format == StringTable.GetText130())
		        {
		            activeCodec = new ElementCodec();
		            reader.Position = 0;
		            
		            if(!activeCodec.ReadHeader(ref reader))
		            {
		                throw new GeneralException(StringTable.GetText000());
		            }
		            
		            activeCodec.ReadBody(ref reader);
		        }
		        else if(format == StringTable.GetText131())
		        {
		            activeCodec = new DocumentCodec();
		            reader.Position = 0;
		            
		            if(!activeCodec.ReadHeader(ref reader))
		            {
		                throw new GeneralException(StringTable.GetText000());
		            }
		            
		            activeCodec.ReadBody(ref reader);
		        }
		        else
		        {
		            throw new GeneralException(StringTable.GetText000());
		        }
		    }
		    catch(Exception)
		    {
		        // Every failure ends here, including the format and header errors thrown above.
		        // The codec is dropped and one general error replaces the original.
		        activeCodec = null;
		        throw new GeneralException(StringTable.GetText132());
		    }
		}
		
		internal LineReader GetResult()
		{
            return Export(true);
		}

        /// <summary>
        /// Returns public data first, with private data appended when includePrivate is true;
        /// GetResult always asks for it.
        /// </summary>
        internal LineReader Export(bool includePrivate)
        {
            if (activeCodec == null)
            {
                throw new GeneralException(StringTable.GetText133());
            }

            LineReader result = activeCodec.GetPublicData();

            if (includePrivate)
            {
                LineReader privatePart = activeCodec.GetPrivateData();
                // Appends only GetLength bytes, not the whole Buffer.
                result.Write(ref privatePart.Buffer, 0, privatePart.GetLength());
            }
            
            return result;
        }
		
		internal void LoadStream(Stream stream)
		{
		    LineReader reader = new LineReader();
		    byte[] chunk = new byte[8192];

            // Read errors are ignored, so whatever was read before a failure still goes to Load.
            try
            {
                int read;

                while ((read = stream.Read(chunk, 0, 8192)) > 0)
                {
                    reader.Write(ref chunk, 0, read);
                }
            }
            catch (Exception)
            {

            }
			
			Load(reader);
		}
		
		internal bool Validate(byte[] data)
		{
            if (activeCodec == null)
            {
                return false;
            }

            return activeCodec.Verify(data);
		}
		
		/// <summary>
		/// Null clears the codec instead of failing; any other data replaces the codec through
		/// Load.
		/// </summary>
		internal void SetPayload(byte[] data)
		{
		    if(data == null)
		    {
		        Reset();
		        return;
		    }

		    LineReader reader = new LineReader();
		    reader.Write(ref data);
		    
		    Load(reader);
		}
		
		internal byte[] GetPayload()
		{
            if (activeCodec == null)
            {
                return null;
            }

		    LineReader reader = GetResult();
		    // Copies only the used part of the buffer into an array of exact size.
		    byte[] payload = new byte[reader.GetLength()];
            Array.Copy(reader.Buffer, payload, reader.GetLength());
		    return payload;
		}
	}
}
