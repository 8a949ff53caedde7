/*
 * WPF application class whose constructor adds no setup beyond what Application itself provides.
 */
namespace Dispatcher {
    using System.Windows;
    
    
    public partial class App : Application {

        public App() {
        }
    }
}
