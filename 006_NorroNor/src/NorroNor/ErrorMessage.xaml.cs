/*
 * Shows an error dialog: the caller sets the three public fields before showing it, the loaded
 * handler copies them into the title, message and detail box, and a button opens or closes the
 * detail row.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorroNor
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
            Title = TitleText;
            textBlock1.Text = Message;
            textBox1.Text = Error;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // A collapsed detail row opens to 100 pixels and the window grows by 100; an open one
            // collapses and the window shrinks by the same amount.
            if (grid.RowDefinitions[1].ActualHeight == 0.0)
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
