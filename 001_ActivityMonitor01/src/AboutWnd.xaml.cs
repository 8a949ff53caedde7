/*
 * Fills the About window's text on load with the product title and the running assembly's file
 * version, marked as demo when MainWindow.DemoMode is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Reflection;

namespace ActivityMonitor01
{
	public partial class AboutWnd : Window
	{
		public AboutWnd()
		{
			this.InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location);
			// Only Major and Minor reach the text; the build part is read but never shown.
			Version ver = new Version(fileVersion.FileMajorPart, fileVersion.FileMinorPart,fileVersion.FileBuildPart);
			if (MainWindow.DemoMode)
				textBlock1.Text = "Монитор активности\nАСКУЭ \"Мираж\" (Демо) " + ver.Major+"."+ver.Minor;
			else
				textBlock1.Text = "Монитор активности\nАСКУЭ \"Мираж\" " + ver.Major+"."+ver.Minor;
		}
	}
}
