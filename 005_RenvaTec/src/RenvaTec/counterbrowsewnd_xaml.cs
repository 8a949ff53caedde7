/*
 * Dialog for picking a metering point from a list. On load the list's DataContext is set to one
 * query row per AccountPoint, giving its counter serial, model and state, its consumer, its
 * controller serial and its full address. Clicking a column header sorts by that header's Tag,
 * with an arrow adorner showing the direction. Typed text searches serial numbers incrementally,
 * and F3 moves to the next match. OK returns the chosen row's serial and id.
 */
namespace RenvaTec
{
	/// <summary>
	/// Логика взаимодействия для CounterBrowseWnd.xaml
	/// </summary>
	public partial class CounterBrowseWnd : System.Windows.Window
	{
		public MainWindow Main;
		public string SelectedSerial="";
		public int SelectedId=0;
		string SearchString="";
		/// <summary>
		/// Row selected by the last search; F3 looks for matches after it.
		/// </summary>
		System.Data.DataRowView SearchTarget;
		/// <summary>
		/// Adorner and header of the column currently sorted; both stay null until the first header
		/// click.
		/// </summary>
		SortAdorner _CurAdorner;
		System.Windows.Controls.GridViewColumnHeader _CurSortCol;
		/// <summary>
		/// Tick count of the last typed character, compared with the next one to decide whether the
		/// search text is extended or restarted.
		/// </summary>
		long LastKey=System.DateTime.Now.Ticks;
		
		public CounterBrowseWnd()
		{
			this.InitializeComponent();
		}
		
		void GridViewColumnHeader_Click(object sender, System.Windows.RoutedEventArgs e)
		{
	        System.Windows.Controls.GridViewColumnHeader column=sender as System.Windows.Controls.GridViewColumnHeader;
		    // The header's Tag holds the field name to sort by.
		    string sortBy=column.Tag as string;
		    
		    if (_CurSortCol != null)
		    {
            	// The old arrow and sort are removed first so that only one column is sorted at a
            	// time.
            	System.Windows.Documents.AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
            	CountersList.Items.SortDescriptions.Clear();
        	}
	        
			System.ComponentModel.ListSortDirection newDir=System.ComponentModel.ListSortDirection.Ascending;
        	// Clicking the sorted column while it is ascending switches to descending; any other
        	// click sorts ascending. For example, A gives ascending, A again descending, A a third
        	// time ascending, and B ascending.
        	if (_CurSortCol == column && _CurAdorner.Direction == newDir)
        	{
            	newDir = System.ComponentModel.ListSortDirection.Descending;
        	}
        
        	_CurSortCol = column;
        	_CurAdorner = new SortAdorner(_CurSortCol, newDir);
        	System.Windows.Documents.AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
        
        	CountersList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(sortBy, newDir));
		}
		
