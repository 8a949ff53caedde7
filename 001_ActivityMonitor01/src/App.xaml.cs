using System.Windows;

namespace ActivityMonitor01
{
	/// <summary>
	/// Логика взаимодействия для App.xaml
	/// </summary>
	public partial class App : Application
	{
	}
}
