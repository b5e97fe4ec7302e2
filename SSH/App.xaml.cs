/*
 * Enforces a single running instance, keyed on a named mutex. The first instance opens the main
 * window, passing along the first command-line argument when there is one. A later instance sends
 * its first argument over a named pipe and shuts down. With no argument, it shows a notice and
 * shuts down.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using SSH.Properties;
using WpfLocalization;

namespace SSH
{
    /// <summary>Interaction logic for App.xaml</summary>
    public partial class App
    {
        #region fields

        // single instance variables
        private string _applicationName = "Telnelor SSH Client for Windows";
        private string _mutexName = string.Format(
            "Global@{0}", "DCD31E2F-A2CA-4992-9BAC-4610F76D8A72");
        /// <summary>
        /// Held in a field so the named mutex stays referenced, and so exists, while this instance
        /// runs.
        /// </summary>
        private Mutex _mutex;

        #endregion

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            // perform single instance behavior
            var result = true;
            try
            {
                // result receives createdNew, which is true only when this call created the mutex.
                // It is false if any process already owns that name.
                _mutex = new Mutex(false, _mutexName, out result);
            }
            catch
            {
                // Any failure to open the mutex is treated the same as another instance already
                // running.
                result = false;
            }
            if (result)
            {
                if (e.Args.Length > 0)
                {
                    var window = new MainWindow(e.Args[0]);
                    window.Show();
                }
                else
                {
                    var window = new MainWindow();
                    window.Show();
                }
            }
            else
            {
                if (e.Args.Length > 0)
                {
                    using (var pipeStream = new NamedPipeClientStream("{565F0016-4545-4301-8B91-E60232CF3C2B}"))
                    {
                        // A timeout of -1 waits with no limit until a server end of the pipe
                        // accepts the connection.
                        pipeStream.Connect(-1);
                        using (var binaryWriter = new BinaryWriter(pipeStream))
                        {
                            // BinaryWriter writes the string with a length prefix, so the reading
                            // side must decode it with BinaryReader.ReadString.
                            binaryWriter.Write(e.Args[0]);
                        }
                    }
                    Shutdown();
                }
                else
                {
                    MessageBox.Show(string.Format("Only one instance of {0} per session is allowed.", _applicationName),
                                    _applicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown();
                }
            }
        }

    }
}
