/*
 * Shows an error dialog whose title, message and error detail come from the three public fields.
 * These fields must be set before the window loads, because RowDefinition_Loaded copies them into
 * the controls only once. A button shows or hides a 100-pixel detail row and changes the window
 * height by the same 100 pixels, so the other rows keep their size.
 */
using System.Windows;
using System.Windows.Controls;
using Npgsql;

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
            Title = TitleText;
            textBlock1.Text = Message;
            textBox1.Text = Error;            
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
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
