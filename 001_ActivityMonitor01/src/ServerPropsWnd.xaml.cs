/*
 * Edits the server address, port, user name and password in the user-scoped Settings.Default:
 * fields are filled on load and written back when button1 is clicked, in memory only, since no
 * Save call is made here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ActivityMonitor01.Properties;

namespace ActivityMonitor01
{
    /// <summary>
    /// Логика взаимодействия для ServerPropsWnd.xaml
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
            Settings.Default.ServerAddress = AddressEdt.Text;
            try
            {
                // Input such as "abc", an empty field or "99999999999" throws; the catch returns
                // without setting DialogResult, so the window stays open, though the address above
                // is already changed.
                Settings.Default.ServerPort = int.Parse(PortEdt.Text);
            } catch (Exception)
            {
                MessageBox.Show("Не верный формат номера порта");
                return;
            }
            Settings.Default.ServerUserName = UserEdt.Text;
            Settings.Default.ServerUserPsw = PasswordEdt.Password;
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            this.DialogResult = true;
        }
    }
}
