/*
 * Dockable pane that shows the groups of one category as a tree and lets the user add groups, add
 * subgroups, delete groups and search them by typing. Each tree item's Tag is an object[] holding
 * the group id (int) at index 0 and, at index 1, the parent TreeViewItem, or null for a top-level
 * item; the handlers rely on that shape. Database work and permission checks go through Main,
 * which must be set before any handler runs. Selecting an item hands its id to Main.GroupChoosen.
 * Group_Group stores the hierarchy, with Relation 0 for the direct parent and Relation 1 for each
 * further ancestor.
 */
using System.Windows;
using ReportGenerator;
using System.Collections.Generic;
using System.Data;
using System.Windows.Controls;
using System;
using System.Windows.Input;
using System.ComponentModel;
using Npgsql;

namespace SelteTor
{
    public partial class CategoryTreeWnd : AvalonDock.DockableContent
	{
		public MainWindow Main;
        public int Category_id;
		public CategoryTreeWnd() {
			this.InitializeComponent();
            // Top-level items are kept in ascending header order, newly added ones included.
            GroupTree.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Header", ListSortDirection.Ascending));
        }

		private void GroupTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
			TreeViewItem StVi = (TreeViewItem)GroupTree.SelectedItem;
			if(StVi == null) return;
			// When Main refuses the selection, the item is deselected again.
			if(!Main.GroupChoosen((int)(((object[])StVi.Tag)[0]))) StVi.IsSelected = false;
		}

