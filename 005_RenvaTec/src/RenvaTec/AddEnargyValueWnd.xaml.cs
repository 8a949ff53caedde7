/*
 * Dialog that edits one reading: a sum, five numbered values and a timestamp. The caller sets the
 * public fields before showing it, Window_Loaded copies them into the controls, and OKBtn_Click
 * parses them back, closing with a true result only if every field parses.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for AddEnargyValueWnd.xaml
    /// </summary>
    public partial class AddEnargyValueWnd : Window
    {
        /// <summary>
        /// ValueName and CounterSerial only feed the labels and are never written back.
        /// </summary>
        public string ValueName = "";
        public string CounterSerial = "";

        public float Sum = 0;
        public float T1 = 0;
        public float T2 = 0;
        public float T3 = 0;
        public float T4 = 0;
        public float T5 = 0;
        /// <summary>
        /// Set only by OKBtn_Click, so it is meaningful only after the dialog returned true.
        /// </summary>
        public DateTime Time;

        public AddEnargyValueWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ValueNameLabel.Content = "Значение: " + ValueName;
            CounterSerialLabel.Content = "Счетчик: " + CounterSerial;

            SumEdt.Text = Sum.ToString();
            T1Edt.Text = T1.ToString();
            T2Edt.Text = T2.ToString();
            T3Edt.Text = T3.ToString();
            T4Edt.Text = T4.ToString();
            T5Edt.Text = T5.ToString();

            // The incoming Time is ignored; the picker always starts at the current moment.
            TimeEdt.Value = DateTime.Now;
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parsing uses the current culture, and a failure leaves earlier fields already
                // overwritten.
                Sum = float.Parse(SumEdt.Text);
                T1 = float.Parse(T1Edt.Text);
                T2 = float.Parse(T2Edt.Text);
                T3 = float.Parse(T3Edt.Text);
                T4 = float.Parse(T4Edt.Text);
                T5 = float.Parse(T5Edt.Text);
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка в формате входных данных", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            try
            {
                // An empty picker falls back to the current time.
                Time = TimeEdt.Value ?? DateTime.Now;
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка в формате дате/времени", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Setting DialogResult closes a modal dialog.
            DialogResult = true;
        }
    }
}
