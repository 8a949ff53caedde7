/*
 * Prompts for one line of text: the caller sets WindowName, ParamName and Text before ShowDialog,
 * and reads Text back only after a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelteTor.Dialogs
{
    /// <summary>
    /// SimpleInputWnd
    /// </summary>
    public partial class SimpleInputWnd : System.Windows.Window
    {
        public string WindowName = "Введите чо-нибудь";
        public string ParamName = "Строка:";
        public string Text = "Было";
        
        public SimpleInputWnd()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = WindowName;
            InputLabel.Content = ParamName;
            // Fields are copied to controls on load, so changes made after the window loads are
            // not shown.
            InputText.Text = Text;
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // Text changes only on OK; closing another way leaves the caller's value as it was.
            Text=InputText.Text;
            this.DialogResult = true;
        }
    }
}
