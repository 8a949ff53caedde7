/*
 * Dialog that edits the server connection settings held in Properties.Settings.Default. The Loaded
 * handler copies address, port, user name, password and the local-server flag into the controls,
 * and the OK handler writes them back and closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dispatcher
{
    /// <summary>
    /// ServerPropsWnd.xaml
    /// </summary>
    public partial class ServerPropsWnd : Window
    {
        public ServerPropsWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AddressEdt.Text = Properties.Settings.Default.ServerAddress;
            PortEdt.Text = Properties.Settings.Default.ServerPort.ToString();
            UserEdt.Text = Properties.Settings.Default.ServerUserName;
            PasswordEdt.Password = Properties.Settings.Default.ServerUserPsw;
            // LocalServer is an integer flag; only 1 checks the box, and any other value leaves it
            // unchecked.
            if (Properties.Settings.Default.LocalServer == 1) 
                LocalServerChk.IsChecked = true; 
            else 
                LocalServerChk.IsChecked = false;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.ServerAddress = AddressEdt.Text;
            try
            {
                // Any parse failure, such as "80a" or a number beyond int range, shows a message
                // and returns without setting DialogResult, so the dialog stays open for
                // correction.
                Properties.Settings.Default.ServerPort = int.Parse(PortEdt.Text);
            }
            catch (Exception)
            {
                MessageBox.Show("Не верный формат номера порта");
                return;
            }
            Properties.Settings.Default.ServerUserName = UserEdt.Text;
            Properties.Settings.Default.ServerUserPsw = PasswordEdt.Password;
            // An indeterminate (null) checkbox is stored as 0, the same as unchecked.
            if (LocalServerChk.IsChecked != null && ((bool)LocalServerChk.IsChecked)) 
                Properties.Settings.Default.LocalServer = 1;
            else 
                Properties.Settings.Default.LocalServer = 0;

            this.DialogResult = true;
        }
    }
}
