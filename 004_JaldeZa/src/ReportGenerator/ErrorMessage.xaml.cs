/*
 * A window showing an error title, a message and error details. The caller sets the three public
 * fields before the window loads. button2_Click shows or hides the details row.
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
        public string TitleText;
        public string Message;
        public string Error;
        
        public ErrorMessage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fields set after the grid row has loaded are not shown, because they are copied only
        /// once here.
        /// </summary>
        private void RowDefinition_Loaded(object sender, RoutedEventArgs e)
        {
            Title = TitleText;
            textBlock1.Text = Message;
            textBox1.Text = Error;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // A row height of 0 means hidden. The click switches between 0 and 100 pixels and
            // changes the window height by the same 100, so the other rows keep their size.
            if (grid.RowDefinitions[1].ActualHeight == 0)
            {
                grid.RowDefinitions[1].Height = new GridLength(100, GridUnitType.Pixel);
                Height += 100;
            }
            else
            {
                grid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Pixel);
                Height -= 100;
            }
            
        }


    }
}
