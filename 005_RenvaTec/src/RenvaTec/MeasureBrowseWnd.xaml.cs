/*
 * Dialog that lets the user pick one measurement from a fixed tree and returns its key and its
 * display name. Window_Loaded builds the tree when the window loads and gives a string Tag only to
 * the selectable leaves; group nodes have headers but no Tag. OKBtn_Click reads the selected node
 * and rejects an empty selection or a group node. Otherwise it fills SelectedTag and SelectedName
 * and closes the window with a true dialog result, so callers should read those fields only after
 * ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenvaTec
{

    /// <summary>
    /// Логика взаимодействия для MeasureBrowseWnd.xaml
    /// </summary>
    public partial class MeasureBrowseWnd : Window
    {
        /// <summary>
        /// Both stay empty unless OK succeeds, and SelectedName is derived from SelectedTag.
        /// </summary>
        public string SelectedName="";
        public string SelectedTag="";

        public MeasureBrowseWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A top-level leaf; selecting it yields the tag Current.
            TreeViewItem tvitem = new TreeViewItem();
            tvitem.Header = "Ток";
            tvitem.Tag = "Current";
            MeasureList.Items.Add(tvitem);

            TreeViewItem tvitem1 = new TreeViewItem();
            tvitem1.Header = "Энергия...";
            // Two levels of untagged groups, so only the four innermost items under this branch
            // can be chosen.
            TreeViewItem tvitem11 = new TreeViewItem();
            tvitem11.Header = "Активная ...";
            TreeViewItem tvitem111 = new TreeViewItem();
            tvitem111.Header = "Потребленная";
            tvitem111.Tag = "EnergyAC";
            TreeViewItem tvitem112 = new TreeViewItem();
            tvitem112.Header = "Отданная";
            tvitem112.Tag = "EnergyAT";
            TreeViewItem tvitem12 = new TreeViewItem();
            tvitem12.Header = "Реактивная ...";
            TreeViewItem tvitem121 = new TreeViewItem();
            tvitem121.Header = "Потребленная";
            tvitem121.Tag = "EnergyRC";
            TreeViewItem tvitem122 = new TreeViewItem();
            tvitem122.Header = "Отданная";
            tvitem122.Tag = "EnergyRT";
            MeasureList.Items.Add(tvitem1);
            tvitem1.Items.Add(tvitem11);
            tvitem11.Items.Add(tvitem111);
            tvitem11.Items.Add(tvitem112);
            tvitem1.Items.Add(tvitem12);
            tvitem12.Items.Add(tvitem121);
            tvitem12.Items.Add(tvitem122);

            TreeViewItem tvitem2 = new TreeViewItem();
            tvitem2.Header = "Частота";
            tvitem2.Tag = "Frequency";
            MeasureList.Items.Add(tvitem2);

            TreeViewItem tvitem3 = new TreeViewItem();
            tvitem3.Header = "Мощность...";
            TreeViewItem tvitem31 = new TreeViewItem();
            tvitem31.Header = "Активная";
            tvitem31.Tag = "PowerAC";
            TreeViewItem tvitem32 = new TreeViewItem();
            tvitem32.Header = "Реактивная";
            tvitem32.Tag = "PowerRC";
            MeasureList.Items.Add(tvitem3);
            tvitem3.Items.Add(tvitem31);
            tvitem3.Items.Add(tvitem32);

            TreeViewItem tvitem4 = new TreeViewItem();
            tvitem4.Header = "Профиль нагрузки...";
            TreeViewItem tvitem41 = new TreeViewItem();
            tvitem41.Header = "Активной";
            tvitem41.Tag = "ProfileAC";
            TreeViewItem tvitem42 = new TreeViewItem();
            tvitem42.Header = "Реактивной";
            tvitem42.Tag = "ProfileRC";
            MeasureList.Items.Add(tvitem4);
            tvitem4.Items.Add(tvitem41);
            tvitem4.Items.Add(tvitem42);

            TreeViewItem tvitem5 = new TreeViewItem();
            tvitem5.Header = "Напряжение";
            tvitem5.Tag = "Voltage";
            MeasureList.Items.Add(tvitem5);
 
        }



        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both an empty selection and a selected group header give the same message and keep
            // the dialog open.
            if (MeasureList.SelectedItem == null)
            {
                MessageBox.Show("Значения не выбрано");
                return;
            }
            if (((TreeViewItem)MeasureList.SelectedItem).Tag == null)
            {
                MessageBox.Show("Значения не выбрано");
                return;
            }

            TreeViewItem selItem = (TreeViewItem)MeasureList.SelectedItem;
            SelectedTag = (string)selItem.Tag;
            // The tag is turned into its display name by the converter, called with null for the
            // target type, the parameter and the culture.
            TaskMeasureConverter tmc = new TaskMeasureConverter();
            SelectedName=(string)tmc.Convert(SelectedTag, null, null, null);
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            this.DialogResult = true;
        }
    }
}
