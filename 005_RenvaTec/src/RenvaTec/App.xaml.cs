using System.Windows;

namespace RenvaTec {
	public partial class App : System.Windows.Application {
	}

}
