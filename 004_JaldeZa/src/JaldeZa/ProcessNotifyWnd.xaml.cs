using System.Windows;
using System.Windows.Controls;

namespace JaldeZa
{
    /// <summary>
    /// Interaction logic for ProcessNotifyWnd.xaml
    /// </summary>
    public partial class ProcessNotifyWnd : Window
    {
        /// <summary>
        /// The notice text is set through the named Message element; the window has no close logic
        /// of its own.
        /// </summary>
        public ProcessNotifyWnd()
        {
            InitializeComponent();
        }
    }
}
