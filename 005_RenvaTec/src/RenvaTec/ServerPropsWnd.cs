/*
 * Edits the server connection settings: address, port, user name, password and a local-server
 * flag. The settings are loaded into the fields on open. OK writes them back and closes with
 * DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenvaTec {
	public partial class ServerPropsWnd : System.Windows.Window {

		public ServerPropsWnd()
		{
			this.InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			AddressEdt.Text = Properties.Settings.Default.ServerAddress;
			PortEdt.Text = Properties.Settings.Default.ServerPort.ToString();
			UserEdt.Text = Properties.Settings.Default.ServerUserName;
			PasswordEdt.Password = Properties.Settings.Default.ServerUserPsw;
			// LocalServer is stored as an int, with 1 shown as checked and any other value as
			// unchecked.
			if (Properties.Settings.Default.LocalServer == 1)
				LocalServerChk.IsChecked = true;
			else LocalServerChk.IsChecked = false;
		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.ServerAddress = AddressEdt.Text;
			// A port that is not an integer shows a message and keeps the dialog open. The address
			// has already been written to settings by then, while the later fields have not.
			try {
				Properties.Settings.Default.ServerPort = Int32.Parse(PortEdt.Text);
			} catch (Exception) {
				MessageBox.Show("Не верный формат номера порта");
				return;
			}
			Properties.Settings.Default.ServerUserName = UserEdt.Text;
			Properties.Settings.Default.ServerUserPsw = PasswordEdt.Password;
			// Mapped back to 1 or 0. The cast assumes IsChecked is not null.
			if ((bool)LocalServerChk.IsChecked)
				Properties.Settings.Default.LocalServer = 1;
			else Properties.Settings.Default.LocalServer = 0;
			DialogResult = true;
		}
	}
}
