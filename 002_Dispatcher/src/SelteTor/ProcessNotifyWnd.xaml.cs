/*
 * Window with no behavior of its own beyond loading its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelteTor
{
    /// <summary>
    /// ProcessNotifyWnd.xaml
    /// </summary>
    public partial class ProcessNotifyWnd : Window
    {
        public ProcessNotifyWnd()
        {
            InitializeComponent();
        }
    }
}
