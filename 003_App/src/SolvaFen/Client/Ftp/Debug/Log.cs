/*
 * Appends timestamped debug lines to a file once a debug path is set. Assigning DebugFile turns
 * logging on for a non-empty path and off for an empty one. Write then opens the file, appends to
 * it and closes it on each call, and puts the static Name before the line when Name is not empty.
 */
using System;
using System.IO;
using System.Text;

namespace SolvaFen.Client.Ftp.Debug
{
    public class Log
    {
        public static string Name = "";
        internal static string DebugFilePath = "";
        internal static bool DebugEnabled = false;
        public static string DebugFile
        {
            get
            {
                return DebugFilePath;
            }
            set
            {
                DebugFilePath = value;
                if (DebugFilePath.Length>0)
                {
                    DebugEnabled = true;
                }
                else
                {
                    DebugEnabled = false;
                }
            }
        }
        internal static void Write(string message)
        {
            if (DebugEnabled)
            {
                try
                {
                    string line = "";
                    DateTime now = DateTime.Now;
                    // The time fields are not zero-padded, so 9:05:03 is written as 9:5:3, then a
                    // tab, a space and the message.
                    line = now.Hour.ToString();
                    line += ":";
                    line += now.Minute.ToString();
                    line += ":";
                    line += now.Second.ToString();
                    line += "\t ";
                    line += message;
                    FileStream stream = System.IO.File.Open(DebugFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    byte[] bytes = Encoding.ASCII.GetBytes(line);
                    if (Name.Length > 0)
                    {
                        // Name.Length serves as the byte count because ASCII gives one byte per
                        // character.
                        stream.Write(Encoding.ASCII.GetBytes(Name), 0, Name.Length);
                    }
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
                catch(Exception)
                {

                }
            }
        }
    }
}
