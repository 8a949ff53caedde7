/*
 * Searches the database for counters, controllers, consumers or groups whose text fields contain
 * the typed string, and lets a double-click jump to the chosen object in the main window.
 * ObjectType picks which of four result lists is visible and reruns the search. Each text change
 * builds a PostgreSQL query for the selected kind and binds the resulting table to its list.
 * Double-clicks open the matching pane of Main and select the row with the same id; for groups
 * they select the node in a category tree window, creating one if none is open. Main must be set
 * before use, and closing clears Main.SearchWin and saves the window geometry.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AvalonDock;

namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for SearchWnd.xaml
    /// </summary>
    public partial class SearchWnd : Window
    {
        /// <summary>
        /// Owner window. It supplies db, the panes to navigate to, and the SearchWin reference
        /// cleared on close.
        /// </summary>
        public MainWindow Main; 

        public SearchWnd()
        {
            InitializeComponent();
        }

        private void ObjectType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Indexes 0–3 are counters, controllers, consumers and groups, the same order
            // SearchText_TextChanged switches on. Exactly one list stays visible, and the search
            // is rerun so that list shows results for the current text. Any other index leaves the
            // lists unchanged.
            switch (ObjectType.SelectedIndex)
            {
                case 0:
                    CountersList.Visibility = Visibility.Visible;
                    ControllersList.Visibility = Visibility.Hidden;
                    ConsumersList.Visibility = Visibility.Hidden;
                    GroupsList.Visibility = Visibility.Hidden;
                    SearchText_TextChanged(null, null);
                    break;
                case 1:
                    CountersList.Visibility = Visibility.Hidden;
                    ControllersList.Visibility = Visibility.Visible;
                    ConsumersList.Visibility = Visibility.Hidden;
                    GroupsList.Visibility = Visibility.Hidden;
                    SearchText_TextChanged(null, null);
                    break;
                case 2:
                    CountersList.Visibility = Visibility.Hidden;
                    ControllersList.Visibility = Visibility.Hidden;
                    ConsumersList.Visibility = Visibility.Visible;
                    GroupsList.Visibility = Visibility.Hidden;
                    SearchText_TextChanged(null, null);
                    break;
                case 3:
                    CountersList.Visibility = Visibility.Hidden;
                    ControllersList.Visibility = Visibility.Hidden;
                    ConsumersList.Visibility = Visibility.Hidden;
                    GroupsList.Visibility = Visibility.Visible;
                    SearchText_TextChanged(null, null);
                    break;
            }
        }

        private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty text returns without clearing, so the lists keep their last results.
            if (SearchText.Text == "")
            {
                return;
            }
            // Inside PostgreSQL E'...' literals a backslash is an escape character, so backslashes
            // are doubled. Single quotes are doubled to stay inside the literal. The text is then
            // wrapped in % on both sides, giving a substring match.
            string text = SearchText.Text.Replace("\\", "\\\\").Replace("'", "''");
            
            switch (ObjectType.SelectedIndex)
            {
                case 0:
                    // Each AccountPoint row gets its counter's State, Serial and Model, its
                    // consumer name and its controller serial. Address is built by climbing the
                    // group hierarchy: Name0 is the group at Address_id, and each level finds its
                    // parent through Group_Group rows with Relation 0, up to four parents.
                    // ARRAY_TO_STRING joins the names outermost first and drops NULLs, so a house
                    // under a street under a city yields 'City, Street, House'.
                    string s1 = @"select  ""Comment"", (select ""State"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""State"", ""AccountPoint"".""id"",
		(select ""Name"" from ""Consumer"" where ""Consumer"".""id""=""AccountPoint"".""Consumer_id"") as ""Consumer"",(select ARRAY_TO_STRING(ARRAY[""Name4"", ""Name3"", ""Name2"", ""Name1"", ""Name0""],', ') from
(
select 
		(select ""Name"" from ""Group"" where ""id""=""L3"") as ""Name4"",
		""Name3"",
		""Name2"",
		""Name1"",
		""Name0""
	from
	(
	select 
		(select ""Name"" from ""Group"" where ""id""=""L2"") as ""Name3"",
		""Name2"",
		""Name1"",
		""Name0"",
		(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L2"" and ""Relation""=0) as ""L3""
	from
		(
		select 
			(select ""Name"" from ""Group"" where ""id""=""L1"") as ""Name2"",
			""Name1"",
			""Name0"",
			(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L1"" and ""Relation""=0) as ""L2""
		from
			(
			select
				(select ""Name"" from ""Group"" where ""id""=""L0"") AS ""Name1"",
				""Name0"",
				(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L0"" and ""Relation""=0) as ""L1""
			from
				(
				select
					""Name"" as ""Name0"",
					(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""id"" and ""Relation""=0) as ""L0""
				from
					""Group""
				where
					""id""= ""AccountPoint"".""Address_id""
				) as ""LQ0""
			) as ""LQ2""
		) as ""LQ3""
	) as ""LQ4""
) as ""LQ5""
) as ""Address"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial"",
		(select ""Model"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Model"",
		(select ""Serial"" from ""Controller"" where ""AccountPoint"".""Controller_id""=""Controller"".""id"") as ""Controller""
	from ""AccountPoint""";
                    // Wrapping the query as ttl lets the WHERE clause use the computed Consumer,
                    // Address and Controller columns. Serial and Controller are converted to text
                    // so LIKE can match them.
                    CountersList.DataContext=Main.db.Query("select * from ("+s1+") as \"ttl\" where \"Consumer\" LIKE E'%" + text + "%' OR \"Address\" LIKE E'%" + text + "%' OR TEXT(\"Serial\") LIKE E'%" + text + "%' OR \"Model\" LIKE E'%" + text + "%' OR CAST(\"Controller\" AS text) LIKE E'%" + text + "%'");
                    break;
                case 1:
                    string s2 = "select \"Comment\", \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\" from \"Controller\"";
                    // Same column list as the controller browse window, filtered by address or
                    // serial.
                    ControllersList.DataContext = Main.db.Query("select * from (" + s2 + ") as \"ttl\" where \"Address\" LIKE E'%" + text + "%' OR CAST(\"Serial\" AS text) LIKE E'%" + text + "%'");
                    break;
                case 2:
                    // Same five-level address chain as for counters, starting from the consumer's
                    // own Address_id.
                    string s3 = "select \"id\",\"Name\",(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t(\r\n\tselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t\"Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"Address_id\"\r\n\t\t\t\t) as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", \"Account\", \"Contact\", \"Phone\", \"mail\", \"fax\" from \"Consumer\"";
                    // Matches on name, address, contact, phone, mail or fax.
                    ConsumersList.DataContext = Main.db.Query("select * from (" + s3 + ") as \"ttl\"  where \"Name\" LIKE E'%" + text + "%' OR \"Address\" LIKE E'%" + text + "%' OR TEXT(\"Contact\") LIKE E'%" + text + "%' OR \"Phone\" LIKE E'%" + text + "%' OR \"mail\" LIKE E'%" + text + "%' OR \"fax\" LIKE E'%" + text + "%'");
                    break;
                case 3:
                    // Groups are matched by name only. Category is resolved to its name, which
                    // GroupDoubleClick later uses to find or open the category window.
                    GroupsList.DataContext = Main.db.Query("select (select \"Name\" from \"Category\" where \"id\"=\"Category_id\") as \"Category\", \"Name\", \"id\", \"Category_id\" from \"Group\" where \"Name\" like E'%" + text + "%'");
                    break;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            RenvaTec.Properties.Settings.Default.SBWindowX = Left;
            RenvaTec.Properties.Settings.Default.SBWindowY = Top;
            RenvaTec.Properties.Settings.Default.SBWindowH = this.Height;
            RenvaTec.Properties.Settings.Default.SBWindowW = this.Width;
            // Clears Main's reference so it no longer points at this closed window.
            Main.SearchWin = null;
        }

        protected void CounterDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (CountersList.SelectedItem == null)
            {
                return;
            }
            DataRow drow = ((DataRowView)CountersList.SelectedItem).Row;

            // Shows and activates the main counters pane. It then selects each row whose id equals
            // the chosen one, comparing them as strings, and scrolls that row into view.
            Main.ShowAllCounters();
            Main.CountersList.Activate();
            for (int i = 0; i < Main.CountersList.CountersList.Items.Count; i++)
            {
                if (((DataRowView)Main.CountersList.CountersList.Items[i]).Row["id"].ToString() == drow["id"].ToString())
                {
                    Main.CountersList.CountersList.SelectedItem = Main.CountersList.CountersList.Items[i];
                    Main.CountersList.CountersList.ScrollIntoView(Main.CountersList.CountersList.SelectedItem);
                }
            }
        }

        protected void ControllerDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ControllersList.SelectedItem == null)
            {
                return;
            }
            DataRow drow = ((DataRowView)ControllersList.SelectedItem).Row;

            Main.ShowAllControllers();
            Main.ControllersList.Activate();
            // Unlike the counter and consumer handlers, this loop stops at the first matching id.
            for (int i = 0; i < Main.ControllersList.ControllersList.Items.Count; i++)
            {
                if (((DataRowView)Main.ControllersList.ControllersList.Items[i]).Row["id"].ToString() == drow["id"].ToString())
                {
                    Main.ControllersList.ControllersList.SelectedItem = Main.ControllersList.ControllersList.Items[i];
                    Main.ControllersList.ControllersList.ScrollIntoView(Main.ControllersList.ControllersList.SelectedItem);
                    return;
                }
            }
        }

        protected void ConsumerDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ConsumersList.SelectedItem == null)
            {
                return;
            }
            DataRow drow = ((DataRowView)ConsumersList.SelectedItem).Row;

            // Same navigation as for counters, into the consumers pane.
            Main.ShowAllConsumers();
            Main.ConsumersList.Activate();
            for (int i = 0; i < Main.ConsumersList.ConsumersList.Items.Count; i++)
            {
                if (((DataRowView)Main.ConsumersList.ConsumersList.Items[i]).Row["id"].ToString() == drow["id"].ToString())
                {
                    Main.ConsumersList.ConsumersList.SelectedItem = Main.ConsumersList.ConsumersList.Items[i];
                    Main.ConsumersList.ConsumersList.ScrollIntoView(Main.ConsumersList.ConsumersList.SelectedItem);
                }
            }
        }

        // Finds a group node by id; the "ROOT", consumer, controller and counter nodes are skipped.
        TreeViewItem FindGroup(TreeView tree, TreeViewItem root, int id)
        {

            // With root null the search starts from the tree's top-level items; otherwise it
            // starts from root's children. Each level checks all direct children before recursing,
            // so a direct child with the id is returned before any deeper node is searched.
            if (root == null)
            {
                for (int i = 0; i < tree.Items.Count; i++)
                {
                    object[] tag = ((TreeViewItem)tree.Items[i]).Tag as object[];
                    // Tags that are not object[] are skipped. For the rest, tag[0] must be a boxed
                    // int or the cast throws.
                    if (tag != null && (int)tag[0] == id)
                    {
                        ((TreeViewItem)tree.Items[i]).ExpandSubtree();
                        return (TreeViewItem)tree.Items[i];
                    }
                }
                for (int i = 0; i < tree.Items.Count; i++)
                {
                    TreeViewItem res = FindGroup(tree, (TreeViewItem)tree.Items[i], id);
                    if (res != null)
                    {
                        ((TreeViewItem)tree.Items[i]).ExpandSubtree();
                        // On the way back up, each ancestor is expanded so the found node ends up
                        // visible.
                        return res;
                    }
                }
            }
            else
            {
                for (int i = 0; i < root.Items.Count; i++)
                {
                    object[] tag = ((TreeViewItem)root.Items[i]).Tag as object[];
                    if (tag != null && (int)tag[0] == id)
                    {
                        // A match below root expands root, which is the found node's parent.
                        root.ExpandSubtree();
                        return (TreeViewItem)root.Items[i];
                    }
                }
                for (int i = 0; i < root.Items.Count; i++)
                {
                    TreeViewItem res = FindGroup(tree, (TreeViewItem)root.Items[i], id);
                    if (res != null)
                    {
                        ((TreeViewItem)root.Items[i]).ExpandSubtree();
                        return res;
                    }
                }
            }
            // Not found anywhere under this level.
            return null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Restores the geometry saved in Window_Closing.
            Left = RenvaTec.Properties.Settings.Default.SBWindowX;
            Top = RenvaTec.Properties.Settings.Default.SBWindowY;
            Height = RenvaTec.Properties.Settings.Default.SBWindowH;
            Width = RenvaTec.Properties.Settings.Default.SBWindowW;
        }

        protected void GroupDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GroupsList.SelectedItem == null)
            {
                return;
            }
            DataRow drow = ((DataRowView)GroupsList.SelectedItem).Row;
            // An existing window is searched for only when the layout is a ResizingPanel. Any
            // other content goes straight to creating a new window.
            object content = Main.dockingManager.Content;
            CategoryTreeWnd win;
            // reuse an already open category window
            if (content is ResizingPanel)
            {
                ResizingPanel rp = (ResizingPanel)content;
                // Looks up the open window by category name. When one is found, the group is
                // selected there and no new window is made.
                win = Main.FindCategoryWnd(drow["Category"].ToString(), rp);

                if (win != null)
                {
                    win.Activate();
                    // If the id is absent from the tree nothing is selected, but the window stays
                    // active.
                    TreeViewItem item = FindGroup(win.GroupTree, null, int.Parse(drow["id"].ToString()));
                    if (item != null)
                    {
                        item.IsSelected = true;
                    }
                    return;
                }
            }
            // New window titled with the category name and dockable on all four sides.
            CategoryTreeWnd wnd = new CategoryTreeWnd();
            wnd.Title = drow["Category"].ToString();

            wnd.DockableStyle = DockableStyle.Left | DockableStyle.Right | DockableStyle.Top | DockableStyle.Bottom;
            wnd.Main = Main;
            wnd.StateChanged += new RoutedEventHandler(Main.CategoryWnd_StateChanged);

            // The category is fetched by name with the same escaping as the search text. If no row
            // comes back, the window is still docked but has no group tree. The new window does
            // not select the clicked group.
            DataTable tb1 = Main.db.Query("SELECT * FROM \"Category\" WHERE \"Name\"=E'" + wnd.Title.Replace("\\", "\\\\").Replace("'", "''") + "'");
            if (tb1 != null && tb1.Rows.Count > 0)
            {
                DataRow category = tb1.Rows[0];
                Main.RefreshGroupTree(category, wnd);
            }
            // Docks the window in the category pane and brings it forward.
            Main.CategoryDockPane.Items.Add(wnd);
            wnd.Activate();
            return;
        }


    }
}
