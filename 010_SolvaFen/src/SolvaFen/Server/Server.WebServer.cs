/*
 * Keeps HTTP-style name/value headers in a list that looks names up without regard to case, and
 * tracks user sessions that are dropped once idle past their timeout. WebHeaders serializes itself
 * as a count plus numbered name/value entries and rebuilds the same entries from them. WebSessions
 * prunes expired sessions before most reads and adds, so indexes refer to the pruned list.
 * RestoreSessionUser reads a "LoginID" cookie and attaches the session variables of a stored user
 * whose session ID matches.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Collections;
using System.Web;

namespace SolvaFen.Server
{
	[Serializable()]
	public class WebHeaders:CollectionBase, ISerializable
	{
		/// <summary>
		/// Writes "CNT" as a string, then the name of header i under key 2i and its value under
		/// 2i+1; for two headers the keys are "0" to "3".
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			int h = 0;
			info.AddValue("CNT", System.Convert.ToString(this.Count));
			for (int i = 0; (i < this.Count); i++)
			{
				WebHeader p = this[i];
				info.AddValue(System.Convert.ToString(h++), p.Name);
				info.AddValue(System.Convert.ToString(h++), p.Value);
			}
		}
		/// <summary>
		/// Reads back the layout written by GetObjectData; if any read fails, the headers added so
		/// far are kept and the rest are dropped.
		/// </summary>
		internal WebHeaders(SerializationInfo info, System.Runtime.Serialization.StreamingContext ctxt)
		{
			try
			{
				int h = 0;
				int c = System.Convert.ToInt32(info.GetString("CNT"));
				for (int i = 0; (i < c); i++)
				{
					WebHeader p = new WebHeader();
					p.Name = info.GetString(System.Convert.ToString(h++));
					p.Value = info.GetString(System.Convert.ToString(h++));
					this.Add(p);
				}
			}
			catch (Exception ex)
			{
			}
		}
		internal WebHeaders()
		{
		}
		public int Add(string Name, string Value)
		{
			WebHeader header = new WebHeader();
			header.Name = Name;
			header.Value = Value;
			return this.Add(header);
		}
		/// <summary>
		/// Compares names case-insensitively, overwrites the value of the first match and returns
		/// its index; otherwise appends a new header and returns the index Add gives.
		/// </summary>
		public int Update(string Name, string Value)
		{
			string lcName = Name.ToLower();
			int i = 0;
			foreach (WebHeader header in List)
			{
				if ((header.Name.ToLower() == lcName))
				{
					header.Value = Value;
					return i;
				}
				i++;
			}
			return Add(Name, Value);
		}
		public int Add(WebHeader Item)
		{
			int dAtA = 0;

			lock (this)
			{
				dAtA = List.Add(Item);
			}
			
			return dAtA;
		}
		public int Update(WebHeader Item)
		{
			return Update(Item.Name, Item.Value);
		}
		public void Remove(WebHeader Item)
		{
			lock (this)
			{
				List.Remove(Item);
			}
		}
		/// <summary>
		/// Each call removes the first case-insensitive match and then calls itself, so every
		/// header with that name goes; returning right after the recursive call avoids continuing
		/// the enumeration of the changed list.
		/// </summary>
		public void Remove(string Name)
		{
			string lcName = Name.ToLower();
			foreach (WebHeader header in List)
			{
				if ((header.Name.ToLower() == lcName))
				{
					List.Remove(header);
					this.Remove(Name);
					return;
				}
			}
		}
		public bool Contains(WebHeader Item)
		{
			return List.Contains(Item);
		}
		public int IndexOf(WebHeader Item)
		{
			return List.IndexOf(Item);
		}
		public int IndexOf(string name)
		{
			string lcName = name.ToLower();
			int i = 0;
			foreach (WebHeader header in List)
			{
				if ((header.Name.ToLower() == lcName))
				{
					return i;
				}
				i++;
			}
			return -1;
		}
		public bool Contains(string name)
		{
			return (this.IndexOf(name) >= 0);
		}
		public void CopyTo(WebHeader[] array, int index)
		{
			List.CopyTo((Array)array, index);
		}
		public WebHeader this[int index]
		{
			get
			{
				return ((WebHeader)(List[index]));
			}
		}
		/// <summary>
		/// Returns the first header whose name matches case-insensitively, or null when none does.
		/// </summary>
		public WebHeader this[string name]
		{
			get
			{
				string lcName = name.ToLower();
				foreach (WebHeader header in List)
				{
					if ((header.Name.ToLower() == lcName))
					{
						return header;
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Puts "\r\n" after each header's own text, including the last one.
		/// </summary>
		public override string ToString()
		{
			string result = "";
			foreach (WebHeader header in List)
			{
				result += header.ToString();
				result += "\r\n";
			}
			return result;
		}
	}

    public class WebSessions : CollectionBase
    {

         /// <summary>
         /// Walks from the end so that removing an item does not shift the unvisited ones. A
         /// timeout of zero or less never expires; with a timeout of 600, a session idle for 601
         /// seconds is removed.
         /// </summary>
         internal void PruneExpired()
        {
            for (int i = this.List.Count - 1; i >= 0; i--)
            {
                WebUser session = (WebUser)this.List[i];
                if (session.events.SessionTimeout > 0)
                {
                    if ((DateTime.Now - session.lastActivity).TotalSeconds > session.events.SessionTimeout)
                    {
                        this.Remove(session);
                    }
                }
            }
        }
         /// <summary>
         /// Prunes first, so expired sessions can't be matched, and marks this user active before
         /// looking at its cookies.
         /// </summary>
         internal void RestoreSessionUser(WebUser us)
         {
             this.PruneExpired();
             us.lastActivity = DateTime.Now;
             try
             {
                 foreach (WebHeader ck in us.currentRequest.cookies)
                 {
                     if (ck.Name == "LoginID" && ck.Value.StartsWith("WHOLE:"))
                     {
                         // Drops the first 13 characters of the cookie value, then keeps only the
                         // text before the first ';' when that ';' is not the first character.
                         string session = ck.Value.Substring(6 + 7);
                         int idx = session.IndexOf(";");
                         if (idx > 0)
                         {
                             session = session.Substring(0, idx);
                         }
                         // The loop does not stop at a match, so if several stored users share the
                         // ID, the last one's variables win.
                         foreach (WebUser o in this.List)
                         {
                             if (o.sessionVariables != null)
                             {
                                 if (o.sessionVariables.ID == session)
                                 {
                                     us.sessionVariables = o.sessionVariables;
                                 }
                             }
                         }
                     }
                 }

             }
             catch (Exception ex)
             {
             }
         }

         /// <summary>
         /// A session whose ID is non-empty and already stored is not added again; the index of the
         /// stored one is returned instead.
         /// </summary>
         internal int AddSession(WebUser Item)
         {
             this.PruneExpired();
             if (Item.sessionVariables != null)
             {
                 if (Item.sessionVariables.ID.Length > 0)
                 {
                     int i = 0;
                     foreach (WebUser o in this.List)
                     {
                         if (o.sessionVariables != null && o.sessionVariables.ID == Item.sessionVariables.ID)
                         {
                             return i;
                         }
                         i++;
                     }
                 }
             }

             int Index = 0;
             lock (this)
             {
                 Index = List.Add(Item);
             }
             return Index;
         }
        public void Remove(WebUser Item)
        {
            lock (this)
            {
                List.Remove(Item);
            }
        }
        public bool Contains(WebUser Item)
        {
            this.PruneExpired();
            return List.Contains(Item);
        }
        public int IndexOf(WebUser Item)
        {
            this.PruneExpired();
            return List.IndexOf(Item);
        }
        public void CopyTo(WebUser[] array, int index)
        {
            this.PruneExpired();
            List.CopyTo(array, index);
        }
        /// <summary>
        /// Pruning happens before the lookup, so an index obtained before a session expired may
        /// point to a different session or be out of range.
        /// </summary>
        public WebUser this[int index]
        {
            get
            {
                this.PruneExpired();
                return ((WebUser)(List[index]));
            }
        }
    }

    public class WebSessionVar
    { 
        public string Name;
        public object Value;
        /// <summary>
        /// Yields "Name=Value" using the value's own ToString.
        /// </summary>
        public override string ToString()
        {
            return this.Name + "=" + this.Value.ToString();
        }
    }

}
