using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenvaTec
{
    /// <summary>
    /// Панель дерева групп одной категории (заголовок - имя категории). Дерево заполняет
    /// MainWindow.RefreshGroupTree: Tag узла группы - {id группы, узел надгруппы или null},
    /// узла "ROOT" - строка "ROOT", узла потребителя, контроллера и счётчика - его id.
    /// </summary>
    public partial class CategoryTreeWnd : AvalonDock.DockableContent
    {
        public MainWindow Main;
        public int Category_id;
        /// <summary>
        /// Группы категории, прочитанные при последнем заполнении дерева.
        /// </summary>
        public DataTable GroupDs;
        /// <summary>
        /// Связи "Category/Group", прочитанные загрузчиком; после заполнения дерева в них остаются
        /// связи групп не этой категории.
        /// </summary>
        public DataTable CatGroupDs;

        public CategoryTreeWnd()
        {
            InitializeComponent();
            GroupTree.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Дерево, которое заполняет загрузчик, - то же, что читают поиск и панель свойств.
        /// </summary>
        public TreeView TreeList
        {
            get { return GroupTree; }
        }

        private void GroupTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem Item = (TreeViewItem)GroupTree.SelectedItem;
            if (Item == null) return;
            // Группа, которую нельзя открыть (нет права), и узел не группы не остаются выбранными.
            if (!(Item.Tag is object[]) || !Main.GroupChoosen((int)((object[])Item.Tag)[0])) Item.IsSelected = false;
        }

        /// <summary>
        /// Щелчок по уже выбранной группе открывает её снова.
        /// </summary>
        private void GroupTree_MouseUp(object sender, MouseButtonEventArgs e)
        {
            GroupTree_SelectedItemChanged(null, null);
        }
    }
}
