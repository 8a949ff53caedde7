/*
 * Dialog that edits a plan's name and comment: the caller fills PlanName and PlanComment, the
 * Loaded handler copies them into the boxes, and OK writes edits back and closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dispatcher.Dialogs
{
    /// <summary>
    /// PlanPropsDlg.xaml
    /// </summary>
    public partial class PlanPropsDlg : Window
    {
        public string PlanName;
        public string PlanComment;

        public PlanPropsDlg()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            NameEdt.Text = PlanName;
            CommentEdt.Text = PlanComment;
        }

        /// <summary>
        /// Closing any other way leaves both fields unchanged.
        /// </summary>
        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            PlanName = NameEdt.Text;
            PlanComment = CommentEdt.Text;
            DialogResult = true;
        }
    }
}
