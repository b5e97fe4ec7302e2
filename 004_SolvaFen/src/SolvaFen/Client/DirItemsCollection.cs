/*
 * Turns the text of a remote directory listing into DirItem objects and keeps them in a typed
 * list. ParseListing reads lines from a LineReader and lets a first header line choose the format.
 * It hands every other line to ParseLine, which calls the parser for a known format. In Auto mode,
 * ParseLine tries the parsers in a fixed order and writes the first success back through its ref
 * argument, so later lines go straight to that parser. A parser returns null for a line it cannot
 * read, and exceptions are swallowed, so a bad line is skipped. PendingFileName carries a name
 * from one ParseVms call to the next.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Ssh.Core;

namespace SolvaFen.Client
{
	public class DirItemsCollection : CollectionBase
	{
		/// <summary>
		/// Records the format passed to ParseListing; detection during parsing changes only a local
		/// copy, never this field.
		/// </summary>
		internal DirFormats		Format = DirFormats.Auto;
		/// <summary>
		/// Item from the most recent line that reached ParseLine, or null when that line was not
		/// recognised.
		/// </summary>
		internal DirItem			CurrentItem = null;
		/// <summary>
		/// A name read by ParseVms from a line that had no size yet; a later line consumes it, and
		/// ParseListing clears it at the start of each listing.
		/// </summary>
		internal string		PendingFileName;
		/// <summary>
		/// Lower-case three-letter month abbreviations; the index plus one is the month number
		/// GetMonthNumber returns.
		/// </summary>
		string[] MonthNames = {"jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"};
		/// <summary>
		/// Copied into the Zone of every item the parsers build, which decides whether its public
		/// time properties read back as local time.
		/// </summary>
		internal TimezonesEnum	Timezone;
		/// <summary>
		/// Appends every recognised entry of one listing to this collection; items already present
		/// are kept, not cleared.
		/// </summary>
		internal void ParseListing(ref LineReader stringReader, DirFormats format)
		{
			Format = format;
			// Clears a name left from an earlier listing so it cannot attach to this listing's
			// first entry.
			PendingFileName = "";
			bool	IsFirst = true;
			string sLine = "";
			// Sub-parser for GXS listings: 1 after a "Type  Name" header, 2 after the queue
			// header, 0 otherwise; with 0 no GXS line is ever accepted.
			int tType = 0;
			while(sLine != null)
			{
                // When the reader returns no line, a CRLF is appended and the read tried once
                // more; if that still yields null the loop ends.
                sLine = stringReader.ReadLine();
                if (sLine == null)
                {
                    stringReader.Append("\r\n");
                    sLine = stringReader.ReadLine();
                }
				if (sLine != null)
				{
					// Any exception from the header checks or from ParseLine is swallowed, so an
					// unreadable line is dropped and parsing goes on with the next.
					try
					{
						// Header checks apply only to the first line; a first line shorter than
						// five characters makes Substring throw, and the catch drops that line.
						if (IsFirst && sLine.Substring(0,5) == "total")
						{
							// A header line only sets the local format and is never added as an
							// entry; every later line then skips Auto detection.
							format = DirFormats.UNIX;
						}
						else if (IsFirst && sLine.IndexOf("Type  Name") >= 0)
						{
							//Gentran: NetSync Server
							format = DirFormats.GXS;
							tType = 1;
						}
						else if (IsFirst && sLine.IndexOf("Sender                     ILOG         IC Control#     Sent (UTC)     Mfile") >= 0)
						{
							//Gentran: NetSync Server UNANT Queue
							format = DirFormats.GXS;
							tType = 2;
						}					
						else if (IsFirst && sLine == "Volume Unit    Referred Ext Used Recfm Lrecl BlkSz Dsorg Dsname")
						{
							format = DirFormats.MVS;
						}
						else if (IsFirst && (sLine.StartsWith("Directory ") || sLine.StartsWith("Total of ")))
						{
							format = DirFormats.VMS;
						}
						else
						{
							// format goes by ref, so once Auto detection succeeds here the same
							// parser handles the rest of the listing.
							CurrentItem = ParseLine(sLine, ref format, tType);
							if (CurrentItem != null)
							{
								CurrentItem.FullLine = sLine;
								Add(CurrentItem);
							}
						}
					}
					catch(Exception)
					{
					}
				}
                // The loop also ends once the reader reports fewer than two characters remaining,
                // even right after a line was returned.
                if (stringReader.Remaining() < 2)
                    sLine = null;
				IsFirst = false;
			}
		}

		/// <summary>
		/// Returns an item for one line, or null, using the parser for format; in Auto mode the
		/// first parser that returns non-null wins and its format is written back.
		/// </summary>
		internal DirItem ParseLine(string dirLine, ref DirFormats format, int tType)
		{
			DirItem		TempItem = null;
			switch(format)
			{
				// Order decides the format for the whole listing. ParseMigrated accepts any line
				// with a non-empty token unless a conversion in it throws, so ParseL8 and
				// ParseIbmPos are reached only in those two cases.
				case DirFormats.Auto:
					try
					{
						TempItem = ParseUnix(dirLine);
						if (TempItem != null)
						{
							format = DirFormats.UNIX;
							return TempItem;
						}
					}
					catch(Exception) {}
					try
					{
						TempItem = ParseAzure(dirLine);
						if (TempItem != null)
						{
							format = DirFormats.Azure;
							return TempItem;
						}
					}
					catch(Exception) {}

					try
					{
						TempItem = ParseWindows(dirLine);
						if (TempItem != null)
						{
							format = DirFormats.Windows;
							return TempItem;
						}
					}
					catch(Exception) {}
					try
					{
						TempItem = ParseVShell(dirLine);
						if (TempItem != null)
						{
							format = DirFormats.VShell;
							return TempItem;
						}
					}
					catch(Exception) {}

					try
					{
						TempItem = ParseAS400(dirLine);
						if (TempItem != null)
						{
							format = DirFormats.AS400;
							return TempItem;
						}
					}
					catch(Exception) {}

					try
					{
						TempItem = ParseVms(dirLine);
						if (TempItem != null)
						{
							format = DirFormats.VMS;
							return TempItem;
						}
					}
					catch(Exception) {}
					// With tType 0 neither GXS parser runs, TempItem stays null and detection
					// moves on.
					try
					{
						switch(tType)
						{
							case 1:
								TempItem = ParseTypedEntry(dirLine);
								break;
							case 2:
								TempItem = ParseGxsEntry(dirLine);
								break;
						}
						if (TempItem != null)
						{
							format = DirFormats.GXS;
							return TempItem;
						}
					}
					catch(Exception) {}

					try
					{
						TempItem = ParseMigrated(dirLine);
						if (TempItem != null)
						{
							format = DirFormats.MVS;
							return TempItem;
						}
					}
					catch(Exception) {}

					try
					{
						TempItem = ParseL8(dirLine);
						if (TempItem != null)
						{
							format = DirFormats.L8;
							return TempItem;
						}
					}
					catch(Exception) {}

					try
					{
						TempItem = ParseIbmPos(dirLine);
						if (TempItem != null)
						{
							format = DirFormats.IBMPOS;
							return TempItem;
						}
					}
					catch(Exception) {}

					// No parser accepted the line; format stays Auto, so the next line is tried
					// against all of them again.
					return null;

				case DirFormats.UNIX:
					return ParseUnix(dirLine);

				case DirFormats.Azure:
                    return ParseAzure(dirLine);

				case DirFormats.Windows:
					return ParseWindows(dirLine);

				case DirFormats.VShell:
					return ParseVShell(dirLine);
			
				case DirFormats.AS400:
					return ParseAS400(dirLine);

				case DirFormats.VMS:
					return ParseVms(dirLine);

				// GXS needs the sub-type set by the header; without it every line returns null.
				case DirFormats.GXS:
					switch(tType)
					{
						case 1:
							return ParseTypedEntry(dirLine);
						case 2:
							return ParseGxsEntry(dirLine);
						default:
							return null;
					}

				case DirFormats.MVS:
					return ParseMigrated(dirLine);

				case DirFormats.L8:
					return ParseL8(dirLine);

				case DirFormats.IBMPOS:
					return ParseIbmPos(dirLine);
			}
			return null;
		}

		/// <summary>
		/// Walks an ls -l style line character by character. Each time a token ends, the current
		/// state decides which field it is. Once the time or year token is read (state 8), the rest
		/// of the line, spaces included, becomes the name. The first character sets the type: b, c,
		/// p and s lines are accepted with type Unknown, and anything else is rejected.
		/// </summary>
		internal DirItem ParseUnix(string dirLine)
		{
			char[]	dirChar = dirLine.ToCharArray();
			byte[]	buf = Encoding.UTF8.GetBytes(dirChar);
			DirItem	item = new DirItem();
			item.Zone = Timezone;
			switch(dirChar[0])
			{
				case 'd':
					item.Type = DirItemTypes.Directory;
					break;
				case 'l':
					item.Type = DirItemTypes.Symlink;
					break;
				case '-':
					item.Type = DirItemTypes.File;
					break;
				case 'b':
				case 'c':
				case 'p':
				case 's':
					break;
				default:
					return null;
			}
			int		state = 1;
			bool		NumFileCluster = false;
			int		start = 0;
			int		len,i;
			int		day,month,year,hour,minute;
			// Date parts start at today, so a missing month or year falls back to the current one;
			// hour and minute default to midnight.
			day = DateTime.Now.Day;
			month = DateTime.Now.Month;
			year = DateTime.Now.Year;
			hour = 0;
			minute = 0;
			// Index 0 was already checked, so the scan starts at 1; a token ends at a space
			// following a non-space, and start then holds that token's first character.
			for (i=1; (state != 8) && i<dirChar.Length;i++)
			{
				if (dirChar[i] == ' ' && dirChar[i-1] != ' ')
				{
					switch(state)
					{
						case 1:
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							item.Permissions = dirLine.Substring(start, len);
							state = 2;
							break;
						case 2:
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							item.Extra1 = dirLine.Substring(start, len);
							state = 3;
							// A six-character second token starting with 'f' jumps to the group
							// state, so the next token is stored as Group and Owner stays empty.
							if ((i-start) == 6 && dirChar[start] == 'f') state = 4;
							break;
						case 3:
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							item.Owner = dirLine.Substring(start,len);
							state = 4;
							break;
						case 4:
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							item.Group = dirLine.Substring(start,len);
							state = 5;
							start += len;
							int s = 0;
							while (s < len && dirChar[start+s] >= '0' && dirChar[start+s] <= '9') s++;
							if (s == len)
							{
								NumFileCluster = true;
								item.Size = Convert.ToInt64(dirLine.Substring(start, len));
							}
							start += len;
							break;
						// Tokens are read in this state until a month name appears, so listings
						// with or without a separate size column both work; the first non-month
						// token becomes the size.
						case 5:
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							month = GetMonthNumber(dirLine.Substring(start, len));
							if (month > 0)
							{
								// A month name with no size yet makes the token stored as Group
								// the size; if it is not numeric, Size stays zero.
								if (!NumFileCluster)
								{
									NumFileCluster = true;
									try
									{
										item.Size = item.Size = Convert.ToInt64(item.Group);
									}
									catch(Exception) {}
								}
								state = 6;
							}
							else
							{
								// A non-month token becomes the size and the state stays 5. In
								// "-rw-r--r-- 1 owner group 1234 <month> 5 10:30 name", 1234 sets
								// Size here and the month name on the next pass moves to state 6.
								if (!NumFileCluster)
								{
									NumFileCluster = true;
									item.Size = Convert.ToInt64(dirLine.Substring(start, len));
								}
								else
								{
									// A second non-month token after the size falls back to the
									// current month and moves on, so the next token is read as the
									// day.
									month = DateTime.Now.Month;
									state = 6;
								}
							}
							break;
						case 6:
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							day = Convert.ToInt16(dirLine.Substring(start, len));
							state = 7;
							break;
						case 7:
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							string HourMin = dirLine.Substring(start, len);
							// A token with a colon is a time of day with no year, so the current
							// year is assumed.
							if (HourMin.IndexOf(':') >= 0)
							{
								string[] hourmin = HourMin.Split(':');
								hour = Convert.ToInt16(hourmin[0]);
								minute = Convert.ToInt16(hourmin[1]);
								// t2 is the length of the next six months in file-time ticks.
								long t1 = DateTime.Now.AddMonths(6).ToFileTimeUtc();
								long t2 = t1 - DateTime.Now.ToFileTimeUtc();
								item.ModificationTime = new DateTime(year, month, day, hour, minute, 0);
								// A stamp more than about six months from now that lies in the
								// future is moved back one year, so a month later than the current
								// one reads as last year.
								if (Math.Abs(DateTime.Now.ToFileTimeUtc() - item.ModificationTimeUtc.ToFileTimeUtc()) > t2)
								{
									if (item.ModificationTimeUtc >= DateTime.Now)
									{
										item.ModificationTimeUtc = item.ModificationTime.AddYears(-1);
									}
								}
							}
							else
							{
								// Otherwise the token is a year and the time stays midnight; a
								// year below 1900 gains 1900, so 99 becomes 1999.
								year = Convert.ToInt16(dirLine.Substring(start, len));
								if (year < 1900)
									year += 1900;
								item.ModificationTime = new DateTime(year, month, day, hour, minute, 0);
							}
							state = 8;
							break;
					}
					start = i+1;
					while(start < dirChar.Length && dirChar[start] == ' ') start++;
				}
			}
			try
			{
				// A line ending in state 5 with ".." left over is accepted as the entry named
				// "..".
				if (state == 5 && dirLine.Substring(start) == "..")
				{
					state = 8;
				}
			}
			catch(Exception) {}

			if (state == 8)
			{
				// start already skips the spaces after the time or year, so the name keeps its
				// inner spaces.
				item.Name = dirLine.Substring(start);
				try
				{
					if (item.Name.EndsWith("/"))
						item.Name = item.Name.Substring(0, item.Name.Length-1);
				}
				catch(Exception) {}
				// The stamp was built with an unspecified kind; ToUniversalTime treats that as
				// local time and shifts it to UTC.
				item.ModificationTimeUtc = item.ModificationTimeUtc.ToUniversalTime();
				if (item.Type == DirItemTypes.Symlink)
				{
					// For a symlink the " -> target" part is cut off, leaving only the link's own
					// name.
					int start2 = item.Name.IndexOf(" -> ");
					if (start2 >= 0)
						item.Name = item.Name.Substring(0, start2);
				}
				return item;
			}
			else
				return null;
		}

		/// <summary>
		/// Uses the same token-walking loop as ParseUnix on a fixed field order: permissions,
		/// owner, group, size, an ignored token, day, month name, year, H:mm:ss and another ignored
		/// token. The name follows, and only a line reaching state 11 is accepted.
		/// </summary>
		internal DirItem ParseAzure(string dirLine)
		{
			char[]	dirChar = dirLine.ToCharArray();
			byte[]	buf = Encoding.UTF8.GetBytes(dirChar);
			DirItem	item = new DirItem();
            item.Zone = Timezone;
			switch(dirChar[0])
			{
				case 'd':
					item.Type = DirItemTypes.Directory;
					break;
				case 'l':
					item.Type = DirItemTypes.Symlink;
					break;
				case '-':
					item.Type = DirItemTypes.File;
					break;
				case 'b':
				case 'c':
				case 'p':
				case 's':
					break;
				default:
					return null;
			}
			int		state = 1;
			int		start = 0;
			int		len,i;
			int		day,month,year;
			day = DateTime.Now.Day;
			month = DateTime.Now.Month;
			year = DateTime.Now.Year;
			for (i=1; (state != 11) && i<dirChar.Length;i++)
			{
				if (dirChar[i] == ' ' && dirChar[i-1] != ' ')
				{
					switch(state)
					{
						case 1:			//Permissions
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							item.Permissions = dirLine.Substring(start, len);
							state = 2;
							break;
						case 2:			//Owner
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							item.Owner = dirLine.Substring(start,len);
							state = 3;
							break;
						case 3:			//Group
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							item.Group = dirLine.Substring(start,len);
							state = 4;
							break;
						case 4:			//File size
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							state = 5;
							int s = 0;
							while (s < len && dirChar[start+s] >= '0' && dirChar[start+s] <= '9') s++;
							// A size token with any non-digit character rejects the whole line.
							if (s == len)
								item.Size = Convert.ToInt64(dirLine.Substring(start, len));
							else
								return null;
							break;
						case 5:
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							state = 6;
							break;
						case 6:			//Day
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							day = Convert.ToInt16(dirLine.Substring(start, len));
							state = 7;
							break;
						case 7:			//Month
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							// GetMonthNumber returns 0 for an unknown month name, which rejects
							// the line.
							month = GetMonthNumber(dirLine.Substring(start, len));
							if (month > 0)
								state = 8;
							else
								return null;
							break;
						case 8:			//Year
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							year = Convert.ToInt32(dirLine.Substring(start, len));
							if (year > 0)
								state = 9;
							else
								return null;
							break;
						case 9:			//Time in HH:mm:ss
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							string[] tHMS = dirLine.Substring(start, len).Split(':');
							// Only a three-part time is accepted; a two-part time rejects the
							// line.
							if (tHMS.Length == 3)
                            {
                                DateTime dt = new DateTime(year, month, day, Convert.ToInt32(tHMS[0]), Convert.ToInt32(tHMS[1]), Convert.ToInt32(tHMS[2]));
                                item.ModificationTime = dt;
                                state = 10;
                            }
							else
								return null;
							break;
						case 10:
							len = 0;
							while(dirChar[start+len] != ' ') len++;
							state = 11;
							break;
					}
					start = i+1;
					while(start < dirChar.Length && dirChar[start] == ' ') start++;
				}
			}
			try
			{
				if (state == 5 && dirLine.Substring(start) == "..")
				{
					state = 8;
				}
			}
			catch(Exception) {}

			if (state == 11)
			{
				item.Name = dirLine.Substring(start);
				try
				{
					if (item.Name.EndsWith("/"))
						item.Name = item.Name.Substring(0, item.Name.Length-1);
				}
				catch(Exception) {}
				item.ModificationTimeUtc = item.ModificationTimeUtc.ToUniversalTime();
				if (item.Type == DirItemTypes.Symlink)
				{
					int start2 = item.Name.IndexOf(" -> ");
					if (start2 >= 0)
						item.Name = item.Name.Substring(0, start2);
				}
				return item;
			}
			else
				return null;
		}

		/// <summary>
		/// Case-insensitive lookup of a three-letter month abbreviation: "Jan" gives 1 and "DEC"
		/// gives 12. Anything else, full month names included, gives 0, which callers treat as "not
		/// a month" or pass to DateTime, which throws.
		/// </summary>
		internal int GetMonthNumber(string sMonth)
		{
			sMonth = sMonth.ToLower();
			for(int i = 0; i < MonthNames.Length; i++)
				if (MonthNames[i] == sMonth)
					return i+1;
			return 0;
		}

		/// <summary>
		/// Reads a line starting with a digit: month-day-year, hour:minute with an optional A or P,
		/// then a size or a non-numeric marker, then the name. Each scan throws on a missing
		/// delimiter, which rejects the line.
		/// </summary>
		internal DirItem ParseWindows(string dirLine)
		{
			char[]	dirChar = dirLine.ToCharArray();
			byte[]	buf = Encoding.UTF8.GetBytes(dirChar);
			DirItem	item = new DirItem();
			item.Zone = Timezone;
			int		state = 0;
			int		start = 0;
			int		len;
			int		day = DateTime.Now.Day;;
			int		month = DateTime.Now.Month;
			int		year = DateTime.Now.Year;
			int		hour = 0;
			int		minute = 0;
			
			if (dirChar[0] >= '0' && dirChar[0] <= '9')
			{
				len = 0;
				while(dirChar[start+len] != '-') len++;
				month = Convert.ToInt32(dirLine.Substring(start, len));
				start += len+1;;

				len = 0;
				while(dirChar[start+len] != '-') len++;
				day = Convert.ToInt32(dirLine.Substring(start, len));
				start += len+1;;

				len = 0;
				while(dirChar[start+len] != ' ') len++;
				year = Convert.ToInt32(dirLine.Substring(start, len));
				// Years are widened in two steps: 5 becomes 1905 and then 2005, 98 becomes 1998,
				// and a four-digit year stays as it is.
				if (year < 1900)
					year = year + 1900;
                if (year < 1950)
                    year = year + 100;

                start += len+1;;

                while (dirChar[start] == ' ')
                    start++;

                len = 0;
				while(dirChar[start+len] != ':') len++;
				hour = Convert.ToInt32(dirLine.Substring(start, len));
				start += len+1;

				len = 0;
				while(dirChar[start+len] >= '0' && dirChar[start+len] <= '9') len++;
				minute = Convert.ToInt32(dirLine.Substring(start, len));
				start += len;

				// The letter after the minutes turns a 12-hour clock into 24 hours: 3 with P gives
				// 15, 12 with P stays 12, and 12 with A gives 0.
				if (dirChar[start] == 'P' || dirChar[start] == 'p')
				{
					if (hour != 12)
						hour += 12;
				}
				else if (dirChar[start] == 'A' || dirChar[start] == 'a')
				{
					if (hour == 12)
						hour = 0;
				}

				item.ModificationTime = new DateTime(year, month, day, hour, minute, 0);

				while(dirChar[start] != ' ') start++;
				while(dirChar[start] == ' ') start++;
				
				len = 0;
                while (dirChar[start + len] != ' ') len++;

                // A token starting with a digit is a file size; any other token marks a directory
                // and Size stays zero.
                if (dirChar[start] >= '0' && dirChar[start] <= '9')
                {
                    item.Size = Convert.ToInt64(dirLine.Substring(start, len));
                    item.Type = DirItemTypes.File;
                }
                else
					item.Type = DirItemTypes.Directory;
                start += len + 1;

				while(dirChar[start] == ' ') start++;
				len = 0;
				while((start+len) < dirChar.Length && dirChar[start+len] != '/') len++;
				item.Name = dirLine.Substring(start, len);

				return item;
			}
			return null;
		}

		/// <summary>
		/// Reads a line of size, month name, day, year, time and name, allowing runs of spaces and
		/// punctuation after the day and year.
		/// </summary>
		internal DirItem ParseVShell(string dirLine)
		{
            // Splitting on single spaces yields empty strings for repeated spaces, so the two
            // passes below first count and then copy only non-empty tokens.
            var	pieces = dirLine.Trim().Split(' ');
			int		x = 0;
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i] != "")
					x++;
			}
            var	new_pieces = new string[x];
			x = 0;
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i] != "")
					new_pieces[x++] = pieces[i];
			}
			DirItem	item = new DirItem();
			item.Zone = Timezone;
			if (new_pieces.Length >= 6)
			{
				// Tokens after the sixth are joined back onto the name with single spaces, so
				// names with spaces survive, though runs of spaces in them shrink to one.
				for (int i = 6; i < new_pieces.Length; i++)
				{
					new_pieces[5] += " ";
					new_pieces[5] += new_pieces[i];
				}
				try
				{
					// The size is read as a 64-bit value. A value that doesn't parse throws, and
					// the catch leaves the name empty so the line is rejected.
					item.Size = Convert.ToInt64(new_pieces[0]);	//File size
					int m = GetMonthNumber(new_pieces[1]);	//Month
					// Dots and commas are blanked and trimmed, so tokens such as "12," or "7."
					// still convert.
					new_pieces[3] = new_pieces[3].Replace('.', ' ');
					new_pieces[3] = new_pieces[3].Replace(',', ' ');
					new_pieces[3] = new_pieces[3].Trim();
					new_pieces[2] = new_pieces[2].Replace('.', ' ');
					new_pieces[2] = new_pieces[2].Replace(',', ' ');
					new_pieces[2] = new_pieces[2].Trim();
					item.ModificationTime = new DateTime(Convert.ToInt32(new_pieces[3]), m, Convert.ToInt32(new_pieces[2]));
					var tHMS = new_pieces[4].Split(':');
					// The time may have three or two parts; a time that fails to convert is
					// ignored and the date keeps midnight.
					if (tHMS.Length == 3)
					{
						try
						{
							TimeSpan ts = new TimeSpan(Convert.ToInt32(tHMS[0]), Convert.ToInt32(tHMS[1]), Convert.ToInt32(tHMS[2]));
							item.ModificationTime = item.ModificationTime.Add(ts);
						}
						catch(Exception) {}
					}
					else if (tHMS.Length == 2)
					{
						try
						{
							TimeSpan ts = new TimeSpan(Convert.ToInt32(tHMS[0]), Convert.ToInt32(tHMS[1]), 0);
							item.ModificationTime = item.ModificationTime.Add(ts);
						}
						catch(Exception) {}
					}
					// The name is set only after the date converted, so an unknown month or bad
					// day also ends with an empty name.
					item.Name = new_pieces[5];
					item.Type = DirItemTypes.File;
					// A trailing slash or backslash marks a directory and is removed from the
					// name.
					if (item.Name.EndsWith("/") || item.Name.EndsWith("\\"))
					{
						item.Name = item.Name.Substring(0, item.Name.Length-1);
						item.Type = DirItemTypes.Directory;
					}
				}
				catch(Exception) {}
				if (item.Name.Length > 0)
					return item;
			}
            return null;
		}

		/// <summary>
		/// The third token is read as a year/month/day date and the fifth as a count multiplied by
		/// 47476 to give Size. The name is the last non-empty token. A line whose first token is
		/// "Migrated" keeps type Unknown and sets only its name.
		/// </summary>
		internal DirItem ParseMigrated(string dirLine)
		{
			var	pieces = dirLine.Split(' ');
			DirItem	item = new DirItem();
			item.Zone = Timezone;
			bool	bHit = false;
			int		state = 0;
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i].Length > 0)
				{
					// Only the first token can set bHit; once set it stays true for the rest of
					// the line.
					if (state == 0 && pieces[i] == "Migrated")
					{
						item.Type = DirItemTypes.Unknown;
						bHit = true;
					}
					// Assigned for every token, so the name ends as the last one.
					item.Name = pieces[i];
					if (!bHit)
					{
						item.Type = DirItemTypes.File;
						if (state == 2)
						{
                            var pisces = pieces[i].Split('/');
							if (pisces.Length > 2)
							{
								item.ModificationTime = new DateTime(Convert.ToInt32(pisces[0]), Convert.ToInt32(pisces[1]), Convert.ToInt32(pisces[2]));
							}
						}
						if (state == 4)
						{
							// A non-numeric fifth token throws here, and the exception leaves this
							// method for the caller's catch.
							item.Size = Convert.ToInt32(pieces[i])*47476;
						}
					}
					state++;
				}
			}
			if (item.Name.Length > 0)
				return item;
			return null;
		}

		/// <summary>
		/// Reads a line of "fact=value" pairs separated by ';', followed by "; " and the name.
		/// </summary>
		internal DirItem ParseFacts(string dirLine)
		{
			var dirItem = new DirItem();
			dirItem.Zone = Timezone;
			// Everything after the first "; " is the name, so a name that itself contains "; "
			// stays whole.
			int spaceFind = dirLine.IndexOf("; ");
			if (spaceFind >= 0)
			{
				dirItem.Name = dirLine.Substring(spaceFind+2);
				dirLine = dirLine.Substring(0, spaceFind);
			}
			var pieces = dirLine.Split(';');
			spaceFind = 0;
            for (int i = 0; i < pieces.Length; i++)
            {
                if (pieces[i].Length > 0)
                {
                    var piece = pieces[i].Trim();
                    var findEq = 0;
                    findEq = piece.IndexOf('=');
                    if (findEq >= 0)
                    {
                        try
                        {
                            string s2 = piece.Substring(findEq + 1);
                            // Fact names are lower-cased before matching, so "Type" and "TYPE"
                            // both match.
                            switch (piece.Substring(0, findEq).ToLower())
                            {
                                case "type":
                                    s2 = s2.ToLower();
                                    // A "cdir" entry is named ".." and keeps type Unknown; any
                                    // type other than cdir, dir or file rejects the line.
                                    if (s2 == "cdir")
                                    {
                                        dirItem.Name = "..";
                                        break;
                                    }
                                    if (s2 == "dir")
                                        dirItem.Type = DirItemTypes.Directory;
                                    else if (s2 == "file")
                                        dirItem.Type = DirItemTypes.File;
                                    else
                                    {
                                        return null;
                                    }
                                    break;
                                case "size":
                                    dirItem.Size = Convert.ToInt64(s2);
                                    break;
                                case "modify":
                                    // The value is split at fixed positions as YYYYMMDDHHMMSS;
                                    // characters after the fourteenth are ignored, and a value too
                                    // short or non-numeric leaves the time unchanged.
                                    dirItem.ModificationTime = new DateTime(Convert.ToInt32(s2.Substring(0, 4)),
                                        Convert.ToInt32(s2.Substring(4, 2)), Convert.ToInt32(s2.Substring(6, 2)),
                                        Convert.ToInt32(s2.Substring(8, 2)),
                                        Convert.ToInt32(s2.Substring(10, 2)),
                                        Convert.ToInt32(s2.Substring(12, 2)));
                                    break;
                                case "win32.ea":
                                    break;
                                case "perm":
                                    dirItem.Permissions = s2;
                                    break;
                                case "UNIX.mode":
                                    break;
                            }
                        }
                        catch (Exception) { }
                    }
                    else if (dirItem.Name.Length == 0)
                        dirItem.Name = piece;
                    spaceFind++;
                }
            }
			if (dirItem.Name.Length > 0)
				return dirItem;
			return null;
		}

		/// <summary>
		/// The first token "dir", in any case, makes a directory and anything else a file; the
		/// second token is the name, and later tokens are ignored.
		/// </summary>
		internal DirItem ParseTypedEntry(string dirLine)
		{
            var	pieces = dirLine.Split(' ');
			DirItem	item = new DirItem();
			item.Zone = Timezone;
			int		state = 0;
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i].Length > 0)
				{
					switch(state)
					{
						case 0:
							var s = pieces[i].ToLower();
							if (s == "dir")
								item.Type = DirItemTypes.Directory;
							else
								item.Type = DirItemTypes.File;
							break;
						case 1:
							item.Name = pieces[i];
							break;
					}
					state++;
				}
			}
			if (item.Name.Length > 0)
				return item;
			return null;
		}

		/// <summary>
		/// The first two tokens are skipped, the third is a "DDMonYY|HH:MM" stamp and the fourth is
		/// the name; every accepted item is typed File.
		/// </summary>
		internal DirItem ParseGxsEntry(string dirLine)
		{
            var	pieces = dirLine.Split(' ');
			DirItem	item = new DirItem();
			item.Zone = Timezone;
			int		state = 0;
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i].Length > 0)
				{
					switch(state)
					{
						case 0:
							break;
						case 1:
							break;
						case 2:
							// A bad stamp leaves the time at its default, but the line is still
							// accepted if it has a name.
							try
							{
								var pp = pieces[i].Split('|');
                                if (pp.Length > 1)
								{
									int day = Convert.ToInt16(pp[0].Substring(0, 2));
									int mon = GetMonthNumber(pp[0].Substring(2, 3));
									// Two-digit years below 50 go to the 2000s and the rest to the
									// 1900s: 49 gives 2049, 50 gives 1950.
									int yea = Convert.ToInt32(pp[0].Substring(5, 2));
									if (yea < 50)
										yea = yea + 2000;
                                    else
										yea = yea + 1900;
								    var hm = pp[1].Split(':');
								    if (hm.Length > 1)
								    {
									    int hr = Convert.ToInt32(hm[0]);
									    int min = Convert.ToInt32(hm[1]);
									    item.ModificationTime = new DateTime(yea, mon, day, hr, min, 0);
								    }
                                }
							}
							catch(Exception) {}
							break;
						case 3:
							item.Name = pieces[i];
							item.Type = DirItemTypes.File;
							break;
					}
					state++;
				}
			}
			if (item.Name.Length > 0)
				return item;
			return null;
		}

		/// <summary>
		/// Reads a line of owner, size, date, time, object type and name, in that order.
		/// </summary>
		internal DirItem ParseAS400(string dirLine)
		{
			var	pieces = dirLine.Split(' ');
			DirItem	item = new DirItem();
			item.Zone = Timezone;
			int		state = 0;
			foreach (string pieceString in pieces)
			{
				if (pieceString.Length > 0)
				{
                    var	pieceBytes = Encoding.UTF8.GetBytes(pieceString);
					// A second token whose first byte is '*' is taken as the object type, so size,
					// date and time are skipped.
					if (state == 1 && pieceBytes[0] == '*') state = 4;
					switch(state)
					{
						case 0:
							item.Owner = pieceString;
							break;
						case 1:
							// A non-numeric size throws out of this method, rejecting the line.
							item.Size = Convert.ToInt64(pieceString);
							break;
						case 2:
							var pp = pieceString.Split('/');
                            // The date may use slashes or dots and is read as month, day,
                            // two-digit year; years above 50 go to the 1900s, so 51 gives 1951 and
                            // 50 gives 2050.
                            if (pp.Length != 3)
                                pp = pieceString.Split('.');
							if (pp.Length == 3)
							{
								int yea = Convert.ToInt32(pp[2]);
                                if (yea > 50)
									yea = yea + 1900;
                                else
									yea = yea + 2000;
								try
								{
									item.ModificationTime = new DateTime(yea, Convert.ToInt32(pp[0]), Convert.ToInt32(pp[1]));
								}
								catch(Exception) {}
							}
							break;
						case 3:
							var tim = pieceString.Split(':');
							if (tim.Length == 3)
							{
								try
								{
									TimeSpan ts = new TimeSpan(Convert.ToInt32(tim[0]), Convert.ToInt32(tim[1]), Convert.ToInt32(tim[2]));
									item.ModificationTime = item.ModificationTime.Add(ts);
								}
								catch(Exception) {}
							}
							break;
						case 4:
							// *FILE and *STMF become File, *DIR becomes Directory, and any other
							// type becomes Temporary.
							if (pieceString == "*FILE")
								item.Type = DirItemTypes.File;
							else if (pieceString == "*DIR")
								item.Type = DirItemTypes.Directory;
							else if (pieceString == "*STMF")
								item.Type = DirItemTypes.File;
							else
	                            item.Type = DirItemTypes.Temporary;
							break;
						case 5:
							item.Name = pieceString;
							break;
					}
					state++;
				}
			}
			if (item.Name.Length > 0)
				return item;
			return null;
		}

		/// <summary>
		/// Reads a line of name, size, date, time, owner and permissions, where the name may sit
		/// alone on the line before the rest.
		/// </summary>
		internal DirItem ParseVms(string dirLine)
		{
            var	pieces = dirLine.Split(' ');
			DirItem	item = new DirItem();
			item.Zone = Timezone;
			int		state = 0;
			// With a name still pending from the previous line, this line starts at the size
			// field.
			if (PendingFileName.Length > 0)
				state = 1;	//Skip filename because it is on another line
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i].Length > 0)
				{
					// A name-only line stores the name here and returns null; its item is built
					// from the following line.
					if (PendingFileName.Length == 0 && state == 0)
						PendingFileName = pieces[i];
					else
					{
						switch(state)
						{
							case 1:
								try
								{
									// A size like "12/16" uses the part before the slash, a plain
									// number is taken whole, and either is multiplied by 512, so
									// 12 gives 6144. Only a size that converts attaches and clears
									// the pending name.
									string[] szs = pieces[i].Split('/');
									if (szs.Length > 1)
									{
										item.Name = PendingFileName;
										PendingFileName = "";
										item.Size = Convert.ToInt32(szs[0]) * 512;
									}
									else
									{
										try
										{
											item.Size = Convert.ToInt32(pieces[i]) * 512;
											item.Name = PendingFileName;
											PendingFileName = "";
										}
										catch(Exception) {}
									}
								}
								catch(Exception) {}
								break;
							case 2:
								try
								{
									// The date is day, month name and year separated by dashes;
									// the time is added only when it has exactly three parts that
									// convert.
									var dstamp = pieces[i].Split('-');
									if (dstamp.Length == 3)
									{
										int mon = GetMonthNumber(dstamp[1]);
										item.ModificationTime = new DateTime(Convert.ToInt32(dstamp[2]), mon, Convert.ToInt32(dstamp[0]));
									}
								}
								catch(Exception) {}
								break;
							case 3:
								var tstamp = pieces[i].Split(':');
								if (tstamp.Length == 3)
								{
									try
									{
										TimeSpan ts = new TimeSpan(Convert.ToInt32(tstamp[0]), Convert.ToInt32(tstamp[1]), Convert.ToInt32(tstamp[2]));
										item.ModificationTime = item.ModificationTime.Add(ts);
									}
									catch(Exception) {}
								}
								break;
							case 4:
								item.Owner = pieces[i];
								break;
							case 5:
								item.Permissions = pieces[i];
								break;
						}
					}
					state++;
				}
			}
			if (item.Name.Length > 0)
				return item;
			return null;
		}
					
		/// <summary>
		/// Accepts only lines of exactly six tokens: size, month name, day, year, H:M:S time and a
		/// one-token name. Fewer tokens throw on indexing and more are skipped, both returning
		/// null.
		/// </summary>
		internal DirItem ParseL8(string sLine)
		{
			var pieces = sLine.Split(' ');
			int x = 0;
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i] != "")
					x++;
			}
			var new_pieces = new string[x];
			x = 0;
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i] != "")
					new_pieces[x++] = pieces[i];
			}
			var item = new DirItem();
			item.Zone = Timezone;
			try
			{
				if (new_pieces.Length < 7)
				{
					item.Size = Convert.ToInt64(new_pieces[0]);
					int m = GetMonthNumber(new_pieces[1]);
					item.ModificationTime = new DateTime(Convert.ToInt32(new_pieces[3]), m, Convert.ToInt32(new_pieces[2]));
					var tHMS = new_pieces[4].Split(':');
					if (tHMS.Length == 3)
					{
						try
						{
							TimeSpan ts = new TimeSpan(Convert.ToInt32(tHMS[0]), Convert.ToInt32(tHMS[1]), Convert.ToInt32(tHMS[2]));
							item.ModificationTime = item.ModificationTime.Add(ts);
						}
						catch(Exception) {}
					}
					item.Name = new_pieces[5];
				}
			}
			catch (Exception) {}
			if (item.Name.Length > 0)
				return item;
			return null;
		}
		/// <summary>
		/// Reads size, a "DIR" marker or other type token, a month-day-year date, an H:M time and
		/// the name. The name is all remaining tokens joined with single spaces. Fewer than five
		/// tokens, or any failed conversion before the name, returns null.
		/// </summary>
		internal DirItem ParseIbmPos(string sLine)
		{
			var pieces = sLine.Split(' ');
			int x = 0;
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i] != "")
					x++;
			}
			var new_pieces = new string[x];
			x = 0;
			for (int i = 0; i < pieces.Length; i++)
			{
				if (pieces[i] != "")
					new_pieces[x++] = pieces[i];
			}
			var item = new DirItem();
			item.Zone = Timezone;
			try
			{
				if (new_pieces.Length > 4)
				{
					item.Size = Convert.ToInt64(new_pieces[0]);
					if (new_pieces[1] == "DIR")
						item.Type = DirItemTypes.Directory;
					else
						item.Type = DirItemTypes.File;
                    var da = new_pieces[2].Split('-');
					item.ModificationTime = new DateTime(
						Convert.ToInt32(da[2]), 
						Convert.ToInt32(da[0]), 
						Convert.ToInt32(da[1]));

                    var te = new_pieces[3].Split(':');
					TimeSpan ts = new TimeSpan(
                        Convert.ToInt32(te[0]),
                        Convert.ToInt32(te[1]), 
						0);
					item.ModificationTime = item.ModificationTime.Add(ts);
					item.Name = new_pieces[4];
                    for (int i = 5; i < new_pieces.Length; i++)
					{
						item.Name += " ";
						item.Name += new_pieces[i];
					}
				}
			}
			catch (Exception) {}
			if (item.Name.Length > 0)
				return item;
			return null;
		}

		/// <summary>
		/// Typed wrappers over CollectionBase.List: Add returns the new item's index, and the
		/// indexer casts each element back to DirItem.
		/// </summary>
		public int Add(DirItem Item)
		{
			return List.Add(Item);
		}

		public void Remove(DirItem Item)
		{
			List.Remove(Item);
		}

		public bool Contains(DirItem Item)
		{
			return List.Contains(Item);
		}

		public int IndexOf(DirItem Item)
		{
			return List.IndexOf(Item);
		}

		public void CopyTo(DirItem[] array, int index)
		{
			List.CopyTo(array, index);
		}

		public DirItem this[int index]
		{
			get { return (DirItem)List[index]; }
			set { List[index] = value; }
		}
	}
}
