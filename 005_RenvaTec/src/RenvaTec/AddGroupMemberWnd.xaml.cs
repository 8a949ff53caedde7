/*
 * Before showing the window, the caller sets Main and Element_id and may fill Forbidden. Loading
 * fills the combo with the allowed categories and selects the first one. That selection runs
 * comboBox1_SelectionChanged, which rebuilds the tree from the category's top-level groups, and
 * Main.RefreshGroup fills their subgroups from the same table. The OK click checks three things in
 * order: that a group is selected, that the element is not already in Group_Element for it, and
 * the rInsert right. Only then are Group_Name and Group_id set and the dialog accepted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Npgsql;

namespace RenvaTec
{
    /// <summary>
    /// Chooses the group the object (element Element_id) is added to. Categories in Forbidden are not offered.
    /// The result is Group_id and Group_Name.
    /// </summary>
    public partial class AddGroupMemberWnd : Window
    {
        /// <summary>
        /// Matched against the "id" column of "Category" after parsing it as an int.
        /// </summary>
        public List<int> Forbidden = new List<int>();
        /// <summary>
        /// Must be set before loading, because Window_Loaded and the other handlers query through
        /// Main.db.
        /// </summary>
        public MainWindow Main;
        public int Element_id;
        public string Group_Name;
        public int Group_id;

        public AddGroupMemberWnd()
        {
            InitializeComponent();
            // Keeps the top-level groups sorted by name, whatever order they are added in.
            treeView1.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataTable D = Main.db.Query("SELECT * FROM \"Category\"");
            if (D == null) return;
            comboBox1.Items.Clear();
            for (int i = 0; i < D.Rows.Count; i++)
            {
                if (Forbidden.Contains(int.Parse(D.Rows[i]["id"].ToString()))) continue;
                ComboBoxItem CI = new ComboBoxItem();
                CI.Content = D.Rows[i]["Name"].ToString();
                // The int id is read back as the @id parameter when the category is chosen.
                CI.Tag = int.Parse(D.Rows[i]["id"].ToString());
                comboBox1.Items.Add(CI);
            }
            // Choosing a category fills the tree (comboBox1_SelectionChanged).
            if (comboBox1.Items.Count > 0) comboBox1.SelectedIndex = 0;
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the -1 index, for example when the combo has no items.
            if (comboBox1.SelectedIndex == -1) return;
            treeView1.Items.Clear();
            // A top-level group is one with no direct supergroup (Relation=0).
            DataTable D = Main.db.Query("SELECT \"id\", \"Name\", (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"Group_Group\".\"SubGroup_id\"=\"Group\".\"id\" AND \"Group_Group\".\"Relation\"=0) AS \"Parent\" FROM \"Group\" WHERE \"Category_id\"=@id ORDER BY \"Name\"",
                new NpgsqlParameter("id", ((ComboBoxItem)comboBox1.SelectedItem).Tag));
            if (D == null) return;
            for (int i = 0; i < D.Rows.Count; i++)
            {
                // A row without a Relation 0 supergroup gives an empty Parent, so only those rows
                // become roots.
                if (D.Rows[i]["Parent"].ToString() != "") continue;
                TreeViewItem NewItem = new TreeViewItem();
                NewItem.Header = D.Rows[i]["Name"];
                int Id = int.Parse(D.Rows[i]["id"].ToString());
                // The null second element marks a root with no supergroup node, and button1_Click
                // reads element 0.
                NewItem.Tag = new object[] { Id, null };
                NewItem.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
                // The whole category table D is passed so that RefreshGroup can find the subgroups
                // of Id in it.
                Main.RefreshGroup(NewItem, Id, D);
                treeView1.Items.Add(NewItem);
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (treeView1.SelectedItem == null)
            {
                MessageBox.Show("Группа не выбрана", "Внимание");
                return;
            }
            TreeViewItem Item = (TreeViewItem)treeView1.SelectedItem;
            int Id = (int)((object[])Item.Tag)[0];
            // The object is already in the group: Relation 0 - directly, otherwise - through a subgroup.
            DataTable D = Main.db.Query("SELECT * FROM \"Group_Element\" WHERE \"Element_id\"=@element AND \"Group_id\"=@group",
                new NpgsqlParameter("element", Element_id), new NpgsqlParameter("group", Id));
            if (D != null && D.Rows.Count > 0)
            {
                if (D.Rows[0]["Relation"].ToString() == "0")
                    MessageBox.Show("Выбранный объект уже входит в выбранную группу", "Внимание");
                else
                    MessageBox.Show("Выбранный объект входит в выбранную группу как член одной из подгрупп", "Внимание");
                return;
            }
            // Without the right the method returns and the dialog stays open, so another group can
            // be chosen.
            if (!Main.HaveARightOnGroup("rInsert", Main.MyUserId, Main.MyUserRoleId, Id, true)) return;
            Group_Name = Item.Header.ToString();
            Group_id = Id;
            // Setting DialogResult to true closes the window, and the caller reads Group_id and
            // Group_Name.
            DialogResult = true;
        }
    }
}
