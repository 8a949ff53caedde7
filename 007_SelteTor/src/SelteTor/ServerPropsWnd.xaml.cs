/*
 * Edits the server address, port, user name and password stored in the application settings,
 * filling the fields on load and writing them back when button1 is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SelteTor
{
    using System;
    
    
    /// <summary>
    /// ServerPropsWnd
    /// </summary>
    public partial class ServerPropsWnd : System.Windows.Window
    {
        
        public ServerPropsWnd()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AddressEdt.Text = SelteTor.Properties.Settings.Default.ServerAddress;
            PortEdt.Text = SelteTor.Properties.Settings.Default.ServerPort.ToString();
            UserEdt.Text = SelteTor.Properties.Settings.Default.ServerUserName;
            PasswordEdt.Password = SelteTor.Properties.Settings.Default.ServerUserPsw;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // The address is assigned before the port is validated, so an invalid port still
            // leaves the new address in the settings object while the window stays open.
            SelteTor.Properties.Settings.Default.ServerAddress = this.AddressEdt.Text;
            try
            {
                // Any parse failure of the port text, including empty input or overflow, shows a
                // message and keeps the window open.
                SelteTor.Properties.Settings.Default.ServerPort = Int32.Parse(this.PortEdt.Text);
            }
            catch (Exception)
            {
                MessageBox.Show("Не верный формат номера порта");
                return;
            }
            SelteTor.Properties.Settings.Default.ServerUserName = this.UserEdt.Text;
            SelteTor.Properties.Settings.Default.ServerUserPsw = this.PasswordEdt.Password;
            // The window closes with true only after every field has been stored.
            this.DialogResult = true;

        }
    }
}
