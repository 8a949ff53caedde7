/*
 * On load, fills the about dialog's text with the product title and the major.minor part of this
 * executable's file version, adding a demo marker when MainWindow.DemoMode is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;

namespace SEATrayIcon
{
    /// <summary>
    /// Логика взаимодействия для AboutWnd.xaml
    /// </summary>
    public partial class AboutWnd : Window
    {
        public AboutWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fileVerInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            // The build part is stored but not printed; e.g. file version 2.1.5 shows as "2.1".
            Version v = new Version(fileVerInfo.FileMajorPart, fileVerInfo.FileMinorPart, fileVerInfo.FileBuildPart);
            if (MainWindow.DemoMode)
                textBlock1.Text = "Сервер АСКУЭ \"Мираж\" (Демо) " + v.Major + "." + v.Minor;
            else
                textBlock1.Text = "Сервер АСКУЭ \"Мираж\" " + v.Major + "." + v.Minor;
        }
    }
}
