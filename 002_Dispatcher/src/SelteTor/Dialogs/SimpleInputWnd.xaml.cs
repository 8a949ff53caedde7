/*
 * One-line input dialog. The caller sets WindowName, ParamName and Text before showing it, the
 * Loaded handler puts them into the title, label and box, and OK copies the edited box back into
 * Text, so cancelling keeps the old Text.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelteTor.Dialogs
{
    /// <summary>
    /// SimpleInputWnd.xaml
    /// </summary>
    public partial class SimpleInputWnd : Window
    {
        public string WindowName = "Введите чо-нибудь";
        public string ParamName = "Строка:";
        public string Text = "Было";

        public SimpleInputWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title  = WindowName;
            InputLabel.Content = ParamName;
            InputText.Text = Text;
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            Text = InputText.Text;
            DialogResult = true;
        }
    }
}
