/*
 * Hosts one terminal tab that opens a Telnet, SSH1, SSH2 or rlogin session through the client
 * object held in _ssh, and manages the host, credential and protocol fields around it. The connect
 * button reads the form, updates the recent-hosts list in user settings, splits the host text into
 * host and port, and starts a non-blocking connect. From then on the client's events (connected,
 * state changed, data received, disconnected, login challenge) drive the UI, with updates sent to
 * the UI thread through the WPF dispatcher or the terminal's own Invoke. Keystrokes and pasted
 * text go to _ssh.Send only while connected, and received bytes go back to
 * terminal.SetServerResponse. ResetSSHControl replaces the client object and moves the event
 * handlers onto the new one; it runs at construction, after a failed connect, and when a favorite
 * is applied over a live session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValteMex.Net.CredentialLibrary;
using ValteMex.FreeTools.Logging;
using ValteMex.SSH;
using SolvaFen.Client;
using Forms = System.Windows.Forms;


namespace SSH
{
    public partial class TelnetControl : UserControl
    {

        /// <summary>
        /// Tab that hosts this control, set by the public constructor and used only to write
        /// connection-state text into the tab's Tag.
        /// </summary>
        public TabItem TabItemReference { get; private set; }
        #region Private Class Fields

        /// <summary>
        /// SSH client
        /// </summary>
        private SolvaFen.Client.SSH _ssh;

        /// <summary>
        /// A counter for the number of recently-used servers we remember
        /// </summary>
        private const short HostsRememberedLimit = 9;        

        /// <summary>
        /// Credential record reused by every favorite save; btnSaveFav_Click overwrites all its
        /// fields each time before writing it to a file.
        /// </summary>
        public CredentialInfo SelectedInfo = new CredentialInfo();
        /// <summary>
        /// Folder under the user's documents from which favorite session files are opened and to
        /// which they are saved; CreateFolder makes it on demand.
        /// </summary>
        readonly string _defaultSessionFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SSH Client for Windows Shared Sessions");
        #endregion

        #region SSH Methods & Events

        /// <summary>
        /// Ctor
        /// </summary>
        private TelnetControl()
        {
        }

        /// <summary>
        /// ResetSSHControl runs right after InitializeComponent so that _ssh exists before any
        /// terminal or button handler can touch it.
        /// </summary>
        public TelnetControl(TabItem TabItemReference)
        {
            this.InitializeComponent();
            this.TabItemReference = TabItemReference;
            ResetSSHControl();

            // TextSent forwards what the user types to the server, and SelectionChanged keeps the
            // copy button in step with the selection.
            terminal.TextSent += terminal_TextSent;
            terminal.SelectionChanged += terminal_SelectionChanged;
            
            // The items are enum names as strings in declaration order; ApplyFavoriteCredential
            // and ApplyCredential cast the protocol enum straight to an index, and
            // GetProtocolFromUrlString returns fixed indices, so reordering the enum changes which
            // item each of them selects.
            cbxProtocol.ItemsSource = Enum.GetValues(typeof(TelnetProtocols)).Cast<TelnetProtocols>().Select(e => e.ToString()).ToList();
            
            //Populate credentials name combo
            GetCredentialsNames();

            // Selecting by string works because ItemsSource holds the names, not enum values.
            cbxProtocol.SelectedItem = TelnetProtocols.SSH2.ToString();

            // Binds to the saved recent-hosts collection; btnConnect_Click edits that collection
            // in place and then calls Items.Refresh.
            cbxHost.ItemsSource = Properties.Settings.Default.Hosts;
        }

        /// <summary>
        /// Rebuilds the credential combo from the credential manager with the "enter new" entry at
        /// index 0, and keeps the current choice if that name still exists. Example: current text
        /// "web", new list [EnterNew, db, web], so index 2 is selected; if "web" had been removed,
        /// index 0 would be selected.
        /// </summary>
        public void GetCredentialsNames()
        {
            try
            {
                // Captured before ItemsSource is replaced, because swapping the source can reset
                // the combo's text.
                string tempName = cbCred.Text;
              var tempCredNameList = CredentialManager.Credentials.Select(it => it.Name).ToList();
                tempCredNameList.Insert(0, Properties.Resources.EnterNew);
                cbCred.ItemsSource = tempCredNameList;
                cbCred.SelectedIndex = tempCredNameList.Contains(tempName) ? tempCredNameList.IndexOf(tempName) : 0;
            }
            catch (Exception ex)
            {
                // A failure only logs a warning and leaves the previous list in place.
                Logger.Log.Warn(ex);
            }
        }

        /// <summary>
        /// Connect or disconnect button clicked handler
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Connecting counts as open, so a second click while a connect is pending goes to the
            // disconnect branch instead of starting another connect.
            bool IsSSHClosed = _ssh.State != SolvaFen.Client.SSH.States.Connected && _ssh.State != SolvaFen.Client.SSH.States.Connecting;

            // Connect
            if (cbxHost.Text.Trim().Length == 0)
            {
                // This check comes before the state test, so a blank host box also blocks a
                // disconnect click.
                MessageBox.Show(Properties.Resources.PleaseEnterHostConnect, Properties.Resources.ConnectionError, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (IsSSHClosed)
            {
                // Check for empty string
                if (string.IsNullOrEmpty(cbxHost.Text))
                {
                    return;
                }
                // Remove duplicate item
                if (Properties.Settings.Default.Hosts != null &&
                    Properties.Settings.Default.Hosts.Contains(cbxHost.Text))
                {
                    // Removing the host first and inserting it at 0 below moves an already-known
                    // host to the top instead of listing it twice.
                    Properties.Settings.Default.Hosts.Remove(cbxHost.Text);
                }                

                // Remove last item if too large
                if (Properties.Settings.Default.Hosts != null &&
                    Properties.Settings.Default.Hosts.Count >= HostsRememberedLimit)
                {
                    // With a limit of 9, a list already holding 9 entries drops index 8, so after
                    // the insert below it again holds exactly 9.
                    Properties.Settings.Default.Hosts.RemoveAt(HostsRememberedLimit - 1);
                }
                // Ensure setting's initialized
                if (Properties.Settings.Default.Hosts == null)
                {
                    // Created only when the settings have no list yet, so the Insert below always
                    // has a target.
                    Properties.Settings.Default.Hosts = new System.Collections.Specialized.StringCollection();
                }

                // Put item at first position in the items list
                Properties.Settings.Default.Hosts.Insert(0, cbxHost.Text);
                // The recent-hosts list is saved before connecting, so the host is remembered even
                // when the connect then fails.
                Properties.Settings.Default.Save();

                // Needed because StringCollection raises no change notifications, so the bound
                // combo would not show the new order otherwise.
                cbxHost.Items.Refresh();

                // In non-blocking mode Connect returns at once; the outcome arrives later through
                // ConnectedEvent and StateChangedEvent.
                _ssh.Blocking = false;
             // Username and password come from the visible fields, trimmed, and the protocol from
             // the protocol combo, not from the saved credential chosen in cbCred.
             TelnetCredential cred = CredFromFormFields();
                if (cred == null)
                {
                    MessageBox.Show(Properties.Resources.UnableFindCredentials, Properties.Resources.NoCredentialsAvailable, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _ssh.Login = cred.Username;
                _ssh.Password = cred.Password;
                // The connect timeout is counted in seconds; ConnectedEvent later sets it to 0
                // once the session is up.
                _ssh.Timeout = 30; // 30 seconds is more than enough to connect

                _ssh.Protocol = TelnetProtoToWODProto(cred.Protocol);
                // Only Telnet may go ahead with an empty login or password; SSH1, SSH2 and rlogin
                // all need both fields filled.
                if (_ssh.Protocol != SolvaFen.Client.SSH.SupportedProtocols.Telnet)
                {
                    // For both SSH and SSH2, we are required to pass in
                    // a username and password.
                    if (_ssh.Login.Length == 0 || _ssh.Password.Length == 0)
                    {
                        MessageBox.Show(Properties.Resources.SSHRequires, Properties.Resources.InvalidCredentials, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                }
                // Parse port number if present
                var hostTextInput = cbxHost.Text;
                string hostName = string.Empty;
                // Bracketed form covers IPv6 with a port, e.g. "[fe80::1]:2222": splitting on ']'
                // gives "[fe80::1" and ":2222", the last ':' piece "2222" becomes the port and the
                // host becomes "fe80::1". "[fe80::1]" alone leaves an empty tail, the parse fails
                // and the protocol's default port is used.
                if (hostTextInput.Contains("[") && hostTextInput.Contains("]"))
                {
                    // ipv6 Address  in  square brackets with port
                    string[] arrValues = hostTextInput.Split(']');
                    var port = arrValues.LastOrDefault().Split(':').LastOrDefault();
                    _ssh.Port = GetPortValue(port, _ssh);
                    hostName = arrValues.FirstOrDefault().Replace("[", "");
                }
                else
                {
                    IPAddress ipAddress = null;
                    string[] arrValues = hostTextInput.Split(':');
                    var port = arrValues.LastOrDefault();
                    // Trying the whole input first catches a bare IPv6 address such as "fe80::1",
                    // which the ':' split would break apart.
                    if (IPAddress.TryParse(hostTextInput, out ipAddress) || IPAddress.TryParse(arrValues.FirstOrDefault(), out ipAddress))
                    {
                        if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            // A bare IPv6 address carries no port, so the port text is cleared;
                            // otherwise the last group, e.g. "1" from "fe80::1", would parse as
                            // port 1.
                            hostName = hostTextInput;
                            port = null;
                        }
                        else if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            hostName = arrValues.FirstOrDefault();
                        }
                    }
                    // A host name that is not an IP literal reaches this point with hostName still
                    // empty, so the text before the first ':' becomes the host, e.g.
                    // "box.local:23" gives "box.local".
                    if (ipAddress == null && !string.IsNullOrEmpty(hostTextInput) && string.IsNullOrEmpty(hostName))
                    {
                        hostName = arrValues.FirstOrDefault();
                    }
                    // Protocol was set above, so GetPortValue picks the right default when no port
                    // was given.
                    _ssh.Port = GetPortValue(port, _ssh);
                }
                // Connect
                try
                {
                    // Buttons and fields switch to the connected look before Connect is called,
                    // and the catch block switches them back if Connect throws.
                    SetButtons(true);
                    DisableControls();

                    // Falls back to the raw input when none of the branches above set a host name.
                    hostName = string.IsNullOrEmpty(hostName) ? hostTextInput : hostName;
                    _ssh.Connect(hostName);
                }
                catch (Exception ex)
                {
                    // Connection failed. Set buttons to "Connect" again
                    int failedPort = _ssh.Port;
                    // A fresh client replaces the failed one, with all event handlers moved onto
                    // it.
                    ResetSSHControl();
                    SetButtons(false);
                    EnableControls();

                    MessageBox.Show(string.Format(Properties.Resources.UnableToConnectToHost, hostName, failedPort) + Environment.NewLine + ex.Message, Properties.Resources.ConnectionError, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Old session output is cleared only after Connect has returned without throwing.
                if (!string.IsNullOrEmpty(terminal.Text))
                {
                    terminal.ClearTerminal();
                }
                // Give the focus to the Console Control
                terminal.Focus();
            }

            // Disconnect
            else
            {
                try
                {
                    // Disconnect
                    EnableControls();
                    // Connected and Connecting sessions are both closed here; a client already
                    // closed or disconnecting is left alone. Buttons are reset later by
                    // DisconnectedEvent.
                    if (_ssh.State != SolvaFen.Client.SSH.States.Closed && _ssh.State != SolvaFen.Client.SSH.States.Disconnecting)
                    {
                        _ssh.Disconnect();
                    }
                }
                catch (Exception)
                {
                    // Do nothing
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the port text as a number when it parses, otherwise the protocol's standard
        /// port: 23 for Telnet, 513 for rlogin and 22 for everything else, i.e. SSH1 and SSH2.
        /// Null, "" or "abc" fall back to the default, while "0" or "-5" pass through unchanged, so
        /// the client's Protocol must be set before this is called.
        /// </summary>
        private int GetPortValue(string port, SolvaFen.Client.SSH ssh)
        {
            int parsedPort;

            if (int.TryParse(port, out parsedPort))
            {
                return parsedPort;
            }
            return ssh.Protocol == SolvaFen.Client.SSH.SupportedProtocols.Telnet
                       ? 23
                       : ssh.Protocol == SolvaFen.Client.SSH.SupportedProtocols.Rlogin
                       ? 513
                       : 22;
        }

        /// <summary>
        /// Needs a selected protocol: with none, SelectedValue is null and the ToString call
        /// throws. Password is trimmed here, so leading or trailing spaces never reach the server.
        /// </summary>
        TelnetCredential CredFromFormFields()
        {
            return new TelnetCredential
                       {
                           Protocol = (TelnetProtocols)Enum.Parse(typeof(TelnetProtocols), cbxProtocol.SelectedValue.ToString()),
                           Username = txtUsername.Text.Trim(),
                           Password = pwbPassword.Password.Trim()
                       };
        }

        /// <summary>
        /// Maps the form's protocol enum to the client's; SSH maps to SSH1, and any value not
        /// listed falls back to Telnet.
        /// </summary>
        public static SolvaFen.Client.SSH.SupportedProtocols TelnetProtoToWODProto(TelnetProtocols protoIn)
        {
            TelnetProtocols proto = protoIn;
            switch (proto)
            {
                case TelnetProtocols.Telnet:
                    return SolvaFen.Client.SSH.SupportedProtocols.Telnet;
                case TelnetProtocols.SSH:
                    return SolvaFen.Client.SSH.SupportedProtocols.SSH1;
                case TelnetProtocols.RLogin:
                    return SolvaFen.Client.SSH.SupportedProtocols.Rlogin;
                case TelnetProtocols.SSH2:
                    return SolvaFen.Client.SSH.SupportedProtocols.SSH2;
                default:
                    return SolvaFen.Client.SSH.SupportedProtocols.Telnet;
            }
        }

        /// <summary>
        /// Every handler is detached from the current client before it is replaced, so the old
        /// client no longer calls into this control; the new client then gets the same six handlers
        /// and the debug file path from the settings.
        /// </summary>
        private void ResetSSHControl()
        {
            // Remove event handlers from SSH control
            if (_ssh != null)
            {
                _ssh.ConnectedEvent -= _ssh_ConnectedEvent;
                _ssh.DisconnectedEvent -= _ssh_DisconnectedEvent;
                _ssh.DataReceivedEvent -= _ssh_DataReceivedEvent;
                _ssh.StateChangedEvent -= _ssh_StateChangedEvent;
                _ssh.CryptoInformationEvent -= _ssh_CryptoInformationEvent;
                _ssh.LoginChallengeEvent -= _ssh_LoginChallengeEvent;
            }

            // Create SSH control and assign event handlers
            _ssh = new SolvaFen.Client.SSH();
            _ssh.LicenseKey = "XXXX-XXXX-XXXX-XXXX";
            _ssh.ConnectedEvent += _ssh_ConnectedEvent;
            _ssh.DisconnectedEvent += _ssh_DisconnectedEvent;
            _ssh.DataReceivedEvent += _ssh_DataReceivedEvent;
            _ssh.StateChangedEvent += _ssh_StateChangedEvent;

            _ssh.CryptoInformationEvent += _ssh_CryptoInformationEvent;
            _ssh.LoginChallengeEvent += _ssh_LoginChallengeEvent;
            _ssh.DebugFile = Properties.Settings.Default.DebugSSHFilename;
        }

        /// <summary>
        /// Update status label when state changes
        /// </summary>
        /// <param name="Sender">Sender</param>
        /// <param name="Args">Event arguments</param>
        void _ssh_StateChangedEvent(object Sender, SolvaFen.Client.SSH.StateChangedArgs Args)
        {
            // This handler may run off the UI thread, so the host and protocol text are read
            // through each combo's dispatcher rather than directly.
            if (Args.NewState == SolvaFen.Client.SSH.States.Connected)
            {
                string textHost = string.Empty;
                string textProtocol = string.Empty;
                
                Forms.MethodInvoker miCredentialsName = () => textHost = cbxHost.Text;

                Forms.MethodInvoker miProtocol = () => textProtocol = cbxProtocol.Text;
                cbxHost.Dispatcher.Invoke(miCredentialsName);
                cbxProtocol.Dispatcher.Invoke(miProtocol);

                UpdateStatus(string.Format(Properties.Resources.ConnectedToBraces, textHost, textProtocol));
            }
            else
            {
                // Any state other than Connected shows the client's own text for that state.
                UpdateStatus(_ssh.StateText(Args.NewState).ToString());
            }
        }

        /// <summary>
        /// Update status label with information
        /// </summary>
        /// <param name="status">Status text</param>
        private void UpdateStatus(string status)
        {
            // Wraps the text in brackets unless it already contains '[' anywhere, e.g. "Closed"
            // becomes "[Closed]" but "[Busy]" stays as it is.
            if (!status.Contains("["))
            {
                status = string.Format("[{0}]", status);
            }

            // The update runs directly on the UI thread and is sent through the dispatcher from
            // any other thread.
            Forms.MethodInvoker miUpdate = () => { txtStatus.Text = status; };
            if (txtStatus.Dispatcher.CheckAccess())
            {
                // Run on UI thread
                miUpdate();
            }
            else
            {
                // Invoke on UI thread
                this.txtStatus.Dispatcher.Invoke(miUpdate);
            }
        }

        /// <summary>
        /// Update Text 
        /// </summary>
        /// <param name="Text">Text to send</param>
        private void UpdateText(string Text)
        {
            // Normalises line endings: each '\n' is dropped and each '\r' becomes "\r\n", so
            // "a\r\nb" stays "a\r\nb" while "a\nb" becomes "ab". A lone "\n" leaves an empty
            // result, which is replaced by a single "\r\n"; empty input only moves the caret to
            // the end.
            Forms.MethodInvoker miUpdate = () =>
            {
                if (Text.Length > 0)
                {
                    char[] rawChars = Text.ToCharArray();
                    string buildText = "";
                    for (int c = 0; c < Text.Length; c++)
                    {
                        char ch = rawChars[c];
                        if (ch == '\n')
                        {
                            //Skip
                        }
                        else if (ch == '\r')
                        {
                            buildText += "\r\n";
                        }
                        else
                        {
                            buildText += Convert.ToString(ch);
                        }
                    }
                    try
                    {
                        int iBytes = buildText.Length;
                        if (iBytes == 0)
                        {
                            buildText = "\r\n";

                            byte[] bytResult;
                            bytResult = System.Text.Encoding.ASCII.GetBytes(
                                buildText);
                        }
                        if (buildText.Length > 0)
                        {
                            terminal.AppendText(buildText);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Properties.Resources.Information);
                    }
                }
                else
                {
                    // A zero-length selection at the end puts the caret after the last character.
                    terminal.Select(terminal.Text.Length, 0);
                }
            };

            // The terminal uses InvokeRequired and Invoke rather than a WPF dispatcher; Invoke
            // here waits until the text has been appended.
            if (terminal.InvokeRequired)
            {
                // Run on non UI thread
                terminal.Invoke(miUpdate);
            }
            else
            {
                // Run on UI thread
                miUpdate();
            }
        }

        /// <summary>
        /// Data received from SSH server handler
        /// </summary>
        /// <param name="Sender">Sender</param>
        /// <param name="Args">Event arguments</param>
        void _ssh_DataReceivedEvent(object Sender, SolvaFen.Client.SSH.DataReceivedArgs Args)
        {
            // Receive data from SSH
            byte[] bytResult = (_ssh.ReceiveData());

            // The bytes are read from the client on the event thread before the handoff, so the
            // lambda carries data already taken from the client.
            Forms.MethodInvoker miResponse = () => terminal.SetServerResponse(bytResult);

            if (terminal.InvokeRequired)
            {
                // BeginInvoke queues the update without waiting, so the receiving thread is not
                // held up by rendering.
                terminal.BeginInvoke(miResponse);
            }
            else
            {
                miResponse();
            }
        }

        /// <summary>
        /// SSH disconnected event
        /// </summary>
        void _ssh_DisconnectedEvent(object Sender, EventArgs Args)
        {
            // Only the buttons and fields are reset; the client object is kept and the next
            // connect reuses it.
            SetButtons(false);
            EnableControls();
        }

        /// <summary>
        /// Thread-safe setting of button's state
        /// </summary>
        /// <param name="connected">Connected state</param>
        private void SetButtons(bool connected)
        {
            // Besides the button label, the checkbox state is what chbxIsConnected_Checked reads
            // to write the tab's connection tag.
            Forms.MethodInvoker miSetButtonStatus = () =>
                    {
                        btnConnect.Content = connected ? Properties.Resources.Disconnect : Properties.Resources.Connect;
                        chbxIsConnected.IsChecked = connected;
                    };
            // Runs the update directly on the UI thread and through the button's dispatcher from
            // any other thread.
            if (this.btnConnect.Dispatcher.CheckAccess())
            {
                // Run on UI thread
                miSetButtonStatus();
            }
            else
            {
                // Invoke on UI thread
                btnConnect.Dispatcher.Invoke(miSetButtonStatus);
            }
        }

        /// <summary>
        /// Connection status changed 
        /// </summary>
        void _ssh_ConnectedEvent(object Sender, SolvaFen.Client.SSH.ConnectedArgs args)
        {
            // An error here means the connect failed after Connect had already returned; the form
            // is reverted and the message goes into the terminal instead of a dialog.
            if (args.Error != null)
            {
                SetButtons(false);
                EnableControls();
                UpdateText(Properties.Resources.ConnectionErrorSmall + (args.Error.Message + "\r\n"));
            }
            else
            {
                SetButtons(true);
                DisableControls();
                _ssh.Timeout = 0; // no timeout            
            }
        }

        /// <summary>
        /// Thread-safe disable of form field controls
        /// </summary>
        private void DisableControls()
        {
            // Locks the host, username, both password fields and the protocol while a session is
            // open; EnableControls unlocks the same five.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() =>
                   {
                       cbxHost.IsEnabled = false;
                       txtUsername.IsEnabled = false;
                       txtPassword.IsEnabled = false;
                       cbxProtocol.IsEnabled = false;
                       pwbPassword.IsEnabled = false;
                   }));
        }

        /// <summary>
        /// SSH login challenger event handler
        /// </summary>
        /// <param name="Sender">Sender</param>
        /// <param name="Args">Event arguments</param>
        void _ssh_LoginChallengeEvent(object Sender, SolvaFen.Client.SSH.LoginChallengeArgs Args)
        {
            // Reply to all login challenges 
            if (Args != null)
            {
                // Prompts are matched case-insensitively; the password check runs second, so a
                // prompt containing both a user word and a password word gets the password. A
                // prompt matching neither leaves Response unchanged.
                if (Args.Prompt.ToLowerInvariant().Contains("login") || Args.Prompt.ToLowerInvariant().Contains("user"))
                {
                    Args.Response = _ssh.Login;
                }
                if (Args.Prompt.ToLowerInvariant().Contains("password") || Args.Prompt.ToLowerInvariant().Contains("pwd"))
                {
                    Args.Response = _ssh.Password;
                }
            }
        }

        /// <summary>
        /// SSH crypto information event handler
        /// </summary>
        /// <param name="Sender">Sender</param>
        /// <param name="Args">Event arguments</param>
        void _ssh_CryptoInformationEvent(object Sender, SolvaFen.Client.SSH.CryptoInformationArgs Args)
        {
            if (Args != null)
            {
                Args.Accept = true;
            }
        }


        #endregion

        #region Public methods

        /// <summary>
        /// Terminate connection
        /// </summary>
        public void Disconnect()
        {
            // Unlike the button's disconnect branch, this calls Disconnect in any state but
            // Closed, Disconnecting included, and swallows any exception. Buttons are left for
            // DisconnectedEvent to reset.
            try
            {
                // Disconnect
                EnableControls();
                if (_ssh.State != SolvaFen.Client.SSH.States.Closed)
                {
                    _ssh.Disconnect();
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Thread-safe enable of form field controls
        /// </summary>
        private void EnableControls()
        {
            // Goes through the dispatcher so it can be called from the client's event handlers as
            // well as from UI handlers.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() =>
                   {
                       cbxHost.IsEnabled = true;
                       txtUsername.IsEnabled = true;
                       txtPassword.IsEnabled = true;
                       cbxProtocol.IsEnabled = true;
                       pwbPassword.IsEnabled = true;
                   }));
        }

        #endregion

        private void lnkRunScript_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Clipboard text is encoded as ASCII, so characters outside ASCII become '?', and then
        /// goes through the same send path as typed text, which drops it when not connected.
        /// </summary>
        private void lnkPaste_Click(object sender, RoutedEventArgs e)
        {
            // paste from clipboard
            if (Clipboard.ContainsData(DataFormats.Text))
            {
                string buildText = Clipboard.GetData(DataFormats.Text).ToString();
                terminal_TextSent(terminal, new GenericEventArgs<byte[]>(System.Text.Encoding.ASCII.GetBytes(buildText)));
            }
        }

        private void terminal_TextSent(object sender, GenericEventArgs<byte[]> e)
        {
            // Input while not connected is discarded, not buffered for later.
            if (_ssh.State != SolvaFen.Client.SSH.States.Connected)
            {
                return;
            }

            _ssh.Send(e.Item);

            terminal.Focus();
            // Any selection is collapsed to the caret after sending.
            terminal.Select(terminal.SelectionStart, 0);
        }

        private void lnkCopy_Click(object sender, RoutedEventArgs e)
        {
            // copy to clipboard from context menu options
            if (!string.IsNullOrEmpty(terminal.SelectedText))
            {
                Clipboard.SetText(terminal.SelectedText);
            }
        }

        /// <summary>
        /// The copy button is enabled only while some text is selected.
        /// </summary>
        private void terminal_SelectionChanged(object sender, EventArgs e)
        {
            // check selection changed
            if (!string.IsNullOrEmpty(terminal.SelectedText))
            {
                btnCopy.IsEnabled = true;
            }
            else
            {
                btnCopy.IsEnabled = false;
            }
        }


        /// <summary>
        /// Swaps between the masked and plain password fields and copies the value across, so the
        /// field being shown always starts with the current password.
        /// </summary>
        private void lnkShowPassword_Click(object sender, RoutedEventArgs e)
        {
            if (txtPassword.Visibility == System.Windows.Visibility.Visible)
            {
                txtPassword.Visibility = System.Windows.Visibility.Collapsed;
                pwbPassword.Visibility = System.Windows.Visibility.Visible;
                pwbPassword.Password = txtPassword.Text;

                pwbPassword.Focus();
            }
            else
            {
                txtPassword.Visibility = System.Windows.Visibility.Visible;
                pwbPassword.Visibility = System.Windows.Visibility.Collapsed;
                txtPassword.Text = pwbPassword.Password;
                
                txtPassword.Focus();
            }
        }

        /// <summary>
        /// Search TabItem from up to down
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        private TabItem GetTabItem(object sender)
        {
            // Starts from the sender's parent and walks up the visual tree until a TabItem or the
            // root, so the sender itself is never returned even if it is a TabItem.
            if (sender == null)
            {
                return null;
            }

            var type = typeof(TabItem);
            var parent = VisualTreeHelper.GetParent(sender as DependencyObject);

            while (parent != null && !type.IsInstanceOfType(parent))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as TabItem;
        }

        /// <summary>
        /// Writes the connection state into the tab's Tag as text; it does nothing when the control
        /// was built without a tab.
        /// </summary>
        private void chbxIsConnected_Checked(object sender, RoutedEventArgs e)
        {
            if (TabItemReference == null)
            {
                return;
            }

            if (chbxIsConnected.IsChecked == true)
            {
                TabItemReference.Tag = "[Connected]";
            }
            else
            {
                TabItemReference.Tag = "[Disconnected]";
            }
        }

        private void btnLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Logs folder under common application data; it is opened in the shell only if it
                // exists, and any failure is logged.
                string logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ValteMex\\SSHFreeTool";
                bool exists = Directory.Exists(logPath);
                if (exists)
                {
                    Process.Start(logPath);
                }
                else
                {
                    MessageBox.Show("Logging files directory hasn't created yet", "Invalid path", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }

        private void Image_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Image)
                {
                    Image sendingImage = (Image)sender;
                    string urlToOpen = "www.telnelor.com";
                    // The image's Tag, lower-cased, chooses which link to open; an unknown tag
                    // keeps the default link, and a null Tag throws and is logged by the catch
                    // below.
                    switch (sendingImage.Tag.ToString().ToLower())
                    {
                        case "facebook":
                            urlToOpen = "https://www.facebook.com/ValteMex";
                            break;
                        case "google":
                            urlToOpen = "https://plus.google.com/b/000000000000000000000/000000000000000000000/posts";
                            break;
                        case "twitter":
                            urlToOpen = "https://twitter.com/valtemex";
                            break;
                    }
                    Process.Start(urlToOpen);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }

        /// <summary>
        /// Opens the credentials window without blocking, owned by the hosting window; when it
        /// closes, window_Closed reloads the credential combo.
        /// </summary>
        private void btnManageCreds_Click(object sender, RoutedEventArgs e)
        {
            ManageCredentialsWindow win = new ManageCredentialsWindow();
            win.DataContext = win;
            win.Owner = FindVisualParent<Window>(this);
            win.Closed += window_Closed;
            win.Show();
        }

        void window_Closed(object sender, EventArgs e)
        {
            // Read before GetCredentialsNames rebuilds the list, so the same name can be selected
            // again afterwards.
            var credential = cbCred.Text;
            GetCredentialsNames();
            if (!string.IsNullOrEmpty(credential))
            {
                //reselect updated credentials
                cbCred.SelectedItem = credential;
            }
        }

        /// <summary>
        /// A chosen favorite file is loaded through the credential manager and handed to
        /// ApplyFavoriteCredential, which connects at once; cancelling the dialog does nothing.
        /// </summary>
        private void btnOpenFav_Click(object sender, RoutedEventArgs e)
        {
            CreateFolder();
            var FileDlg = new System.Windows.Forms.OpenFileDialog();

            FileDlg.InitialDirectory = _defaultSessionFolder;
            FileDlg.Filter = SSH.Properties.Resources.Telnelor_SSH_client_credential_file;

            var window = FindVisualParent<Window>(this) as System.Windows.Forms.IWin32Window;
            
            if (FileDlg.ShowDialog(window) == System.Windows.Forms.DialogResult.OK)
            {
                ApplyFavoriteCredential(CredentialManager.LoadCredentialFromFile(FileDlg.FileName));
            }
        }

        public void ApplyUrlToHost(CredentialInfo info)
        {
            var host = info.Host;
            host = host.TrimEnd('/');
            var proto = "SSH";

            if (host.Contains("//"))
            {
                var splitted = host.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries);
                host = splitted.LastOrDefault();
                var protocolString = splitted.FirstOrDefault();
                if (protocolString != null)
                {
                    proto = protocolString.Trim(new[] { ' ', ':', '/', '\\' });
                }
            }

            cbxHost.Text = host;
            cbxProtocol.SelectedIndex = GetProtocolFromUrlString(proto);
        }

        /// <summary>
        /// "Telnet" in any case selects index 0; every other string, "SSH" included, selects index
        /// 3, whichever protocol name sits fourth in the enum's order.
        /// </summary>
        private int GetProtocolFromUrlString(string protocol)
        {
            return protocol.Equals(TelnetProtocols.Telnet.ToString(), StringComparison.InvariantCultureIgnoreCase)
                       ? 0
                       : 3;
        }

        /// <summary>
        /// Fills every form field from the record and connects at once; a null record is ignored.
        /// </summary>
        public void ApplyFavoriteCredential(CredentialInfo info)
        {
            if (info == null)
            {
                return;
            }
            cbxHost.Text = info.Host;
            txtUsername.Text = info.Username;
            pwbPassword.Password = info.Password;
            txtPassword.Text = info.Password;
            cbxProtocol.SelectedIndex = (int)info.Protocol; // this is pretty hacky, since we're depending on the combo content

            // Blocking mode is on while a live session is torn down; btnConnect_Click turns it off
            // again before connecting.
            _ssh.Blocking = true;
            if (_ssh.State == SolvaFen.Client.SSH.States.Connected)
            {
                // Tearing down and replacing the client makes the click below see a closed state,
                // so it connects instead of disconnecting.
                Disconnect();
                ResetSSHControl();
            }

            // A null RoutedEventArgs works here because btnConnect_Click never reads its
            // arguments.
            btnConnect_Click(this, null);
        }

        /// <summary>
        /// Refreshes the credential combo, then selects the saved name; if that name is not in the
        /// list, IndexOf gives -1 and the selection is cleared.
        /// </summary>
        private void ApplyCredential(CredentialInfo info)
        {
            //Reselect combo
            GetCredentialsNames();

            var listSource = cbCred.ItemsSource as List<string>;
            if (listSource != null)
            {
                cbCred.SelectedIndex = listSource.IndexOf(info.Name);
            }

            cbxHost.Text = info.Host;
            txtUsername.Text = info.Username;
            txtPassword.Text = info.Password;
            pwbPassword.Password = info.Password;
            cbxProtocol.SelectedIndex = (int)info.Protocol; // this is pretty hacky, since we're depending on the combo content
        }

        private void btnSaveFav_Click(object sender, RoutedEventArgs e)
        {
            if (cbxHost.Text.Trim().Length == 0)
            {
                MessageBox.Show(SSH.Properties.Resources.PleaseEnterHostConnect, SSH.Properties.Resources.SaveFavSession, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            CreateFolder();
            // Create a SaveFileDialog to request a path and file name to save to.
            var SavedFavoriteDialog = new System.Windows.Forms.SaveFileDialog();

            SavedFavoriteDialog.AddExtension = false;
            SavedFavoriteDialog.Filter = SSH.Properties.Resources.Telnelor_SSH_client_credential_file;
            var formatedPath = cbxHost.Text.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            string name = string.Join("_", formatedPath);
            SavedFavoriteDialog.FileName = name + ".dwc";

            SavedFavoriteDialog.DefaultExt = "dwc";
            SavedFavoriteDialog.InitialDirectory = _defaultSessionFolder;
            var window = FindVisualParent<Window>(this) as System.Windows.Forms.IWin32Window;
            var result = SavedFavoriteDialog.ShowDialog(window);

            // Determine whether the user selected a file name from the saved file dialog.
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                SelectedInfo.IsFavorite = true;
                // The "enter new" entry is not a real name, so a default favorite name is stored
                // in its place.
                SelectedInfo.Name = cbCred.Text.Equals(SSH.Properties.Resources.EnterNew) ? SSH.Properties.Resources.FavConnName : cbCred.Text;
                SelectedInfo.Host = cbxHost.Text;
                SelectedInfo.Username = txtUsername.Text;
                SelectedInfo.Password = pwbPassword.Password;
                // Enum.Parse reads the combo's text, which holds an enum name, and throws if it
                // does not.
                SelectedInfo.Protocol = (TelnetProtocols)Enum.Parse(typeof(TelnetProtocols), cbxProtocol.Text);
                var file = SavedFavoriteDialog.FileName;
                // Forces the extension, e.g. "box" becomes "box.dwc" and "box." becomes "box.dwc".
                if (Path.GetExtension(file) != ".dwc")
                {
                    file = file.TrimEnd('.') + ".dwc";
                }
                CredentialManager.SaveCredentialToFile(file, SelectedInfo);
            }
        }

        /// <summary>
        /// Failures are only logged, so the file dialogs still open even if the folder could not be
        /// made.
        /// </summary>
        private void CreateFolder()
        {
            try
            {
                if (!Directory.Exists(_defaultSessionFolder))
                {
                    Directory.CreateDirectory(_defaultSessionFolder);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }


        /// <summary>
        /// Checks the element itself first, then its visual parents, and returns the first one of
        /// type T; it returns null at the root or when a parent is not a UIElement.
        /// </summary>
        public static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            UIElement parent = element;

            while (parent != null)
            {
                T correctlyTyped = parent as T;
                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }

                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }

            return null;
        }

        private void expand_Expanded(object sender, RoutedEventArgs e)
        {
            panelConnection.Visibility = Visibility.Visible;
        }

        private void expand_Collapsed(object sender, RoutedEventArgs e)
        {
            panelConnection.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills the username and both password fields from the named credential; the "enter new"
        /// entry or any other unknown name clears them.
        /// </summary>
        private void cbCred_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ComboBox)sender).SelectedItem == null)
            {
                return;
            }
            string credName = ((ComboBox)sender).SelectedItem.ToString();
            CredentialInfo info;
            if (CredentialManager.Contains(credName, out info))
            {
                txtUsername.Text = info.Username;
                pwbPassword.Password = info.Password;
                txtPassword.Text = info.Password;
            }
            else
            {
                txtUsername.Text = string.Empty;
                pwbPassword.Password = string.Empty;
                txtPassword.Text = string.Empty;
            }
        }

        /// <summary>
        /// Needs a credential name, a username and matching password fields, then stores the record
        /// through AddOrUpdateCredential, clears the name, confirm and save-checkbox fields, and
        /// reselects the saved name.
        /// </summary>
        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txbCredName.Text.Trim()))
            {
                MessageBox.Show(Properties.Resources.CredNameEmpty, Properties.Resources.InvalidCredName,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(txtUsername.Text.Trim()))
            {
                MessageBox.Show(Properties.Resources.UsernameCantBeEmpty, Properties.Resources.InvalidUserName,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Compared untrimmed; an empty password passes as long as the confirm field is empty
            // too.
            if (pwbPassword.Password != pwdConfirmPassword.Password)
            {
                MessageBox.Show(Properties.Resources.DiffPasswords, Properties.Resources.InvalidPassword, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            CredentialInfo credentialInfo = new CredentialInfo()
            {
                Name = txbCredName.Text,
                Host = cbxHost.Text,
                Username = txtUsername.Text,
                Password = pwbPassword.Password,
                Protocol = (TelnetProtocols)Enum.Parse(typeof(TelnetProtocols), cbxProtocol.Text),
            };
            CredentialManager.AddOrUpdateCredential(credentialInfo);
            
            pwdConfirmPassword.Password = string.Empty;
            txbCredName.Text = string.Empty;
            cbSaveCredentials.IsChecked = false;

            ApplyCredential(credentialInfo);            
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The help page path is taken relative to the folder of the executing assembly;
                // any failure to open it is logged.
                Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Docs\help.htm"));
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }
    }
}
