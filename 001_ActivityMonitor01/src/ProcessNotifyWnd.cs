/*
 * A WPF window whose constructor only loads its markup-defined content.
 */
using System.Windows;

namespace ActivityMonitor01
{
    public partial class ProcessNotifyWnd : Window
    {
        public ProcessNotifyWnd()
        {
            // Named controls exist only after this call.
            InitializeComponent();
        }
    }
}