        /// <summary>
        /// Subitem true creates the new group under the selected item. Subitem false creates it
        /// beside the selected item, under that item's parent. With nothing selected, or with a
        /// top-level item in sibling mode, the new group becomes top-level.
        /// </summary>
        private void AddNew(bool Subitem)
        {
            // The category is found by matching the pane's Title against Category names. Single
            // quotes are doubled so the name stays inside the SQL literal.
            DataTable DT = Main.db.Query("SELECT * FROM \"Category\" WHERE \"Name\"='" + (this.Title ?? "").Replace("'", "''") + "'");
            if (DT == null) { MessageBox.Show("Не предвиденная ошибка", "Ошибка"); return; }
            if (DT.Rows.Count == 0) { MessageBox.Show("Не предвиденная ошибка", "Ошибка"); return; }

            TreeViewItem ti = (TreeViewItem)GroupTree.SelectedItem;
            // In sibling mode, ti is replaced by the parent stored in Tag[1], which is null for
            // top-level items.
            if (ti != null)
                if (!Subitem)
                    ti = (TreeViewItem)((object[])ti.Tag)[1];

            // Элемент не выбран, создаем самую верхнюю группу
            if (ti == null){
                Main.db.Silent = true;
                // The insert and currval run as one command, so the id read back is the one this
                // session just created. Silent is raised only around this call, and a null result
                // counts as failure.
                DataTable res = Main.db.Query("INSERT INTO \"Group\"(\"Name\", \"Category_id\") VALUES ('Новая группа', " + 
                    DT.Rows[0]["id"] + "); SELECT currval('\"Group_id_seq\"');");
                Main.db.Silent = false;
                if (res == null) { MessageBox.Show("Не удалось добавить группу", "Ошибка"); return; }
                TreeViewItem TVI = new TreeViewItem();
                TVI.Header = "Новая группа";
                object[] o = { int.Parse(res.Rows[0][0].ToString()), null };
                TVI.Tag = o;
                GroupTree.Items.Add(TVI);
                // Selecting the new item fires SelectedItemChanged, which passes the new id to
                // Main.GroupChoosen.
                TVI.IsSelected = true;
                Main.UserEvent(Main.MyUserId, "Создание группы \"" + TVI.Header + "\"");
                return;
            }

            else{
                Main.db.Silent = true;
                DataTable res2= Main.db.Query("INSERT INTO \"Group\"(\"Name\", \"Category_id\") VALUES ('Новая группа', " + 
                    DT.Rows[0]["id"] + "); SELECT currval('\"Group_id_seq\"');");
                Main.db.Silent = false;
                if (res2 == null) { MessageBox.Show("Не удалось добавить группу", "Ошибка"); return; }

                // Группа выбрана, получаем ее супергруппы
                DataTable group_groups = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + (int)(((object[])ti.Tag)[0]));
                for (int i = 0; i < group_groups.Rows.Count; i++)
                    Main.db.Query("INSERT INTO \"Group_Group\"(\"SuperGroup_id\", \"SubGroup_id\", \"Relation\")VALUES (" + 
                        group_groups.Rows[i]["SuperGroup_id"] + ", " + 
                        res2.Rows[0][0] + ", 1);");

                Main.db.Query("INSERT INTO \"Group_Group\"(\"SuperGroup_id\", \"SubGroup_id\", \"Relation\")VALUES (" + 
                    (int)(((object[])ti.Tag)[0]) + ", " + 
                    res2.Rows[0][0] + ", 0);");

                TreeViewItem TVI = new TreeViewItem();
                TVI.Header = "Новая группа";
                // Tag keeps the parent item so that later sibling adds and deletes can reach it.
                object[] o = { int.Parse(res2.Rows[0][0].ToString()), ti };
                TVI.Tag = o;                
                ti.Items.Add(TVI);
                TVI.IsSelected = true;                
                Main.UserEvent(Main.MyUserId, "Создание группы \"" + TVI.Header + "\"");
            }
        }


        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem ti = (TreeViewItem)GroupTree.SelectedItem;
            // Элемент не выбран, создаем самую верхнюю группу
            if (ti == null){AddNew(false); return;}
            // A top-level item has no parent group, so a sibling is added at the top without a
            // rights check.
            if (((object[])ti.Tag)[1] == null) { AddNew(false); return; }
            ti = (TreeViewItem)((object[])ti.Tag)[1];
            // Adding a sibling means inserting under the parent, so the rInsert right is checked
            // on the parent group's id.
            if (!Main.HaveARightOnGroup("rInsert", Main.MyUserId, Main.MyUserRoleId, (int)((object[])ti.Tag)[0], true))
                return;
            AddNew(false);
        }

        private void AddSubgroupBtn_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem ti = (TreeViewItem)GroupTree.SelectedItem;
            // Элемент не выбран, создаем самую верхнюю группу
            if (ti == null){AddNew(true); return;}
            // A subgroup goes under the selection, so rInsert is checked on the selected group
            // itself.
            if (!Main.HaveARightOnGroup("rInsert", Main.MyUserId, Main.MyUserRoleId, (int)((object[])ti.Tag)[0], true))
                return;
            AddNew(true);            
        }
		private void DelBtn_Click(object sender, RoutedEventArgs e) {
            if (GroupTree.SelectedItem == null) { MessageBox.Show("Группа не выбрана", "Ошибка"); return; }
            TreeViewItem ti = (TreeViewItem)GroupTree.SelectedItem;
            if (!Main.HaveARightOnGroup("rDelete", Main.MyUserId, Main.MyUserRoleId, (int)((object[])ti.Tag)[0], true))
                return;
            // Only groups that have no child items in the tree can be deleted.
            if (((TreeViewItem)GroupTree.SelectedItem).HasItems) { MessageBox.Show("Эта группа содержит подгруппы, для того, чтобы удалить ее, необходимо удалить сначала ее подгруппы", "Ошибка"); return; }
            if (MessageBox.Show("Вы действительно хотите удалить группу " +
               ((TreeViewItem)GroupTree.SelectedItem).Header + "?","Удаление", MessageBoxButton.YesNo) == MessageBoxResult.Yes){
                // Rows that reference the group in Group_Element, in Group_Group as a subgroup,
                // and in ACE are removed before the Group row itself.
                Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Group_id\"=" + ((object[])((TreeViewItem)GroupTree.SelectedItem).Tag)[0]);
                Main.db.Query("DELETE FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + ((object[])((TreeViewItem)GroupTree.SelectedItem).Tag)[0]);
                Main.db.Query("DELETE FROM \"ACE\" WHERE \"Group_id\"=" + ((object[])((TreeViewItem)GroupTree.SelectedItem).Tag)[0]);
                Main.db.Query("DELETE FROM \"Group\" WHERE \"id\"=" + ((object[])((TreeViewItem)GroupTree.SelectedItem).Tag)[0]);
                Main.UserEvent(Main.MyUserId, "Удаление группы \"" + ((TreeViewItem)GroupTree.SelectedItem).Header + "\"");
                // The parent kept in Tag[1] decides whether the item is removed from that parent's
                // Items or, for a top-level item, from the tree root.
                TreeViewItem SuperTreeViewItem = (TreeViewItem)(((object[])((TreeViewItem)GroupTree.SelectedItem).Tag)[1]);
                if (SuperTreeViewItem!=null) SuperTreeViewItem.Items.Remove(GroupTree.SelectedItem);
                else GroupTree.Items.Remove(GroupTree.SelectedItem);
                // Every column of the properties grid is collapsed to zero width after the delete.
                for (int i = 0; i < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; i++ )
                    Main.PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);                
            }
        }

        private void GroupTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The menu is rebuilt on every right-button press, so its enabled states follow the
            // current selection. Its items reuse the button click handlers.
            ContextMenu cm = new ContextMenu();
            MenuItem mi = new MenuItem();
            mi.Header = "Добавить группу";
            mi.Click += new RoutedEventHandler(this.AddBtn_Click);
            cm.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Добавить подгруппу";
            mi.Click += new RoutedEventHandler(this.AddSubgroupBtn_Click);
            if (GroupTree.SelectedItem == null) mi.IsEnabled = false;
            cm.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Удалить группу";
            mi.Click += new RoutedEventHandler(DelBtn_Click);
            if (GroupTree.SelectedItem == null) mi.IsEnabled = false;
            cm.Items.Add(mi);

            cm.PlacementTarget = this;            
            cm.IsOpen = true;
        }

        private void GroupTree_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Re-runs the selection check on mouse up, for example on a click on the already
            // selected item; the handler ignores its arguments.
            GroupTree_SelectedItemChanged(null, null);
        }

        /// <summary>
        /// Searches depth-first, parent before children, and returns the first item whose header
        /// contains SearchString (case-sensitive). Each child on the path to the hit is expanded.
        /// Returns null if nothing in the subtree matches.
        /// </summary>
        private TreeViewItem SearchItemName(TreeView GroupTree, TreeViewItem StartItem, string SearchString){            
            if(StartItem.Header.ToString().Contains(SearchString)){
                return StartItem;
            }            
            for (int i = 0; i < StartItem.Items.Count; i++)
            {
                TreeViewItem temp = SearchItemName(GroupTree, (TreeViewItem)StartItem.Items[i], SearchString);
                if (temp != null){
                    ((TreeViewItem)StartItem.Items[i]).IsExpanded = true;
                    return temp;
                }
            }
            return null;
        }

        private string SearchString = "";
        private long LastKey = DateTime.Now.Ticks;
        private TreeViewItem SearchTarget;
        private void GroupTree_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DateTime dt = DateTime.Now;
            // 20,000,000 ticks of 100 ns make 2 seconds. A pause of 2 seconds or more starts a new
            // search string, while a faster key extends it. So typing "Ab" quickly searches "Ab",
            // and a later "C" searches "C".
            if (dt.Ticks - LastKey >= 20000000){
                SearchString = e.Text;
            }else{
                SearchString = SearchString + e.Text;
            }
            if (GroupTree.Items.Count == 0) return;
            // Roots are searched in displayed order. The first hit is selected, expanded along
            // with its root, scrolled into view and remembered for F3.
            for(int i = 0; i < GroupTree.Items.Count; i++){
                TreeViewItem tvi = SearchItemName(GroupTree, (TreeViewItem)GroupTree.Items[i], SearchString);
                if(tvi != null){
                    tvi.IsSelected = true;
                    tvi.IsExpanded = true;
                    ((TreeViewItem)GroupTree.Items[i]).IsExpanded = true;
                    tvi.BringIntoView();
                    SearchTarget=tvi;
                    break;
                }
            }
            LastKey = DateTime.Now.Ticks;
        }

        private void GroupTree_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {           
            if(e.Key == Key.F3){                
                e.Handled = true;
                // With no earlier hit, F3 takes the first match.
                bool GoNext = false;
                if(SearchTarget == null){GoNext = true;}
                for (int i = 0; i < GroupTree.Items.Count; i++)
                {
                    TreeViewItem tvi = SearchItemName(GroupTree, (TreeViewItem)GroupTree.Items[i], SearchString);
                    if (tvi != null)
                    {
                        if (GoNext)
                        {
                            tvi.IsSelected = true;
                            tvi.IsExpanded = true;
                            ((TreeViewItem)GroupTree.Items[i]).IsExpanded = true;
                            tvi.BringIntoView();
                            SearchTarget = tvi;

                            return;
                        }                            
                    }
                    // GoNext switches on after the root whose first hit is the current target.
                    // SearchItemName yields only one hit per root, so F3 steps between top-level
                    // branches. For example, with hits in roots 1 and 3, F3 from root 1's hit
                    // selects root 3's. After the last branch nothing changes.
                    if (tvi == SearchTarget) GoNext = true;
                }
            }
        }
	}
}
