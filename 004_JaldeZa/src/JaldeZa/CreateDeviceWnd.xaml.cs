/*
 * Builds an XML config element for a new device from one of three tabs (TCP, modem, USB) and
 * returns it in DeviceString with a true dialog result. Window_Loaded fills in default names and
 * the serial option lists. CreateBtn_Click reads whichever tab is selected, checks the name and
 * formats the matching element with a numeric type attribute.
 */
using System.Windows;
using System.Windows.Controls;
using ReportGenerator;
using System.Windows.Markup;

namespace JaldeZa
{
    /// <summary>
    /// Логика взаимодействия для CreateDeviceWnd.xaml
    /// </summary>
    public partial class CreateDeviceWnd : Window
    {
        /// <summary>
        /// Empty until Create succeeds; it then holds one config element.
        /// </summary>
        public string DeviceString = "";

        public CreateDeviceWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TCPNameEdt.Text = "TCP-0";
            TCPPortEdt.Text = "9000";

            ModemNameEdt.Text = "Modem-0";

            USBNameEdt.Text = "USB-0";

            for (int i = 1; i < 20; i++)
            {
                // Uses the device path form for COM1 through COM19, which also works for ports
                // above COM9.
                string item = "\\\\.\\COM" + i;
                ModemPortCombo.Items.Add(item);
            }
            ModemPortCombo.SelectedIndex = 0;

            ModemSpeedCombo.Items.Add(2400);
            ModemSpeedCombo.Items.Add(4800);
            ModemSpeedCombo.Items.Add(9600);
            ModemSpeedCombo.Items.Add(19200);
            ModemSpeedCombo.Items.Add(38400);
            ModemSpeedCombo.Items.Add(57600);
            ModemSpeedCombo.Items.Add(115200);
            // Index 2 preselects 9600; the lines below preselect 8 data bits, 1 stop bit and no
            // parity.
            ModemSpeedCombo.SelectedIndex = 2;

            ModemDataBitsCombo.Items.Add(5);
            ModemDataBitsCombo.Items.Add(6);
            ModemDataBitsCombo.Items.Add(7);
            ModemDataBitsCombo.Items.Add(8);
            ModemDataBitsCombo.SelectedIndex = 3;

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
            // If the selected tab index is not 0 to 2, DeviceString keeps its previous value and
            // the dialog still closes with true.
            switch (Tab.SelectedIndex)
            {
                case 0:
                    {
                        if (TCPNameEdt.Text == "")
                        {
                            System.Windows.MessageBox.Show("Не указано имя устройства");
                            return;
                        }

                        // An empty port leaves out the port element entirely.
                        if (TCPPortEdt.Text != "")
                            DeviceString = string.Format("<config name=\"{0}\" type=\"2\"><port>{1}</port></config>", TCPNameEdt.Text, TCPPortEdt.Text);
                        else
                            DeviceString = string.Format("<config name=\"{0}\" type=\"2\"></config>", TCPNameEdt.Text);

                        break;
                    }
                case 1:
                    {
                        if (ModemNameEdt.Text == "")
                        {
                            System.Windows.MessageBox.Show("Не указано имя устройства");
                            return;
                        }

                        string init = "";
                        // Each non-empty line in listBox1 becomes an init element wrapped in
                        // CDATA; the items must be ListBoxItems whose Content is a TextBox, or the
                        // casts throw.
                        for (int i = 0; i < listBox1.Items.Count; i++)
                        {
                            TextBox edit = (TextBox)((ListBoxItem)listBox1.Items[i]).Content;
                            if (edit.Text != "")
                                init += string.Format("<init><![CDATA[{0}]]></init>\n", edit.Text);
                        }

                        // Data bits come from the index, e.g. index 3 + 5 = 8. Stop bits and
                        // parity are written as indices, not values: stop bits 1, 1.5 and 2 are
                        // written as 0, 1 and 2, and parity none, even and odd as 0, 1 and 2.
                        DeviceString = string.Format("<config name=\"{0}\" type=\"3\"><port>{1}</port><speed>{2}</speed><databits>{3}</databits><stopbits>{4}</stopbits><parity>{5}</parity>{6}</config>",
                            ModemNameEdt.Text,
                            ModemPortCombo.Text,
                            ModemSpeedCombo.Text,
                            ModemDataBitsCombo.SelectedIndex + 5,
                            ModemStopBitsCombo.SelectedIndex,
                            ModemParityCombo.SelectedIndex,
                            init);

                        break;
                    }
                case 2:
                    {
                        if (USBNameEdt.Text == "")
                        {
                            System.Windows.MessageBox.Show("Не указано имя устройства");
                            return;
                        }

                        DeviceString = string.Format("<config name=\"{0}\" type=\"4\"></config>", USBNameEdt.Text);

                        break;
                    }
            }

            DialogResult = true;
        }
    }
}
