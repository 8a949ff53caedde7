/*
 * Dialog for picking an address from the hierarchy of Group rows in category 1. On load it
 * restores the saved window geometry and builds a sorted tree of root groups, with deeper levels
 * filled by MainWindow.RefreshGroup. Each item's Tag is an object array holding the group id and
 * the parent item, which OK follows upward to build a comma-separated full address. Typing
 * searches headers incrementally, and F3 moves to a match under a later root item. Closing writes
 * the geometry back to the settings.
 */
namespace RenvaTec
{
	/// <summary>
	/// Логика взаимодействия для AddressBrowseWnd.xaml
	/// </summary>
	public partial class AddressBrowseWnd : System.Windows.Window
	{
		public MainWindow Main;
		/// <summary>
		/// Filled by OK: the full path text and the id of the chosen group.
		/// </summary>
		public string SelectedAddress="";
		public int SelectedId=0;
		/// <summary>
		/// Accumulated incremental-search text and the item it last selected; F3 uses the latter as
		/// its starting point.
		/// </summary>
		string SearchString="";
		System.Windows.Controls.TreeViewItem SearchTarget;
		
		/// <summary>
		/// Tick count of the last typed character, used to decide whether new input extends
		/// SearchString or starts it over.
		/// </summary>
		long LastKey=System.DateTime.Now.Ticks;
		
		public AddressBrowseWnd()
		{
			this.InitializeComponent();
			
			AddressTree.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Header",System.ComponentModel.ListSortDirection.Ascending));
		}
		
		void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			Left=RenvaTec.Properties.Settings.Default.ABWindowX;
			Top=RenvaTec.Properties.Settings.Default.ABWindowY;
			Height=RenvaTec.Properties.Settings.Default.ABWindowH;
			Width=RenvaTec.Properties.Settings.Default.ABWindowW;
			
		    // Parent is the SuperGroup_id linked to the group with Relation 0; a group with no
		    // such link has a null Parent and is a root.
		    System.Data.DataTable dt=Main.db.Query
		    (
		    	"SELECT \"id\", \"Name\", (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"Group_Group\".\"SubGroup_id\"=\"Group\".\"id\" AND \"Group_Group\".\"Relation\"=0) AS \"Parent\" FROM \"Group\" WHERE \"Category_id\"=1 ORDER BY \"Name\""
		    );
		    
		    for(int i=0;i<dt.Rows.Count;i++)
		    {
		        // A null Parent converts to "", which marks a root row.
		        if(dt.Rows[i]["Parent"].ToString()=="")
		        {
		            System.Windows.Controls.TreeViewItem newitem=new System.Windows.Controls.TreeViewItem();
		            newitem.Header=dt.Rows[i]["Name"];
		            // Tag layout that OK and the search depend on: [0] is the int group id and [1]
		            // is the parent TreeViewItem, null for a root.
		            object[] ok=new object[2];
		            ok[0]=int.Parse(dt.Rows[i]["id"].ToString());
		            ok[1]=null;
		            newitem.Tag=ok;
		            newitem.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Header",System.ComponentModel.ListSortDirection.Ascending));
		            
		            // Removing the row shifts later rows down, so i is set to -1 and the loop
		            // restarts at row 0 after the increment; the scan ends once a full pass finds
		            // no root left.
		            dt.Rows.RemoveAt(i);
		            i=-1;
		            
		            // RefreshGroup receives the table with this root already removed.
		            Main.RefreshGroup(newitem,(int)ok[0],dt);
		        
		            AddressTree.Items.Add(newitem);
		            }
		        }
		    AddressTree.Items.Refresh();
		}

		void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if(AddressTree.SelectedItem==null)
		    {
		        System.Windows.MessageBox.Show("Адрес не выбран");
		        return;
		    }
		    System.Windows.Controls.TreeViewItem curitem=(System.Windows.Controls.TreeViewItem)AddressTree.SelectedItem;
		    
		    SelectedAddress=curitem.Header.ToString();
		    SelectedId=(int)((object[])curitem.Tag)[0];
		    
