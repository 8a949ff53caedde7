/*
 * Shows the program title with the major and minor parts of the running assembly's file version,
 * adding a demo tag when MainWindow.DemoMode is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SelteTor
{
    using System.Diagnostics;
    using System.Reflection;
    
    
    /// <summary>
    /// AboutWnd
    /// </summary>
    public partial class AboutWnd : System.Windows.Window
    {
        
        public AboutWnd()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // The version comes from the assembly file's version resource rather than the assembly
            // version, and only its major and minor parts reach the text; the build part is read
            // but never displayed.
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(asm.Location);
            Version v = new Version(fv.FileMajorPart, fv.FileMinorPart, fv.FileBuildPart);
            
            if (MainWindow.DemoMode)
            {
                textBlock1.Text = "Монитор сервисного инженера\n АСКУЭ \"Мираж\" (Демо) " + v.Major + "." + v.Minor;
            }
            else
            {
                textBlock1.Text = "Монитор сервисного инженера\n АСКУЭ \"Мираж\" " + v.Major + "." + v.Minor;
            }
        }
    }
}
