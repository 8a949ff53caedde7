using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Dispatcher;

namespace SelteTor
{
    /// <summary>
    /// The Dispatcher's "About" window: name and version (the major and minor parts of the file version).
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
                textBlock1.Text = "Диспетчер АСКУЭ \"Мираж\" (Демо) " + fv.FileMajorPart + "." + fv.FileMinorPart;
            else
                textBlock1.Text = "Диспетчер АСКУЭ \"Мираж\" " + fv.FileMajorPart + "." + fv.FileMinorPart;
        }
    }
}
