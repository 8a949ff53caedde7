/*
 * Shows an error dialog whose title, message and detail text are set in public fields before it
 * opens and copied into controls on load. A button shows or hides the detail row.
 */
using System.Windows;
using System.Windows.Controls;

namespace ReportGenerator
{
    /// <summary>
    /// Логика взаимодействия для ErrorMessage.xaml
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

        private void RowDefinition_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = TitleText;
            textBlock1.Text = Message;
            textBox1.Text = Error;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // Row 1 toggles between 0 and 100 pixels, and the window grows or shrinks by the same
            // 100 so the other rows keep their size.
            if (grid.RowDefinitions[1].ActualHeight == 0)
            {
                this.grid.RowDefinitions[1].Height = new GridLength(100, GridUnitType.Pixel);
                this.Height += 100;
            }
            else
            {
                this.grid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Pixel);
                this.Height -= 100;
            }
        }
    }
}
