/*
 * Code-behind for a WPF window whose constructor only loads its XAML-defined layout; it holds no
 * logic or state of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JaldeZa
{
    /// <summary>
    /// Interaction logic for ProcessNotifyWnd.xaml
    /// </summary>
    public partial class ProcessNotifyWnd : Window
    {
        public ProcessNotifyWnd()
        {
            InitializeComponent();
        }
    }
}
