/*
 * Dialog that asks for a category name. A caller sets db, WindowTitle and optionally NewName
 * before showing it. Window_Loaded copies these into the title and the text box. OK succeeds only
 * for a non-empty name that no Category row already has, and then returns the name in NewName.
 */
namespace RenvaTec
{
	/// <summary>
	/// Логика взаимодействия для CategoryNameWnd.xaml
	/// </summary>
	public partial class CategoryNameWnd : System.Windows.Window
	{
		public ReportGenerator.PGDB db;
		public string WindowTitle = "";
		public string NewName = "";
		public CategoryNameWnd()
		{
			this.InitializeComponent();
		}

		void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if(CategoryName.Text=="")
			{
				System.Windows.MessageBox.Show("Имя категория не может быть пустым","Ошибка");
				return;
			}
			
			// Doubling single quotes keeps the typed name inside one SQL string literal; a null
			// result counts as no duplicate.
			System.Data.DataTable dt=db.Query("SELECT * FROM \"Category\" WHERE \"Name\"='"+CategoryName.Text.Replace("'","''")+"'");
			if(dt!=null&&dt.Rows.Count!=0)
			{
				System.Windows.MessageBox.Show("Категория с таким именем уже существует","Ошибка");
				return;
			}
			
			NewName=CategoryName.Text;
			// Setting DialogResult closes a window opened with ShowDialog and makes that call
			// return true.
			this.DialogResult=true;
		}

		void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			Title=WindowTitle;
		    CategoryName.Text=NewName;
		}
	}
}
