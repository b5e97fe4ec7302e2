// Stand-in for the maker's logging library (ValteMex.FreeTools.Logging), which no registry serves.
// It has only the members the desktop program (002_SSH) calls and hands the work to log4net,
// writing SSH.log into the folder the program's Logs button opens (%ProgramData%\ValteMex\SSHFreeTool).
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace ValteMex.FreeTools.Logging
{
    public static class Logger
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(Logger));

        /// <summary>Sends everything logged to a rolling file in the program's log folder.</summary>
        public static void InitLogger()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValteMex", "SSHFreeTool");
            Directory.CreateDirectory(folder);
            var layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception");
            var appender = new RollingFileAppender
            {
                File = Path.Combine(folder, "SSH.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "1MB",
                MaxSizeRollBackups = 5,
                Layout = layout
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Logger).Assembly), appender);
        }

        /// <summary>0 logs nothing, 1 errors, 2 warnings too, 3 information too, 4 and above everything.</summary>
        public static void UpdateLevel(int level)
        {
            Level[] levels = { Level.Off, Level.Error, Level.Warn, Level.Info, Level.All };
            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Logger).Assembly);
            hierarchy.Root.Level = levels[Math.Max(0, Math.Min(level, levels.Length - 1))];
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }
    }
}
