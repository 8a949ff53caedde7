/*
 * Hosts a profile graph as a dockable document and passes print, export and date-range changes to
 * a GraphicWndListener, doing nothing while Listener is null. The line and histogram buttons
 * switch the graph view directly. The checkbox turns the end date off and on and resends the range
 * each time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dispatcher.Dialogs;
using Microsoft.Win32;


namespace Dispatcher
{
    /// <summary>
    /// Логика взаимодействия для GraphicWnd.xaml
    /// </summary>
    public partial class GraphicWnd : AvalonDock.DocumentContent
    {
        public GraphicWndListener Listener = null;
        public GraphicWnd()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Once the document has loaded, the title is copied into the measure label and both graph
        /// areas are put in mix mode.
        /// </summary>
        private void DocumentContent_Loaded(object sender, RoutedEventArgs e)
        {
            MeasureName.Text = this.Title;
            ProfileGraph.LineArea.MixMode = true;
            ProfileGraph.GistArea.MixMode = true;
        }
        #region Кнопки печати, экспорта и выбора диапазона дат
       
        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Listener != null)
            {
                Listener.Print(this);
            }
        }

        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Listener != null)
            {
                Listener.Export(this);
            }
        }
       
        /// <summary>
        /// A picker with no selection falls back to the date it displays. The checkbox handlers
        /// also call this handler with null arguments, which it ignores.
        /// </summary>
        private void TillDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            DateTime from = FromDate.SelectedDate ?? FromDate.DisplayDate;
            DateTime till = TillDate.SelectedDate ?? TillDate.DisplayDate;
            bool unlimited = checkBox1.IsChecked ?? false;
            if (Listener != null)
            {
                Listener.DateChanged(from, till, unlimited);
            }
        }
        #endregion

        private void ProfileShowLine_Click(object sender, RoutedEventArgs e)
        {
            ProfileGraph.ShowLine();
        }

        private void ProfileShowGist_Click(object sender, RoutedEventArgs e)
        {
            ProfileGraph.ShowGistogram();
        }

        /// <summary>
        /// Checking marks the range as unlimited: the end date picker is disabled and the listener
        /// is told at once.
        /// </summary>
        private void checkBox1_Checked(object sender, RoutedEventArgs e)
        {
            TillDate.IsEnabled = false;
            TillDate_SelectedDateChanged(null, null);  
        }

        private void checkBox1_Unchecked(object sender, RoutedEventArgs e)
        {
            TillDate.IsEnabled = true;
            TillDate_SelectedDateChanged(null, null);
        }
    }
}
