/*
 * About window that, once loaded, fills textBlock1 with the product title and the version of the
 * running assembly, adding a demo label when MainWindow.DemoMode is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Reflection;
using System.Diagnostics;

namespace JaldeZa
{
    /// <summary>
    /// Логика взаимодействия для AboutWnd.xaml
    /// </summary>
    public partial class AboutWnd : Window {
        public AboutWnd() {
            InitializeComponent();
        }

        // Задать версию
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
            // The version comes from the file version on disk, not the assembly version, and only
            // major and minor are shown; file version 2.5.131 displays as "2.5".
            Version ver = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
            if (MainWindow.DemoMode)
                textBlock1.Text = "Администрирование\nАСКУЭ \"Мираж\" (Демо) " + ver.Major + "." + ver.Minor;
            else
                textBlock1.Text = "Администрирование\nАСКУЭ \"Мираж\" " + ver.Major + "." + ver.Minor;
        }
    }
}
