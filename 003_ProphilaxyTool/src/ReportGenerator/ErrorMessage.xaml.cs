/*
 * Error dialog. The caller fills TitleText, Message and Error before showing it, and they are
 * copied into the window once a grid row loads. button2 switches the second grid row between 0 and
 * 100 pixels tall and changes the window height by the same amount.
 */
using System.Windows;
using System.Windows.Controls;

namespace ReportGenerator
{
    /// <summary>
    /// Interaction logic for ErrorMessage.xaml
    /// </summary>
    public partial class ErrorMessage : Window
    {
        public ErrorMessage()
        {
            InitializeComponent();
        }

        public string TitleText;
        public string Message;
        public string Error;

        private void RowDefinition_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = TitleText;
            this.textBlock1.Text = Message;
            this.textBox1.Text = Error;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // An ActualHeight of zero means the row is collapsed, so the click expands it.
            // Otherwise the click collapses it.
            if (grid.RowDefinitions[1].ActualHeight == 0)
            {
                grid.RowDefinitions[1].Height = new GridLength(100, GridUnitType.Pixel);
                this.Height += 100;
            }
            else
            {
                grid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Pixel);
                this.Height -= 100;
            }
        }

    }
}
