/*
 * Lets the user list, add, edit and delete saved credentials. It loads them from CredentialManager
 * into an observable copy for the UI. Selecting an entry fills the form, and Save validates,
 * stores through CredentialManager and rebuilds the copy. Delete removes the entry from both lists
 * and persists. Closing asks each tab's TelnetControl to reload its credential names.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SSH.Properties;
using ValteMex.FreeTools.Logging;

namespace SSH
{
    /// <summary>
    /// Interaction logic for ManageCredentialsWindow.xaml
    /// </summary>
    public partial class ManageCredentialsWindow : Window
    {
        /// <summary>
        /// A separate copy of CredentialManager.Credentials that is kept in step by hand: Save
        /// rebuilds it and Delete removes from both.
        /// </summary>
        public ObservableCollection<CredentialInfo> Credentials { get; set; }

        public ManageCredentialsWindow()
        {
            InitializeComponent();
            // Loaded first so the copy below reflects the stored credentials.
            CredentialManager.LoadCredentials();
            Credentials = new ObservableCollection<CredentialInfo>(CredentialManager.Credentials);
        }

        #region Events

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is held down.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void Image_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseWindow();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        #endregion

        private void CloseWindow()
        {
            // A null Owner, no element named "tabs", or a tab whose content is not a TelnetControl
            // all throw here. The error is logged as a warning and the window still closes.
            try
            {
                var win = Owner; //must be MainWindow
                var tabs = win.FindName("tabs") as TabControl;
                foreach (TabItem tabItem in tabs.Items)
                {
                    var control = tabItem.Content as TelnetControl;
                    // Refreshes each tab's credential names so changes made here appear there.
                    control.GetCredentialsNames();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex);
            }
            Close();
        }
        #region Password show/hide

        /// <summary>
        /// Toggles between the masked box and a plain text box; text is copied across on each
        /// toggle, so edits made while visible are kept in the password box.
        /// </summary>
        private void TextBlock_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (txbPassword.Visibility == Visibility.Visible)
            {
                pwdPassword.Password = txbPassword.Text;
                txbPassword.Visibility = Visibility.Collapsed;
                pwdPassword.Visibility = Visibility.Visible;
                pwdPassword.Focus();
            }
            else
            {
                txbPassword.Visibility = Visibility.Visible;
                pwdPassword.Visibility = Visibility.Collapsed;
                txbPassword.Text = pwdPassword.Password;
                txbPassword.Focus();
            }
        }

        #endregion

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // When the plain box is showing, its text is the newest value, so it is copied into
            // the masked box before checking and saving.
            if (txbPassword.Visibility == Visibility.Visible)
                pwdPassword.Password = txbPassword.Text;
            // Whitespace-only input is rejected, but the trimmed text is used only for this check
            // and the untrimmed text is saved.
            if (String.IsNullOrEmpty(tbName.Text.Trim()))
            {
                MessageBox.Show(Properties.Resources.CredNameEmpty,
                                Properties.Resources.InvalidCredName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (String.IsNullOrEmpty(tbUsername.Text.Trim()))
            {
                MessageBox.Show(Properties.Resources.UsernameCantBeEmpty,
                                Properties.Resources.InvalidUserName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The confirmation is compared with the masked password only, so two empty passwords
            // pass.
            if (!((pwdPassword.Password == pwdConfirmPass.Password)))
            {
                MessageBox.Show(Properties.Resources.DiffPasswords, Properties.Resources.InvalidPassword, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Host and Protocol are left at their default values in this object.
            var credInfo = new CredentialInfo()
            {
                Name = tbName.Text,
                Password = pwdPassword.Password,
                IsFavorite = false,
                Username = tbUsername.Text
            };

            // CredentialManager decides between adding and updating. Rebuilding the list from its
            // credentials afterwards keeps the UI matching whatever it decided.
            CredentialManager.AddOrUpdateCredential(credInfo);
            Credentials.Clear();
            foreach (var credential in CredentialManager.Credentials)
            {
                Credentials.Add(credential);
            }
            // Clears the selection and the form, ready for the next entry.
            btnNew_Click(null, null);
        }

        private void credList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // e is never read, which lets btnNew_Click call this with null.
            var lv = sender as ListBox;
            if (lv == null)
                return;
            var val = lv.SelectedValue as CredentialInfo;
            if (val != null)
            {
                // Both masked boxes and the plain box are filled, so the confirmation matches and
                // toggling shows the same value.
                pwdPassword.Password = val.Password;
                pwdConfirmPass.Password = val.Password;
                txbPassword.Text = val.Password;
                tbName.Text = val.Name;
                tbUsername.Text = val.Username;
            }
            else
            {
                // With no selection, every field is cleared.
                pwdConfirmPass.Password = string.Empty;
                pwdPassword.Password = string.Empty;

                txbPassword.Text = string.Empty;
                tbName.Text = string.Empty;
                tbUsername.Text = string.Empty;
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var cred = credList.SelectedValue as CredentialInfo;
            if (cred == null)
                return;
            // Both lists are separate, so the entry is removed from each before the manager's list
            // is saved.
            Credentials.Remove(cred);
            CredentialManager.Credentials.Remove(cred);
            CredentialManager.SaveCredentials();
        }

        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            credList.SelectedValue = null;
            // Called directly because clearing an already empty selection raises no
            // SelectionChanged, yet the form must still be cleared.
            credList_SelectionChanged(credList, null);
        }
    }
}
