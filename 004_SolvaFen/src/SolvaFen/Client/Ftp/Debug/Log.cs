/*
 * Appends timestamped text to the file named by DebugFile. A non-empty path turns logging on and
 * an empty one turns it off. WriteEntry does nothing while logging is off, and it ignores any
 * exception from opening or writing the file.
 */
namespace SolvaFen.Client.Ftp.Debug
{
	public class Log
	{
		public static string Name = "";
		internal static string LogFilePath = "";
		internal static bool LogEnabled = false;
		public static string DebugFile 
		{
			get {return LogFilePath;}
			set
			{
				LogFilePath = value;
				if (LogFilePath.Length > 0)
					LogEnabled = true;
				else
					LogEnabled = false;
			}
		}

		internal static void WriteEntry(string F)
		{
			if (LogEnabled)
			{
				try
				{
					string m = "";

					System.DateTime dt = System.DateTime.Now;
					// The parts are not zero-padded, so 9:05:03 is written as "9:5:3".
					m = dt.Hour.ToString();
					m += ":";
					m += dt.Minute.ToString();
					m += ":";
					m += dt.Second.ToString();
					m += " - ";
					m += F;
					// Append mode creates the file if it is missing. ReadWrite sharing lets other
					// handles keep the file open while it is written.
					System.IO.FileStream fs = System.IO.File.Open(LogFilePath,System.IO.FileMode.Append, System.IO.FileAccess.Write,System.IO.FileShare.ReadWrite);
					byte[] buf = System.Text.Encoding.ASCII.GetBytes(m);
					// Name goes in front of the timestamp, with no separator.
					if (Name.Length > 0)
						fs.Write(System.Text.Encoding.ASCII.GetBytes(Log.Name),0,Log.Name.Length);
					fs.Write(buf,0,buf.Length);
					fs.Close();
				}
				catch (System.Exception)
				{
				}
			}
		}
	}
}
