/*
 * Edits a meter's additional parameters in a dialog window. Window_Loaded copies each value from
 * the Params field into its control, so the caller must assign Params before the window is shown.
 * OKButton_Click writes the controls back into the same Params object, parsing the numeric fields
 * in three groups: opening readings, closing readings, then current and precision. Only when every
 * group parses does it set DialogResult to true, which closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for CEAdditionalWnd.xaml
    /// </summary>
    public partial class CEAdditionalWnd : Window
    {
        public PropertiesWnd.CounterAdditionalParams Params;

        public CEAdditionalWnd()
        {
            InitializeComponent();
            
        }

        /// <summary>
        /// Numbers are shown with ToString in the current culture, so they are in the same format
        /// that double.Parse expects when OK is pressed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LastCheck.SelectedDate=Params.LastCheck;
            NextCheck.SelectedDate=Params.NextCheck;
            InSum.Text=Params.InSum.ToString();
            InT1.Text=Params.InT1.ToString();
            InT2.Text = Params.InT2.ToString();
            InT3.Text = Params.InT3.ToString();
            InT4.Text = Params.InT4.ToString();
            InT5.Text = Params.InT5.ToString();
            OutSum.Text=Params.OutSum.ToString();
            OutT1.Text = Params.OutT1.ToString();
            OutT2.Text = Params.OutT2.ToString();
            OutT3.Text = Params.OutT3.ToString();
            OutT4.Text = Params.OutT4.ToString();
            OutT5.Text = Params.OutT5.ToString();
            Current.Text=Params.Current.ToString();
            Precision.Text=Params.Precision.ToString();
            Plomb.Text=Params.Plomb.ToString();
            OtherPlomb.Text=Params.OtherPlomb.ToString();
            
            IKtr.Text=Params.IKtr.ToString();
            UKtr.Text=Params.UKtr.ToString();
            EKtr.Text=Params.EKtr.ToString();
        }



        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // A date picker left empty saves the current date and time rather than null.
            Params.LastCheck = LastCheck.SelectedDate ?? DateTime.Now;
            Params.NextCheck = NextCheck.SelectedDate ?? DateTime.Now;

            // Each group is parsed field by field straight into Params. If one value fails, the
            // earlier fields of that group and all earlier groups are already updated. For
            // example, if InSum parses but InT1 does not, Params.InSum keeps its new value. The
            // window stays open because the method returns before DialogResult is set.
            try
            {
                Params.InSum = double.Parse(InSum.Text);
                Params.InT1 = double.Parse(InT1.Text);
                Params.InT2 = double.Parse(InT2.Text);
                Params.InT3 = double.Parse(InT3.Text);
                Params.InT4 = double.Parse(InT4.Text);
                Params.InT5 = double.Parse(InT5.Text);

            }
            catch (Exception)
            {
                MessageBox.Show("Не верный формат при вводе показаний при вводе в эксплуатацию");
                return;
            }

            try
            {
                Params.OutSum = double.Parse(OutSum.Text);
                Params.OutT1 = double.Parse(OutT1.Text);
                Params.OutT2 = double.Parse(OutT2.Text);
                Params.OutT3 = double.Parse(OutT3.Text);
                Params.OutT4 = double.Parse(OutT4.Text);
                Params.OutT5 = double.Parse(OutT5.Text);

            }
            catch (Exception)
            {
                MessageBox.Show("Не верный формат  при вводе показаний при изъятии из эксплуатации");
                return;
            }
            try
            {
                Params.Current=double.Parse(Current.Text);
                Params.Precision=double.Parse(Precision.Text);

            }
            catch (Exception)
            {
                MessageBox.Show("Не верный формат при вводе Тока или класса точности");
                return;
            }

            // The seal and transformer fields are stored as raw text, so any input is accepted
            // here.
            Params.Plomb = Plomb.Text;
            Params.OtherPlomb = OtherPlomb.Text;
            Params.IKtr = IKtr.Text;
            Params.UKtr = UKtr.Text;
            Params.EKtr = EKtr.Text;

            // This line is reached only after all three parse groups succeed.
            DialogResult = true;
        }
    }
}
