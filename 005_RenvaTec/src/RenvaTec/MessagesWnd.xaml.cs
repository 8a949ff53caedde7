using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AvalonDock;

namespace RenvaTec
{
    /// <summary>
    /// Панель сообщений: столбец 0 сетки - сообщения контроллеров (MessagesList),
    /// столбец 1 - сообщения счетчиков (MessagesList2); показываемый столбец выбирает MainWindow.
    /// </summary>
    public partial class MessagesWnd : DockableContent
    {
        public MainWindow Main;
        /// <summary>
        /// Что выбрано последним: 0 - контроллер, 1 - счетчик.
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
            // Отметка в меню "Вид" следует за тем, скрыта ли панель.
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
        /// Сортировка по столбцу, имя поля - в Tag заголовка; повторный щелчок меняет направление.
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
            // Заголовок ещё не показанной панели не имеет слоя украшений: тогда сортируется без стрелки.
            AdornerLayer Layer = AdornerLayer.GetAdornerLayer(CurSortCol);
            if (Layer != null) Layer.Add(CurAdorner);
            List.Items.SortDescriptions.Add(new SortDescription(column.Tag as string, newDir));
        }
    }
}
