/*
 * Dialog for picking a consumer. On load it builds a tree of category-2 groups. Selecting a group
 * queries the consumers linked to it into ConsumerList, and OK copies the chosen row's name and id
 * into public fields before closing with DialogResult true. Main must be assigned before the
 * window loads, because loading and group selection query through Main.db and tree building calls
 * Main.RefreshGroup. The tree and the list each have type-ahead search that accumulates keystrokes
 * typed within two seconds of each other, with F3 moving on to a later match. Window position and
 * size are read from application settings on load and written back on closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.ComponentModel;
using System.Linq;
using System.Data;

namespace RenvaTec {
	public partial class ConsumerBrowseWnd : Window
	{
		public MainWindow Main;
		/// <summary>
		/// Stay 0 and empty until OK succeeds, so the caller should read them only after a true
		/// dialog result.
		/// </summary>
		public int SelectedId = 0;
		public string SelectedConsumer = "";

		private string SearchString1 = "";
		/// <summary>
		/// Tick stamps of the last keystroke in each search. They start at construction time, so a
		/// key pressed within two seconds of opening still appends to the empty string.
		/// </summary>
		private long LastKey1 = DateTime.Now.Ticks;
		private string SearchString2 = "";
		private long LastKey2 = DateTime.Now.Ticks;
		public ConsumerBrowseWnd()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// The column currently sorted and its arrow adorner. Both are set together, so a non-null
		/// column always has an adorner to remove.
		/// </summary>
		GridViewColumnHeader _CurSortCol = null;
		SortAdorner _CurAdorner = null;
		private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader columnHeader = sender as GridViewColumnHeader;
			string sortBy = columnHeader.Tag as string;
			if (_CurSortCol != null) {
				AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
				ConsumerList.Items.SortDescriptions.Clear();
			}

			ListSortDirection newDir = ListSortDirection.Ascending;
			// Only a second click on the same column that is currently ascending gives descending.
			// Any other click, including a click on a new column, sorts ascending.
			if (_CurSortCol == columnHeader && _CurAdorner.Direction == newDir) {
				newDir = ListSortDirection.Descending;
			}

			_CurSortCol = columnHeader;
			_CurAdorner = new SortAdorner(_CurSortCol, newDir);
			AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
			ConsumerList.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
		}

		/// <summary>
		/// The last match found by each type-ahead search, and the point after which F3 looks for
		/// the next match.
		/// </summary>
		TreeViewItem SearchTarget1 = null;
		DataRowView SearchTarget2 = null;
 
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Left = Properties.Settings.Default.ConsWindowX;
			Top = Properties.Settings.Default.ConsWindowY;
			Height = Properties.Settings.Default.ConsWindowH;
			Width = Properties.Settings.Default.ConsWindowW;

			// Parent is the SuperGroup_id of the Relation 0 link, or empty for a top-level group.
			DataTable Dt = Main.db.Query("SELECT \"id\", \"Name\", (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"Group_Group\".\"SubGroup_id\"=\"Group\".\"id\" AND \"Group_Group\".\"Relation\"=0) AS \"Parent\" FROM \"Group\" WHERE \"Category_id\"=2 ORDER BY \"Name\"");
			for (int i = 0; i < Dt.Rows.Count; i++) {
				// Each root group becomes a tree item whose Tag is an object array holding the int
				// id at index 0. The selection handler relies on that layout.
				if (Dt.Rows[i]["Parent"].ToString() == "") {
					TreeViewItem item = new TreeViewItem();
					item.Header = Dt.Rows[i]["Name"];
					object[] t = new  object[2];
					t[0] = Int32.Parse(Dt.Rows[i]["id"].ToString());
					t[1] = null;
					item.Tag = t;
					// The root's row is removed, and i is reset so the scan restarts from row 0 on
					// the changed table. This finds every root even if RefreshGroup also removes
					// rows.
					Dt.Rows.RemoveAt(i);
					i = -1;
					Main.RefreshGroup(item, (int)t[0], Dt);
					GroupTree.Items.Add(item);
				}
			}

			GroupTree.Items.Refresh();
		}

		private void GroupTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{

			TreeViewItem item = (TreeViewItem)GroupTree.SelectedItem;
			if (item == null)
				return;
			
			// The query walks up to five levels of Relation 0 parents from each consumer's
			// Address_id group. It joins the names from the topmost ancestor down to the address
			// group itself, separated by ", ". PostgreSQL's ARRAY_TO_STRING drops null levels.
			// Consumers are those whose Element of Type 0 is linked to the selected group through
			// Group_Element.
			int CurGroupId = (int)((Object[])item.Tag)[0];
			ConsumerList.DataContext = Main.db.Query("select \"id\",\"Name\",(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t(\r\n\tselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t\"Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"Address_id\"\r\n\t\t\t\t) as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", \"Account\", \"Contact\", \"Phone\", \"mail\", \"fax\" from \"Consumer\" where \"id\" in(select \"Object_id\" from \"Element\" WHERE \"Type\"=0 AND \"id\" in (select \"Element_id\" from \"Group_Element\" WHERE \"Group_id\"="+CurGroupId+"))");
		}

		private void OKBtn_Click(object sender, RoutedEventArgs e)
		{
			if (ConsumerList.SelectedItem == null) {
				MessageBox.Show("Потребитель не выбран");
				return;
			}
			DataRow row = ((DataRowView)ConsumerList.SelectedItem).Row;
			SelectedConsumer = row["Name"].ToString();
			SelectedId = Int32.Parse(row["id"].ToString());

			DialogResult = true;
		}

		/// <summary>
		/// Depth-first pre-order search for the first item whose header contains SearchString,
		/// which is case-sensitive. Each child on the path to a match is expanded on the way back,
		/// so the match becomes visible.
		/// </summary>
		private TreeViewItem SearchItemName(TreeView GroupTree, TreeViewItem StartItem, String SearchString)
		{
			if (StartItem.Header.ToString().Contains(SearchString))
				return StartItem;
			for (int i = 0; i < StartItem.Items.Count; i++) {
				TreeViewItem item = SearchItemName(GroupTree, (TreeViewItem)StartItem.Items[i], SearchString);
				if (item != null) {
					((TreeViewItem)StartItem.Items[i]).IsExpanded = true;
					return item;
				}
			}
			return null;
		}

		private void GroupTree_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// 20000000 ticks is two seconds. A pause of at least that long starts a new search
			// string, while faster typing appends. For example, "A" then "b" within two seconds
			// searches for "Ab".
			if ((DateTime.Now.Ticks - LastKey1) >= 20000000) {
				SearchString1 = e.Text;
			} else {
				SearchString1 += e.Text;
			}
			if (GroupTree.Items.Count == 0)
				return;
			// Each root is searched in turn, and the first match overall is selected, expanded and
			// remembered for F3.
			for (int i = 0; i < GroupTree.Items.Count; i++) {
				TreeViewItem item = SearchItemName(GroupTree, (TreeViewItem)GroupTree.Items[i], SearchString1);
				if (item != null) {
					item.IsSelected = true;
					item.IsExpanded = true;
					((TreeViewItem)GroupTree.Items[i]).IsExpanded = true;
					item.BringIntoView();
					SearchTarget1 = item;
					break;
				}
			}
			LastKey1 = DateTime.Now.Ticks;
		}

		private void GroupTree_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F3) {
				e.Handled = true;
				// With no previous match, the first hit is taken. Otherwise hits are skipped until
				// the root whose first match equals SearchTarget1. Since SearchItemName returns
				// only one match per root, F3 goes to the first match under a later root. If no
				// later root has a match, nothing changes.
				bool SearchFrom = false;
				if (SearchTarget1 == null)
					SearchFrom = true;
				for (int i = 0; i < GroupTree.Items.Count; i++) {
					TreeViewItem item = SearchItemName(GroupTree, (TreeViewItem)GroupTree.Items[i], SearchString1);
					if (item != null) {
						if (SearchFrom) {
							item.IsSelected = true;
							item.IsExpanded = true;
							((TreeViewItem)GroupTree.Items[i]).IsExpanded = true;
							item.BringIntoView();
							SearchTarget1 = item;
							return;
						}
					}
					if (item == SearchTarget1)
						SearchFrom = true;
				}
			}
		}

		private void ConsumerList_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if ((DateTime.Now.Ticks - LastKey2) >= 20000000) {
				SearchString2 = e.Text;
			} else {
				SearchString2 += e.Text;
			}
			// Rows are scanned in their current display order, so the sort applied from the
			// headers decides which match comes first.
			for (int i = 0; i < ConsumerList.Items.Count; i++) {
				DataRowView row = (DataRowView)ConsumerList.Items[i];
				if (row["Name"].ToString().Contains(SearchString2)) {
					ConsumerList.SelectedItem = ConsumerList.Items[i];
					ConsumerList.ScrollIntoView(ConsumerList.Items[i]);
					SearchTarget2 = row;
					break;
				}
			}
			LastKey2 = DateTime.Now.Ticks;
		}

		private void ConsumerList_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F3) {
				e.Handled = true;
				// F3 selects the next row after SearchTarget2 whose Name contains the search
				// string. It does not wrap, so past the last match nothing is selected.
				bool SearchFrom = false;
				if (SearchTarget2 == null)
					SearchFrom = true;
				for (int i = 0; i < ConsumerList.Items.Count; i++) {
					DataRowView row = (DataRowView)ConsumerList.Items[i];
					if (SearchFrom && row["Name"].ToString().Contains(SearchString2)) {
						ConsumerList.SelectedItem = ConsumerList.Items[i];
						ConsumerList.ScrollIntoView(ConsumerList.Items[i]);
						SearchTarget2 = row;
						return;
					}
					if (row == SearchTarget2)
						SearchFrom = true;
				}
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Properties.Settings.Default.ConsWindowX = Left;
			Properties.Settings.Default.ConsWindowY = Top;
			Properties.Settings.Default.ConsWindowH = Height;
			Properties.Settings.Default.ConsWindowW = Width;
		}
	}
}
