/*
 * Dialog that gathers settings for a TCP, modem or USB device and, on Create, turns the selected
 * tab's fields into an XML config string in DeviceString. Window_Loaded seeds default names and
 * combo choices, and CreateBtn_Click reads them back, relying on the combo item order. The dialog
 * closes with DialogResult true only when a string was built.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ActivityMonitor01
{
	public partial class CreateDeviceWnd : Window
	{
		/// <summary>
		/// Stays empty unless Create succeeds, so callers should read it only after the dialog
		/// returns true.
		/// </summary>
		public string DeviceString = "";

		public CreateDeviceWnd()
		{
			this.InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			TCPNameEdt.Text = "TCP-0";
			TCPPortEdt.Text = "9000";
			ModemNameEdt.Text = "Modem-0";
			USBNameEdt.Text = "USB-0";
			// Offers COM1 through COM19 in Win32 device-path form.
			for (int i=1;i<20;i++)
			{
				string s = "\\\\.\\COM"+i;
				ModemPortCombo.Items.Add(s);
			}
			ModemPortCombo.SelectedIndex = 0;
			ModemSpeedCombo.Items.Add(2400);
			ModemSpeedCombo.Items.Add(4800);
			ModemSpeedCombo.Items.Add(9600);
			ModemSpeedCombo.Items.Add(19200);
			ModemSpeedCombo.Items.Add(38400);
			ModemSpeedCombo.Items.Add(57600);
			ModemSpeedCombo.Items.Add(115200);
			ModemSpeedCombo.SelectedIndex = 2;
			// Order matters: CreateBtn_Click writes SelectedIndex + 5, so index 3 yields 8.
			ModemDataBitsCombo.Items.Add(5);
			ModemDataBitsCombo.Items.Add(6);
			ModemDataBitsCombo.Items.Add(7);
			ModemDataBitsCombo.Items.Add(8);
			ModemDataBitsCombo.SelectedIndex = 3;
			// Stop bits and parity are saved as item indexes, not shown values; for example 1.5 is
			// saved as 1.
			ModemStopBitsCombo.Items.Add(1);
			ModemStopBitsCombo.Items.Add(1.5);
			ModemStopBitsCombo.Items.Add(2);
			ModemStopBitsCombo.SelectedIndex = 0;
			ModemParityCombo.Items.Add("нет");
			ModemParityCombo.Items.Add("чет");
			ModemParityCombo.Items.Add("нечет");
			ModemParityCombo.SelectedIndex = 0;
		}

		private void CreateBtn_Click(object sender, RoutedEventArgs e)
		{
			switch (Tab.SelectedIndex)
			{
				case 0: //TCP
					if (TCPNameEdt.Text==""){
						MessageBox.Show("Не указано имя устройства");
						return;
					}
					// An empty port leaves out the port element entirely.
					if (TCPPortEdt.Text != "") {
						DeviceString = String.Format("<config name=\"{0}\" type=\"2\"><port>{1}</port></config>",TCPNameEdt.Text,TCPPortEdt.Text);
					} else {
						DeviceString = String.Format("<config name=\"{0}\" type=\"2\"></config>",TCPNameEdt.Text);
					}
					break;
				case 1: //modem
					if (ModemNameEdt.Text == "") {
						MessageBox.Show("Не указано имя устройства");
						return;
					}
					string initStrings = "";
					for (int i = 0; i < listBox1.Items.Count; i++)
					{
						// Each list item is cast to a ListBoxItem holding a TextBox, and blank
						// boxes are skipped.
						TextBox tb = (TextBox)((ListBoxItem)listBox1.Items[i]).Content;
						if (tb.Text != "")
						{
							initStrings += String.Format("<init><![CDATA[{0}]]></init>\n", tb.Text);
						}
					}
					DeviceString = String.Format("<config name=\"{0}\" type=\"3\"><port>{1}</port><speed>{2}</speed><databits>{3}</databits><stopbits>{4}</stopbits><parity>{5}</parity>{6}</config>",
						ModemNameEdt.Text, ModemPortCombo.Text, ModemSpeedCombo.Text, 
						ModemDataBitsCombo.SelectedIndex + 5, ModemStopBitsCombo.SelectedIndex, ModemParityCombo.SelectedIndex,initStrings);
					break;
				case 2: //USB
					if (USBNameEdt.Text == "") {
						MessageBox.Show("Не указано имя устройства");
						return;
					}
					DeviceString = String.Format("<config name=\"{0}\" type=\"4\"></config>",USBNameEdt.Text);
					break;
			}
			// Reached only after a tab built its string, because a missing name returns early and
			// keeps the dialog open.
			DialogResult = true;
		}
	}
}
