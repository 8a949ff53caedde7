/*
 * Window with no code of its own beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelteTor
{
    public partial class ProcessNotifyWnd : Window
    {
        public ProcessNotifyWnd()
        {
            this.InitializeComponent();
        }
    }
}
