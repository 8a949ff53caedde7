/*
 * A dialog for editing server connection settings. Window_Loaded fills the address, port, user and
 * password fields from Settings.Default. button1_Click writes them back and closes the dialog with
 * a true result, unless the port text is not an integer. Nothing here calls Save, so the new
 * values stay in memory unless other code saves them.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using JaldeZa.Properties;

namespace JaldeZa
{
    /// <summary>
    /// Interaction logic for ServerPropsWnd.xaml
    /// </summary>
    public partial class ServerPropsWnd : Window
    {
        public ServerPropsWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AddressEdt.Text = Settings.Default.ServerAddress;
            PortEdt.Text = Settings.Default.ServerPort.ToString();

            UserEdt.Text = Settings.Default.ServerUserName;
            PasswordEdt.Password = Settings.Default.ServerUserPsw;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // The address is assigned before the port is checked, so a bad port leaves the new
            // address in memory while the other fields keep their old values.
            Settings.Default.ServerAddress = AddressEdt.Text;
            try
            {
                Settings.Default.ServerPort = int.Parse(PortEdt.Text);
            }
            catch (Exception)
            {
                MessageBox.Show("Не верный формат номера порта");
                // Returning early leaves DialogResult unset, so the dialog stays open for the user
                // to fix the port.
                return;
            }

            Settings.Default.ServerUserName = UserEdt.Text;
            Settings.Default.ServerUserPsw = PasswordEdt.Password;
            DialogResult = true;
        }


    }
}
