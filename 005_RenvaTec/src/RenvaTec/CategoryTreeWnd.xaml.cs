using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenvaTec
{
    /// <summary>
    /// Pane with the group tree of one category (its title is the category name). The tree is filled by
    /// MainWindow.RefreshGroupTree: the Tag of a group node is {group id, supergroup node or null},
    /// of the "ROOT" node the string "ROOT", of a consumer, controller or counter node its id.
    /// </summary>
    public partial class CategoryTreeWnd : AvalonDock.DockableContent
    {
        public MainWindow Main;
        public int Category_id;
        /// <summary>
        /// The category's groups, read when the tree was last filled.
        /// </summary>
        public DataTable GroupDs;
        /// <summary>
        /// "Category/Group" links read by the loader; once the tree is filled, the links of groups
        /// outside this category remain in it.
        /// </summary>
        public DataTable CatGroupDs;

        public CategoryTreeWnd()
        {
            InitializeComponent();
            GroupTree.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
        }

        /// <summary>
        /// The tree the loader fills, the same one that the search and the properties pane read.
        /// </summary>
        public TreeView TreeList
        {
            get { return GroupTree; }
        }

        private void GroupTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem Item = (TreeViewItem)GroupTree.SelectedItem;
            if (Item == null) return;
            // A group that cannot be opened (no right) and a node that is not a group do not stay selected.
            if (!(Item.Tag is object[]) || !Main.GroupChoosen((int)((object[])Item.Tag)[0])) Item.IsSelected = false;
        }

        /// <summary>
        /// A click on the group already selected opens it again.
        /// </summary>
        private void GroupTree_MouseUp(object sender, MouseButtonEventArgs e)
        {
            GroupTree_SelectedItemChanged(null, null);
        }
    }
}
