/*
 * Searches the database for one of four object kinds and lets the user jump to a result in the
 * main window. The ObjectType index chooses which of the four lists is visible and which query
 * runs. Every change of the search text or of the kind runs a LIKE query through Main.db with the
 * text wrapped in %, and binds the resulting DataTable as that list's DataContext. Double-clicking
 * a controller or a group selects it in the main window's controller list or category tree. Window
 * position and size go to the application settings on close and come back on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;

namespace SelteTor
{
    /// <summary>
    /// Логика взаимодействия для SearchWnd.xaml
    /// </summary>
    public partial class SearchWnd : Window
    {
        /// <summary>
        /// Supplies the database, the controller list, the docking panes and SearchWin. It must be
        /// set before this window is shown.
        /// </summary>
        public MainWindow Main;
        public SearchWnd()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Each index makes one list visible and hides the other three; Hidden still reserves their
        /// layout space, so the lists can share one spot. The search is then rerun so the newly
        /// shown list reflects the current text. An index outside 0 to 3 changes nothing.
        /// </summary>
        private void ObjectType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (ObjectType.SelectedIndex)
            {
                case 0:
                {
                    CountersList.Visibility = Visibility.Visible;
                    ControllersList.Visibility = Visibility.Hidden;
                    ConsumersList.Visibility = Visibility.Hidden;
                    GroupsList.Visibility = Visibility.Hidden;
                    // The handler reads only SearchText and ObjectType, so null arguments are
                    // enough.
                    SearchText_TextChanged(null, null);
                }
                break;

                case 1:
                {
                    CountersList.Visibility = Visibility.Hidden;
                    ControllersList.Visibility = Visibility.Visible;
                    ConsumersList.Visibility = Visibility.Hidden;
                    GroupsList.Visibility = Visibility.Hidden;
                    SearchText_TextChanged(null, null);
                }
                break;

                case 2:
                {
                    CountersList.Visibility = Visibility.Hidden;
                    ControllersList.Visibility = Visibility.Hidden;
                    ConsumersList.Visibility = Visibility.Visible;
                    GroupsList.Visibility = Visibility.Hidden;
                    SearchText_TextChanged(null, null);
                }
                break;

                case 3:
                {
                    CountersList.Visibility = Visibility.Hidden;
                    ControllersList.Visibility = Visibility.Hidden;
                    ConsumersList.Visibility = Visibility.Hidden;
                    GroupsList.Visibility = Visibility.Visible;

                    SearchText_TextChanged(null, null);
                }
                break;
            }
        }

        /// <summary>
        /// An empty search box returns before any query runs, so each list keeps whatever it showed
        /// last.
        /// </summary>
        private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(SearchText.Text == "")
                return;

            Dictionary<string, object> args = new Dictionary<string, object>();
            // Wrapping the text lets it match anywhere in a value: typing 12 gives %12%, which
            // matches 4123. PostgreSQL LIKE is case-sensitive, and a % or _ typed by the user acts
            // as a wildcard.
            args["pattern"] = "%" + SearchText.Text + "%";

            switch (ObjectType.SelectedIndex)
            {
                // The comment comes from the account point itself. The state, serial and model
                // come from the Counter row linked to the point, the consumer name from Consumer,
                // and the controller serial from Controller.
                case 0:
                    {
                        // Builds one row per account point. Address joins up to five group names,
                        // from the top ancestor down to the address group, with ", ". Every
                        // parent link uses Relation=0, the direct parent.
                        string q = @"select  ""Comment"", (select ""State"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""State"", ""AccountPoint"".""id"",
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

                        // Wrapping the query as ttl lets the computed Consumer and Address columns
                        // be filtered by name. Serial and Controller are converted to text so LIKE
                        // can compare them whatever their column type. The address holds the group
                        // and at most four ancestors. ARRAY_TO_STRING leaves out NULL entries, so
                        // a group with two ancestors shows as "Top, Middle, Group" with no empty
                        // parts. A failed query leaves a null DataContext.
                        CountersList.DataContext = Main.db.Query("select * from (" + q + ") as \"ttl\" where \"Consumer\" LIKE :pattern" +
                            " OR \"Address\" LIKE :pattern" +
                            " OR TEXT(\"Serial\") LIKE :pattern" +
                            " OR \"Model\" LIKE :pattern" +
                            " OR CAST(\"Controller\" AS text) LIKE :pattern", args);
                    }
                        break;

                case 1:
                        {
                            // Firmware is shown as "Firmware (Base)", for example 2.1 (5). With
                            // the || operator, a NULL in either column makes the whole Firmware
                            // value NULL.
                            string q = @"select ""Comment"", ""State"", ""id"",""Serial"", ""Password"", ""Type"", ""Address"", ""Firmware""||' ('||""Base""||')' as ""Firmware"", ""SyncDate"" from ""Controller""";
                            // Only the controller's Address and its Serial, cast to text, are
                            // searched.
                            ControllersList.DataContext = Main.db.Query("select * from (" + q + ") as \"ttl\" where \"Address\" LIKE :pattern" +
                                " OR CAST(\"Serial\" AS text) LIKE :pattern", args);
                        }
                        break;

                case 2:
                    {
                        // Consumers get the same five-name address chain as account points, built
                        // from the consumer's own Address_id.
                        string q = @"select ""id"",""Name"",(select ARRAY_TO_STRING(ARRAY[""Name4"", ""Name3"", ""Name2"", ""Name1"", ""Name0""],', ') from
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
					""id""= ""Address_id""
				) as ""LQ0""
			) as ""LQ2""
		) as ""LQ3""
	) as ""LQ4""
) as ""LQ5""
) as ""Address"", ""Account"", ""Contact"", ""Phone"", ""mail"", ""fax"" from ""Consumer""";
                  // Name, address, contact, phone, mail and fax are searched; Account is shown but
                  // never matched.
                  ConsumersList.DataContext = Main.db.Query("select * from (" + q + ") as \"ttl\"  where \"Name\" LIKE :pattern" +
                           " OR \"Address\" LIKE :pattern" +
                           " OR TEXT(\"Contact\") LIKE :pattern" +
                           " OR \"Phone\" LIKE :pattern" +
                           " OR \"mail\" LIKE :pattern" +
                           " OR \"fax\" LIKE :pattern", args);
                    }
                    break;

                case 3:
                    {
                      // Groups are matched on their own name only. The category name is looked up
                      // for display, and Category_id is returned alongside it.
                      GroupsList.DataContext = Main.db.Query("select (select \"Name\" from \"Category\" where \"id\"=\"Category_id\") as \"Category\", \"Name\", \"id\", \"Category_id\" from \"Group\" where \"Name\" like :pattern", args);
                    }
                    break;

            }
        }

        /// <summary>
        /// Saves the geometry that Window_Loaded reads next time, and clears Main.SearchWin so Main
        /// no longer holds this closed window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Properties.Settings.Default.SBWindowX = Left;
            Properties.Settings.Default.SBWindowY = Top;
            Properties.Settings.Default.SBWindowH = Height;
            Properties.Settings.Default.SBWindowW = Width;

            Main.SearchWin = null;
        }



        /// <summary>
        /// Calls ShowAllControllers, then scans Main's controller list for the row whose id matches
        /// the selected result, comparing ids as text. The matching row is selected and scrolled
        /// into view. If no id matches, nothing is selected.
        /// </summary>
        protected void ControllerDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ControllersList.SelectedItem == null)
                return;

            DataRow r = ((DataRowView)ControllersList.SelectedItem).Row;

            Main.ShowAllControllers();

            Main.ControllersList.Activate();
            for (int i = 0; i < Main.ControllersList.ControllersList.Items.Count; i++)
            {
                if (((DataRowView)Main.ControllersList.ControllersList.Items[i]).Row["id"].ToString() == r["id"].ToString())
                {
                    Main.ControllersList.ControllersList.SelectedItem = Main.ControllersList.ControllersList.Items[i];
                    Main.ControllersList.ControllersList.ScrollIntoView(Main.ControllersList.ControllersList.SelectedItem);
                    break;
                }
            }
        }

        /// <summary>
        /// Does a depth-first search for the TreeViewItem whose Tag is an object[] holding the
        /// group id as a boxed int at index 0. With root null, the search starts at the tree's top
        /// items. At each level all direct children are checked before any is descended into, and
        /// on the way back each item on the path is expanded so the match becomes visible. Example:
        /// top item A holds B, which holds C with id 9; the search returns C after expanding B and
        /// then A. Returns null if no item has the id.
        /// </summary>
        private System.Windows.Controls.TreeViewItem FindGroup(System.Windows.Controls.TreeView tree, System.Windows.Controls.TreeViewItem root, int id)
        {
            if (root == null)
            {
                for (int i = 0; i < tree.Items.Count; i++)
                {
                    System.Windows.Controls.TreeViewItem currItem = (System.Windows.Controls.TreeViewItem)tree.Items[i];
                    object[] t = (object[])currItem.Tag;

                    // Every item's Tag must be an object[] whose first element is an int; any
                    // other Tag makes this cast throw.
                    if ((int)t[0] == id)
                    {
                        ((System.Windows.Controls.TreeViewItem)tree.Items[i]).ExpandSubtree();
                        return (System.Windows.Controls.TreeViewItem)tree.Items[i];
                    }
                }
                for (int i = 0; i < tree.Items.Count; i++)
                {
                    System.Windows.Controls.TreeViewItem finded = FindGroup(tree, (System.Windows.Controls.TreeViewItem)tree.Items[i], id);
                    if (finded != null)
                    {
                        ((System.Windows.Controls.TreeViewItem)tree.Items[i]).ExpandSubtree();
                        return finded;
                    }
                }
            }
            else
            {
                for (int i = 0; i < root.Items.Count; i++)
                {
                    System.Windows.Controls.TreeViewItem currItem = (System.Windows.Controls.TreeViewItem)root.Items[i];
                    object[] t = (object[])currItem.Tag;

                    if ((int)t[0] == id)
                    {
                        // A match here expands its parent, while a top-level match above expands
                        // the matched item itself.
                        root.ExpandSubtree();
                        return (System.Windows.Controls.TreeViewItem)root.Items[i];
                    }
                }
                for (int i = 0; i < root.Items.Count; i++)
                {
                    System.Windows.Controls.TreeViewItem finded = FindGroup(tree, (System.Windows.Controls.TreeViewItem)root.Items[i], id);
                    if (finded != null)
                    {
                        ((System.Windows.Controls.TreeViewItem)root.Items[i]).ExpandSubtree();
                        return finded;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks for an open category window named after the group's category. If one is found, it
        /// is activated and the group is selected in its tree. Otherwise a new CategoryTreeWnd is
        /// created, its tree is filled from the Category row with that name, and it is docked
        /// without selecting the group.
        /// </summary>
        protected void GroupDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (GroupsList.SelectedItem == null)
                return;

            DataRow r = ((DataRowView)GroupsList.SelectedItem).Row;

            CategoryTreeWnd ctp;

            // Open category windows are searched only when the docking manager's root content is a
            // ResizingPanel; in any other layout a new window is created.
            if (Main.dockingManager.Content is AvalonDock.ResizingPanel)
            {
                AvalonDock.ResizingPanel top = (AvalonDock.ResizingPanel)Main.dockingManager.Content;


                ctp = Main.FindCategoryWnd(r["Category"].ToString(), top);


                if (ctp != null)
                {
                    ctp.Activate();

                    System.Windows.Controls.TreeViewItem gr = FindGroup(ctp.GroupTree, null, int.Parse(r["id"].ToString()));
                    if(gr != null)
                        gr.IsSelected = true;
                    return;
                }
            }

            ctp = new CategoryTreeWnd();
            ctp.Title = r["Category"].ToString();
            ctp.DockableStyle = AvalonDock.DockableStyle.Dockable;
            ctp.Main = Main;
            ctp.StateChanged += Main.CategoryWnd_StateChanged;
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["name"] = ctp.Title;
            // If this query fails or finds nothing, the window is still added, but its tree is not
            // filled.
            DataTable t = Main.db.Query("SELECT * FROM \"Category\" WHERE \"Name\"=:name", args);
            if (t != null && t.Rows.Count > 0)
                Main.RefreshGroupTree(t.Rows[0], ctp);
            
            Main.CategoryDockPane.Items.Add(ctp);
            ctp.Activate();
        }

        /// <summary>
        /// Restores the geometry saved by Window_Closing.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Left = Properties.Settings.Default.SBWindowX;
            Top = Properties.Settings.Default.SBWindowY;
            Height = Properties.Settings.Default.SBWindowH;
            Width = Properties.Settings.Default.SBWindowW;
        }


    }
}
