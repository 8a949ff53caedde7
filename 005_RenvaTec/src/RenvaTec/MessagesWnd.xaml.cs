using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AvalonDock;

namespace RenvaTec
{
    /// <summary>
    /// Messages pane: grid column 0 holds the controllers' messages (MessagesList),
    /// column 1 the counters' messages (MessagesList2); MainWindow chooses the column shown.
    /// </summary>
    public partial class MessagesWnd : DockableContent
    {
        public MainWindow Main;
        /// <summary>
        /// What was chosen last: 0 - a controller, 1 - a counter.
        /// </summary>
        public int LastChoosen = 0;
        GridViewColumnHeader _CurSortCol = null;
        SortAdorner _CurAdorner = null;
        GridViewColumnHeader _CurSortCol2 = null;
        SortAdorner _CurAdorner2 = null;

        public MessagesWnd()
        {
            InitializeComponent();
            StateChanged += new RoutedEventHandler(MyStateChanged);
        }

        public void MyStateChanged(object sender, RoutedEventArgs e)
        {
            // The check in the "Вид" menu follows whether the pane is hidden.
            if (Main == null) return;
            Main.View_Messages.IsChecked = State != DockableContentState.Hidden;
        }

        private void ShowType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Main == null) return;
            switch (ShowType.SelectedIndex)
            {
                case 0:
                    if (LastChoosen == 0) Main.ShowControllerMessages(Main.LastController);
                    else Main.ShowCounterMessages(Main.LastCounter);
                    break;
                case 1:
                    Main.ShowAllControllersMessages();
                    break;
                case 2:
                    Main.ShowAllCountersMessages();
                    break;
            }
        }

        public void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            Sort(MessagesList, sender as GridViewColumnHeader, ref _CurSortCol, ref _CurAdorner);
        }

        public void GridViewColumnHeader_Click2(object sender, RoutedEventArgs e)
        {
            Sort(MessagesList2, sender as GridViewColumnHeader, ref _CurSortCol2, ref _CurAdorner2);
        }

        /// <summary>
        /// Sorts by a column whose field name is in the header's Tag; a repeated click reverses the direction.
        /// </summary>
        private void Sort(ListView List, GridViewColumnHeader column, ref GridViewColumnHeader CurSortCol, ref SortAdorner CurAdorner)
        {
            if (CurSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(CurSortCol).Remove(CurAdorner);
                List.Items.SortDescriptions.Clear();
            }
            ListSortDirection newDir = ListSortDirection.Ascending;
            if (CurSortCol == column && CurAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;
            CurSortCol = column;
            CurAdorner = new SortAdorner(CurSortCol, newDir);
            // The header of a pane not shown yet has no adorner layer: then the list is sorted without an arrow.
            AdornerLayer Layer = AdornerLayer.GetAdornerLayer(CurSortCol);
            if (Layer != null) Layer.Add(CurAdorner);
            List.Items.SortDescriptions.Add(new SortDescription(column.Tag as string, newDir));
        }
    }
}
