/*
 * Hosts the main window, a tab control where each tab holds one TelnetControl connection view.
 * Tabs open from the New button, Ctrl+T, a startup argument (a path to an exported credential file
 * or a host string), or strings sent by other processes over a named pipe. A background thread
 * listens on that pipe, and its file and host requests are marshalled onto the UI thread through
 * the Dispatcher. HandleSizeChange shrinks unselected tabs when the strip would not fit, and the
 * close handlers never remove the last tab. After the first render the window may offer to
 * register ssh and telnet URL handlers for the current user, and the window size is kept in
 * settings between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValteMex.FreeTools.Logging;
using WpfLocalization;
using MessageBox = System.Windows.MessageBox;

namespace SSH
{
    public partial class MainWindow : Window
    {
        #region Fields

        /// <summary>
        /// Root hive name prefixed to AppRegistryKey, because Registry.GetValue and SetValue take a
        /// full key path string.
        /// </summary>
        private const string UserRoot = "HKEY_CURRENT_USER";

        /// <summary>
        /// Per-user key holding the FirstRun flag read and written by CheckIfHandleProtocol.
        /// </summary>
        private const string AppRegistryKey = @"Software\Microsoft\TelneLor SSH Client for Windows";

        /// <summary>
        /// Static command that the constructor binds to Ctrl+T; CommandBinding_Executed handles it
        /// by opening a tab.
        /// </summary>
        public static RoutedCommand NewTabCommand = new RoutedCommand();

        /// <summary>
        /// Set by the argument constructor and consumed in Window_Loaded. An existing file path
        /// goes here; any other argument goes to _createBrowserTab.
        /// </summary>
        private string _createFileTab;
        private string _createBrowserTab;

        /// <summary>
        /// Cleared when the window is started with an argument, so Window_Loaded opens only the
        /// requested tab and not an extra empty one.
        /// </summary>
        private bool _needToCreateTab = true;

        #endregion

        #region Constructors

        public MainWindow()
        {
            try
            {
                // Logging setup failures are swallowed so the window still opens.
                Logger.InitLogger();
                Logger.UpdateLevel(3);
            }
            catch (Exception)
            {
            }

            try
            {
                // Failures here are only logged at info level; Window_Loaded and the banner click
                // check HasManifest before using the loaded data.
                WebBug.Initialize();
                WebBug.LoadManifestData();
            }
            catch (Exception ex)
            {
                Logger.Log.Info(ex);
            }


            // The translation provider is set before InitializeComponent so localized values
            // resolve when the XAML loads.
            TranslationManager.Instance.TranslationProvider = new ResxTranslationProvider(Properties.Resources.ResourceManager);
            InitializeComponent();

            // Restores the size that Window_Closing saved.
            Height = Properties.Settings.Default.Height;
            Width = Properties.Settings.Default.Width;

            NewTabCommand.InputGestures.Add(new KeyGesture(Key.T, ModifierKeys.Control));

            // Create a background thread
            Thread newThread = new Thread(ReaderThread);

            // Set thread as a background thread
            newThread.IsBackground = true;

            // Make it run on a STA thread
            newThread.SetApartmentState(ApartmentState.STA);

            // Start the thread
            newThread.Start();
        }

        /// <summary>
        /// Chains to the default constructor, so logging, localization and the pipe listener are
        /// already running. File.Exists then decides whether the argument is treated as a
        /// credential file or as a host.
        /// </summary>
        public MainWindow(string arguments) : this()
        {
            _needToCreateTab = false;
            if (File.Exists(arguments))
                _createFileTab = arguments;
            else
                _createBrowserTab = arguments;
        }

        #endregion
      
        /// <summary>
        /// Builds a credential holding only Host and adds the tab through the Dispatcher, because
        /// this is also called from the pipe thread.
        /// </summary>
        void CreateTabFromUrl(string arguments)
        {
            var credential = new CredentialInfo
            {
                Host = arguments
            };
            // Invoke blocks the calling thread until the tab has been added on the UI thread.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
           {
               TabItem item = GetNewTabItem();
               item.IsTabStop = false;
               item.Header = Properties.Resources.NewConnection;
               item.MaxWidth = 190;
               item.Loaded += item_Loaded;
               // Adding the item to Items later raises Loaded, and item_Loaded then selects the
               // tab.
               tabs.Items.Add(item);
               HandleSizeChange();

               // GetNewTabItem always sets Content to a TelnetControl, so this cast yields the
               // tab's control.
               TelnetControl tnControl = item.Content as TelnetControl;
               tnControl.ApplyUrlToHost(credential);
           }));
        }

        /// <summary>
        /// Loops forever on the background thread. Each pass creates a new server end of the named
        /// pipe, waits for one client and reads one string. The string is routed to a file tab or a
        /// host tab, and the stream is disposed with the reader. Errors are logged and the loop
        /// starts again, so one bad client does not stop the listener.
        /// </summary>
        private void ReaderThread()
        {
            while(true)
            {             
                try
                {
                    // The fixed name is what a client process must use to connect to this
                    // listener.
                    var _namedPipeServerStream = new NamedPipeServerStream("{565F0016-4545-4301-8B91-E60232CF3C2B}");
                    _namedPipeServerStream.WaitForConnection();
                    using (var reader = new BinaryReader(_namedPipeServerStream))
                    {
                        // ReadString expects the length-prefixed format that
                        // BinaryWriter.Write(string) produces.
                        var filename = reader.ReadString();
                        if (File.Exists(filename))
                        {
                            CreateTabFromFile(filename);
                        }
                        else
                        {
                            CreateTabFromUrl(filename);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Loads and decrypts the credential before touching the UI. If that returns null (missing,
        /// unreadable or another user's file), no tab is opened.
        /// </summary>
        void CreateTabFromFile(string arguments)
        {
            var credential = CredentialManager.LoadCredentialFromFile(arguments);
            if (credential != null)
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    TabItem item = GetNewTabItem();
                    item.IsTabStop = false;
                    item.Header = Properties.Resources.NewConnection;
                    item.MaxWidth = 190;
                    item.Loaded += item_Loaded;
                    tabs.Items.Add(item);
                    HandleSizeChange();

                    TelnetControl tnControl = item.Content as TelnetControl;
                    tnControl.ApplyFavoriteCredential(credential);
                }));
        }

        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            CreateNewTab();
        }

        /// <summary>
        /// Called on the UI thread by the New button, Ctrl+T and Window_Loaded; the new tab becomes
        /// selected once its Loaded event fires.
        /// </summary>
        private void CreateNewTab()
        {
            TabItem item = GetNewTabItem();
            item.IsTabStop = false;
            item.Header = Properties.Resources.NewConnection;
            item.MaxWidth = 190;
            item.Loaded += item_Loaded;
            tabs.Items.Add(item);
            HandleSizeChange();
        }

        /// <summary>
        /// Takes the selected tab's width, capped at 190 and treated as 190 when unset (NaN), plus
        /// a fixed 290 for the rest of the window. When the tab strip plus that reaches the window
        /// width, each unselected tab gets an equal share of what is left. Example: Width 1000,
        /// selected tab 190 and 5 tabs give tc 4, so each tab gets (1000-290-190)/4 = 130.
        /// </summary>
        private void HandleSizeChange()
        {
            double itemsWidth = 0;
            if (tabs.SelectedItem != null)
                itemsWidth = ((TabItem) tabs.SelectedItem).Width;

            if (itemsWidth > 190 || Double.IsNaN(itemsWidth)) itemsWidth = 190;

            // tc counts the unselected tabs but never drops below 1, so a single tab does not
            // cause a division by zero.
            int tc = tabs.Items.Count - 1 > 0 ? tabs.Items.Count - 1 : 1;
            if (tabs.ActualWidth + 290 + itemsWidth >= Width)
                foreach (TabItem tab in tabs.Items)
                {
                    if (!tab.IsSelected)
                        tab.Width = (Width - 290 - itemsWidth) / tc;
                }
        }

        /// <summary>
        /// Selects each tab as it loads, which makes a newly added tab the active one.
        /// </summary>
        void item_Loaded(object sender, RoutedEventArgs e)
        {
            tabs.SelectedItem = (TabItem) sender;
        }

        /// <summary>
        /// The control is given its owning TabItem.
        /// </summary>
        private TabItem GetNewTabItem()
        {
            var tabItem = new TabItem();
            var sshControl = new TelnetControl(tabItem);
            tabItem.Content = sshControl;
            return tabItem;
        }

        private void Image_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.telnelor.com");
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }
        /// <summary>
        /// Ignores null and keeps the last tab in its TabControl open, so the window always has one
        /// connection view. Otherwise it disconnects the session before removing the tab and
        /// resizes the rest.
        /// </summary>
        public void CloseTab(TabItem item)
        {
            if (item == null) return;
            var tc = (TabControl) item.Parent;
            if (tc.Items.Count == 1) return;

            var sc = item.Content as TelnetControl;
            if (sc != null)
                sc.Disconnect();
            if (tabs.Items.Contains(item))
                tabs.Items.Remove(item);
            HandleSizeChange();
        }

        /// <summary>
        /// Walks from the end so removals do not shift indices still to visit. CloseTab's last-tab
        /// guard keeps the final remaining tab open.
        /// </summary>
        public void CloseAllTabsBut(TabItem item)
        {
            if (tabs.Items.Count == 0) return;
            for (int i = tabs.Items.Count - 1; i >= 0; i--)
            {
                if (tabs.Items[i] != item)
                    CloseTab(tabs.Items[i] as TabItem);
            }
        }
        
        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CreateNewTab();
        }

        private TabItem GetTabItem(object sender)
        {
            if (sender == null) return null;
            Type parentType = typeof(TabItem);

            // Climbs the visual tree from the sender until it reaches a TabItem; returns null if
            // no ancestor is one.
            var ctrl = VisualTreeHelper.GetParent(sender as DependencyObject);
            while (ctrl != null && !parentType.IsInstanceOfType(ctrl))
            {
                ctrl = VisualTreeHelper.GetParent(ctrl);
            }

            return ctrl is TabItem ? ctrl as TabItem : null;
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            var ctrl = sender as Button;
            if (ctrl != null)
            {
                var tabItem = GetTabItem(ctrl);
                if (tabItem != null)
                    CloseTab(tabItem);
            }
        }

        private void ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                // Here the sender is the context menu, so the tab is found from the element the
                // menu was opened on.
                var tabItem = GetTabItem((sender as ContextMenu).PlacementTarget);
                if (tabItem == null) return;

                switch (((MenuItem) e.OriginalSource).Name)
                {
                    case "miClose":
                        CloseTab(tabItem);
                        break;
                    case "miCloseAll":
                        // The clicked tab is closed first, then all others are closed until
                        // CloseTab's guard leaves one open; if the clicked tab was the only one,
                        // nothing closes.
                        CloseTab(tabItem);
                        CloseAllTabsBut(tabItem);
                        break;
                    case "miCloseAllButThis":
                        CloseAllTabsBut(tabItem);
                        break;
                }
            }
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Size is stored as int, so fractional sizes are truncated on save.
            Properties.Settings.Default.Height = (int)Height;
            Properties.Settings.Default.Width = (int)Width;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Writes URL-protocol entries under Software\Classes of the given root: a description, the
        /// empty "URL Protocol" marker, an icon and an open command. When the Wow6432Node classes
        /// key exists, the same entries are written there too. Missing keys are created; existing
        /// ones are opened for writing. A permission failure shows a message box.
        /// </summary>
        private bool Register(string protocol, string appPath, string arguments, Microsoft.Win32.RegistryKey registry, string appName)
        {
            try
            {
                var key = registry.OpenSubKey(@"SOFTWARE\Classes\" + protocol, true);
                if (key == null) key = registry.CreateSubKey(@"SOFTWARE\Classes\" + protocol);
                key.SetValue("", "URL: Protocol handled by TelneLor SSH Client for Windows");
                key.SetValue("URL Protocol", "");
                key.SetValue("CustomUrlApplication", appName);
                key.SetValue("CustomUrlArguments", arguments);

                key = registry.OpenSubKey(@"SOFTWARE\Classes\" + protocol + @"\DefaultIcon", true);
                if (key == null) key = registry.CreateSubKey(@"SOFTWARE\Classes\" + protocol + @"\DefaultIcon");
                key.SetValue("", appPath);

                key = registry.OpenSubKey(@"SOFTWARE\Classes\" + protocol + @"\shell\open\command", true);
                if (key == null) key = registry.CreateSubKey(@"SOFTWARE\Classes\" + protocol + @"\shell\open\command");
                // Quoting keeps a path with spaces intact. Windows substitutes the full URL for
                // %1, and the URL becomes the program's command-line argument.
                key.SetValue("", "\"" + appPath + "\" %1");

                if (registry.OpenSubKey(@"SOFTWARE\Wow6432Node\Classes") != null)
                {
                    key = registry.OpenSubKey(@"SOFTWARE\Wow6432Node\Classes\" + protocol, true);
                    if (key == null) key = registry.CreateSubKey(@"SOFTWARE\Wow6432Node\Classes\" + protocol);
                    key.SetValue("", "URL: Protocol handled by TelneLor SSH Client for Windows");
                    key.SetValue("URL Protocol", "");
                    key.SetValue("CustomUrlApplication", appPath);
                    key.SetValue("CustomUrlArguments", arguments);

                    key = registry.OpenSubKey(@"SOFTWARE\Wow6432Node\Classes\" + protocol + @"\DefaultIcon", true);
                    if (key == null) key = registry.CreateSubKey(@"SOFTWARE\Wow6432Node\Classes\" + protocol + @"\DefaultIcon");
                    key.SetValue("", appPath);

                    key = registry.OpenSubKey(@"SOFTWARE\Wow6432Node\Classes\" + protocol + @"\shell\open\command", true);
                    if (key == null) key = registry.CreateSubKey(@"SOFTWARE\Wow6432Node\Classes\" + protocol + @"\shell\open\command");
                    key.SetValue("", "\"" + appPath + "\" %1");
                }
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("You do not have permission to make changes to the registry!\n\n" +
                    "Make sure that you have administrative rights on this computer.",
                     "Unauthorized Access", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return true;
        }


        /// <summary>
        /// Opens the starting tab: an empty one when no argument was given, otherwise a tab from
        /// the file or host captured by the argument constructor. Then applies the optional banner
        /// image and background colour when a manifest was loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_needToCreateTab)
            {
                CreateNewTab();
            }
            if (!string.IsNullOrEmpty(_createFileTab))
            {
                try
                {
                    CreateTabFromFile(_createFileTab);
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex);
                }
            }
            
            if (!string.IsNullOrEmpty(_createBrowserTab))
            {
                try
                {
                    CreateTabFromUrl(_createBrowserTab);
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex);
                }                
            }     


            try
            {
                if (WebBug.HasManifest)
                {
                    banner.Source = WebBug.GetImage("banner").Image;

                    if (!string.IsNullOrEmpty(WebBug.LeftColor))
                    {
                        // ConvertFromString accepts colour names or #-hex strings; an invalid
                        // string throws and is logged by the catch below.
                        object brush = ColorConverter.ConvertFromString(WebBug.LeftColor);
                        if (brush != null)
                            bannerGrid.Background = new SolidColorBrush((Color) brush);
                    }
                }
            }
            catch (Exception webEx)
            {
                Logger.Log.Info(webEx);
            }
            
            Logger.Log.Info("OnLoaded: First tab created");
        }

        /// <summary>
        /// Asks once per user. FirstRun defaults to "true" when missing and is set to "false"
        /// before any registration, so the question is not repeated whatever the answer. Both ssh
        /// and telnet are registered under the current user's hive.
        /// </summary>
        private void CheckIfHandleProtocol()
        {
            try
            {
                string appPath = Assembly.GetExecutingAssembly().Location;
                // The as-string cast with ?? treats a missing or non-string value as a first run.
                string firstRun = Microsoft.Win32.Registry.GetValue(UserRoot + @"\" + AppRegistryKey, "FirstRun", "true") as string ?? "true";
                if (!string.IsNullOrEmpty(firstRun) && firstRun.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    var result = MessageBox.Show(this, "Would you like to integrate the TelneLor SSH Client with your browser?\r\n" +
                        "When integrated, entering ssh://192.168.0.1 in your browser automatically opens a connection to 192.168.0.1", "Browser Integration",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

                    Microsoft.Win32.Registry.SetValue(UserRoot + @"\" + AppRegistryKey, "FirstRun", "false");
                    if (result == MessageBoxResult.Yes)
                    {
                        Register("ssh", appPath, "%1", Microsoft.Win32.Registry.CurrentUser, appPath);
                        Register("telnet", appPath, "%1", Microsoft.Win32.Registry.CurrentUser, appPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }

        /// <summary>
        /// Hides the tab context menu while only one tab exists, because none of its close actions
        /// could remove that tab.
        /// </summary>
        private void StackPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                ((StackPanel) sender).ContextMenu.Visibility = tabs.Items.Count <= 1 ? Visibility.Hidden : Visibility.Visible;
            }
            catch (Exception ex)
            {
                Logger.Log.Info(ex);
            }
        }

        private void banner_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (WebBug.HasManifest)
                {
                    // Opens the manifest's banner link through the shell; a missing "banner" entry
                    // throws and is logged.
                    System.Diagnostics.Process.Start(WebBug.ActionItems["banner"].Url);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            HandleSizeChange();
        }

        private void tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabItem = tabs.SelectedItem as TabItem;
            // Keeps a newly selected tab at least 40 wide, since HandleSizeChange may have shrunk
            // it while it was unselected.
            if (tabItem != null && tabItem.Width < 40)
                tabItem.Width = 40;
            HandleSizeChange();
        }

        /// <summary>
        /// Runs after the first render, so the first-run prompt appears over a visible window.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            CheckIfHandleProtocol();
        }
    }
}
