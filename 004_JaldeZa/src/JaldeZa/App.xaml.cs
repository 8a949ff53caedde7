using System.Windows;
using System.Windows.Markup;

namespace JaldeZa
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
    }
}