		void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			// The query builds Address by following Relation-0 SuperGroup links up to four levels
			// above the point's Address_id group. It joins the names from the farthest ancestor
			// down to the address group with ", ". ARRAY_TO_STRING drops NULL elements, so a
			// shallower address simply has fewer parts.
			CountersList.DataContext=
			    Main.db.Query("select  \"Comment\", (select \"State\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"State\", \"AccountPoint\".\"id\",\r\n"+
				"		(select \"Name\" from \"Consumer\" where \"Consumer\".\"id\"=\"AccountPoint\".\"Consumer_id\") as \"Consumer\","+
				"(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n"+
				"(\r\n"+
				"select \r\n"+
				"		(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n"+
				"		\"Name3\",\r\n"+
				"		\"Name2\",\r\n"+
				"		\"Name1\",\r\n"+
				"		\"Name0\"\r\n"+
				"	from\r\n"+
				"	(\r\n"+
				"	select \r\n"+
				"		(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n"+
				"		\"Name2\",\r\n"+
				"		\"Name1\",\r\n"+
				"		\"Name0\",\r\n"+
				"		(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n"+
				"	from\r\n"+
				"		(\r\n"+
				"		select \r\n"+
				"			(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n"+
				"			\"Name1\",\r\n"+
				"			\"Name0\",\r\n"+
				"			(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n"+
				"		from\r\n"+
				"			(\r\n"+
				"			select\r\n"+
				"				(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n"+
				"				\"Name0\",\r\n"+
				"				(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n"+
				"			from\r\n"+
				"				(\r\n"+
				"				select\r\n"+
				"					\"Name\" as \"Name0\",\r\n"+
				"					(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n"+
				"				from\r\n"+
				"					\"Group\"\r\n"+
				"				where\r\n"+
				"					\"id\"= \"AccountPoint\".\"Address_id\"\r\n"+
				"				) as \"LQ0\"\r\n"+
				"			) as \"LQ2\"\r\n"+
				"		) as \"LQ3\"\r\n"+
				"	) as \"LQ4\"\r\n"+
				") as \"LQ5\"\r\n"+
				") as \"Address\", (select \"Serial\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Serial\",\r\n"+
				"		(select \"Model\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Model\",\r\n"+
				"		(select \"Serial\" from \"Controller\" where \"AccountPoint\".\"Controller_id\"=\"Controller\".\"id\") as \"Controller\"\r\n"+
				"	from \"AccountPoint\"");
		}

		void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
		    if(CountersList.SelectedItem==null)
		    {
		        System.Windows.MessageBox.Show("Счетчик не выбран");
		        return;
		    }
		    // The list rows are DataRowViews over the loaded table, so the underlying DataRow
		    // gives the id and serial.
		    System.Data.DataRow row=((System.Data.DataRowView)CountersList.SelectedItem).Row;
		    SelectedSerial=row["Serial"].ToString();
		    SelectedId=int.Parse(row["id"].ToString());
		    this.DialogResult=true;
		}

		void CountersList_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
		{
			System.DateTime ti=System.DateTime.Now;
			
			// 20,000,000 ticks is 2 seconds: characters typed within that interval extend
			// SearchString, and a longer pause starts it over.
			if(ti.Ticks-LastKey>=20*1000*1000)
			{
				SearchString=e.Text;
			}
			else
			{
				SearchString+=e.Text;
			}
			
		    // Rows are scanned in the list's current order, which follows any column sort, and the
		    // first serial containing the text is selected.
		    for(int i=0;i<CountersList.Items.Count;i++)
		    {
		    	System.Data.DataRowView Item=(System.Data.DataRowView)CountersList.Items[i];
		        
		    	if(Item["Serial"].ToString().Contains(SearchString))
		        {
		            CountersList.SelectedItem=CountersList.Items[i];
		            CountersList.ScrollIntoView(CountersList.Items[i]);
		            SearchTarget=Item;
		            break;
		        }
		    }
		    // Updated after the scan, so the 2-second window counts from the end of this search.
		    LastKey=System.DateTime.Now.Ticks;
		}

		void CountersList_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
		    // Find-next: with no previous match the first matching row is taken; otherwise rows
		    // are skipped until the previous target has gone by.
		    if(e.Key==System.Windows.Input.Key.F3)
		    {
		    	e.Handled=true;
		        bool FindNext=false;
		        
		        if(SearchTarget==null)
		        {
		        	FindNext=true;
		        }
		        
				for(int i=0;i<CountersList.Items.Count;i++)
				{
					System.Data.DataRowView Item=(System.Data.DataRowView)CountersList.Items[i];
					// FindNext turns true only after the target row has been checked, so the next
					// matching row below it is chosen; with no match further down, the selection
					// stays.
					if(FindNext&&Item["Serial"].ToString().Contains(SearchString))
			        {
			            CountersList.SelectedItem=CountersList.Items[i];
			            CountersList.ScrollIntoView(CountersList.Items[i]);
			            SearchTarget=Item;
			            break;
			        }

		       		if(Item==SearchTarget)
				    {
				        FindNext=true;
				    }
			    }
		    }
		}

		void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			
		}

	}
}
