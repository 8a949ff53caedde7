using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace RenvaTec
{
    /// <summary>
    /// Окно "О программе": название и версия (старшая и младшая части версии файла).
    /// </summary>
    public partial class AboutWnd : Window
    {
        public AboutWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            if (MainWindow.DemoMode)
                textBlock1.Text = "Монитор АСКУЭ \"Мираж\" (Демо) " + fv.FileMajorPart + "." + fv.FileMinorPart;
            else
                textBlock1.Text = "Монитор АСКУЭ \"Мираж\" " + fv.FileMajorPart + "." + fv.FileMinorPart;
        }
    }
}
