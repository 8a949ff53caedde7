/*
 * Dialog for choosing a date range. The caller sets Start and Stop before showing it,
 * Window_Loaded puts them into the pickers, and OK writes the chosen dates and checkbox back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace NorroNor
{
    /// <summary>
    /// Interaction logic for PeriodWnd.xaml
    /// </summary>
    public partial class PeriodWnd : Window
    {
        public PeriodWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            datePicker1.SelectedDate = Start;
            datePicker2.SelectedDate = Stop;
        }

        /// <summary>
        /// Must be set before the window loads. Read them back after ShowDialog returns true.
        /// </summary>
        public DateTime Start;
        public DateTime Stop;
        public bool ForAll;

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // If no date is selected, the picker's displayed date is used instead.
            Start = datePicker1.SelectedDate ?? datePicker1.DisplayDate;
            Stop = datePicker2.SelectedDate ?? datePicker2.DisplayDate;
            ForAll = checkBox1.IsChecked ?? false;
            this.DialogResult = true;
        }
    }
}