		    // Follows Tag[1] up to the root, adding each ancestor's header in front; e.g. "House
		    // 5" under "Street" under "City" becomes "City, Street, House 5".
		    while((curitem=((object[])curitem.Tag)[1] as System.Windows.Controls.TreeViewItem)!=null)
		    {
		        SelectedAddress=curitem.Header.ToString()+", "+SelectedAddress;
		    }
		    this.DialogResult=true;
		}

		void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			RenvaTec.Properties.Settings.Default.ABWindowX=Left;
		    RenvaTec.Properties.Settings.Default.ABWindowY=Top;
		    RenvaTec.Properties.Settings.Default.ABWindowH=Height;
		    RenvaTec.Properties.Settings.Default.ABWindowW=Width;
		}
		/// <summary>
		/// Depth-first search that returns the first item, this one or any descendant, whose header
		/// contains the text (a case-sensitive match). Each child on the path to a match is
		/// expanded, and the caller expands the root.
		/// </summary>
		private System.Windows.Controls.TreeViewItem SearchItemName(System.Windows.Controls.TreeView GroupTree,System.Windows.Controls.TreeViewItem StartItem, string SearchString)
		{
		    if(StartItem.Header.ToString().Contains(SearchString))
		    {
		        return StartItem;
		    }
		    for(int i=0;i<StartItem.Items.Count;i++)
		    {
		        System.Windows.Controls.TreeViewItem FoundedItem=SearchItemName(GroupTree, (System.Windows.Controls.TreeViewItem)StartItem.Items[i], SearchString);
		        if(FoundedItem!=null)
		        {
			        ((System.Windows.Controls.TreeViewItem)StartItem.Items[i]).IsExpanded=true;
		            return FoundedItem;
		        }
		    }
		    return null;
		}

		void AddressTree_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
		{
			System.DateTime ti=System.DateTime.Now;
			
			// 20,000,000 ticks of 100 ns is 2 seconds; e.g. "a" then "b" within 2 s searches "ab",
			// while "c" after a 3 s pause searches "c" alone.
			if(ti.Ticks-LastKey>=20*1000*1000)
			{
				SearchString=e.Text;
			}
			else
			{
				SearchString+=e.Text;
			}
			
			if(AddressTree.Items.Count==0)
			{
				return;
			}
			
			// Root items are tried in turn, and the first root whose subtree contains a match
			// wins.
			for(int i=0;i<AddressTree.Items.Count;i++)
			{
				System.Windows.Controls.TreeViewItem Item=SearchItemName(AddressTree, (System.Windows.Controls.TreeViewItem)AddressTree.Items[i], SearchString);
				if(Item!=null)
			    {
			    	Item.IsSelected=true;
			    	Item.IsExpanded=true;
			        ((System.Windows.Controls.TreeViewItem)AddressTree.Items[i]).IsExpanded=true;
			        Item.BringIntoView();
			        SearchTarget=Item;
			        break;
			    }
			}
			
			// The timestamp is taken after the search, so the 2-second window counts from when the
			// last match finished.
			LastKey=System.DateTime.Now.Ticks;
		}

		void AddressTree_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
		    // Find-next: with no previous match the first hit is taken; otherwise hits are skipped
		    // until the previous target has been passed.
		    if(e.Key==System.Windows.Input.Key.F3)
		    {
		    	e.Handled=true;
		        bool FindNext=false;
		        
		        if(SearchTarget==null)
		        {
		        	FindNext=true;
		        }
		        
		        for(int i=0;i<AddressTree.Items.Count;i++)
		        {
		            // SearchItemName yields only the first match under each root, so F3 moves from
		            // one root's first match to the next root's; when no later root matches, the
		            // selection stays.
		            System.Windows.Controls.TreeViewItem Item=SearchItemName(AddressTree, (System.Windows.Controls.TreeViewItem)AddressTree.Items[i], SearchString);
		            if(Item!=null)
			        {
			            if(FindNext)
			            {
			            	Item.IsSelected=true;
			            	Item.IsExpanded=true;
			                ((System.Windows.Controls.TreeViewItem)AddressTree.Items[i]).IsExpanded=true;
			                Item.BringIntoView();
			                SearchTarget=Item;
			                break;
			            }
			        }

		       		// Checked after the selection step so the current target is not chosen again;
		       		// the match after it is.
		       		if(Item==SearchTarget)
				    {
				        FindNext=true;
				    }
			    }
		    }
		}

	}
}
