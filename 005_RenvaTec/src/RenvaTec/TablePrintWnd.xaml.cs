/*
 * Prints the FlowDocument in DocReader and can resize an attached profile graph gr to fit the
 * page. Whether the dialog is confirmed or cancelled, the document pages and the graph are fitted
 * to the printer's printable area. Only a confirmed dialog sends the document, with a job title
 * that differs in demo mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Printing;
using Microsoft.Win32;

namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for TablePrintWnd.xaml
    /// </summary>

    public partial class TablePrintWnd : Window
    {
        /// <summary>
        /// Stays null unless a caller attaches a graph; every use checks for null first.
        /// </summary>
        public GraphTry.ProfilrGraph gr;
        public TablePrintWnd()
        {
            InitializeComponent();
            gr = null;

        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.PrintDialog pd = new System.Windows.Controls.PrintDialog();
            pd.PageRangeSelection = PageRangeSelection.AllPages;
            pd.UserPageRangeEnabled = true;
            if (pd.ShowDialog() == true)
            {
                // Page size and a single fixed column equal to the printable area make the
                // paginator break the document at page bounds.
                DocReader.Document.PageHeight = pd.PrintableAreaHeight;
                DocReader.Document.PageWidth = pd.PrintableAreaWidth;
                DocReader.Document.ColumnWidth = pd.PrintableAreaWidth;
                DocReader.Document.IsColumnWidthFlexible = false;
                if (gr!=null)
                {
                    // Scales uniformly by the smaller ratio to keep proportions: a 1400×700 graph
                    // on a 700×1000 area gives dx 0.5 and dy about 1.43, so it becomes 700×350.
                    // Both graph areas are notified before the redraw.
                    double dx=pd.PrintableAreaWidth / gr.ActualWidth;
                    double dy=pd.PrintableAreaHeight / gr.ActualHeight;
                    double dxy=Math.Min(dx, dy);
                    gr.Height = gr.ActualHeight*dxy;
                    gr.Width = gr.ActualWidth*dxy;
                    gr.LineArea.OnDatumChanged();
                    gr.GistArea.OnDatumChanged();
                    gr.InvalidateVisual();
                }
                IDocumentPaginatorSource idpSource = DocReader.Document;
                if (MainWindow.DemoMode)
                    pd.PrintDocument(idpSource.DocumentPaginator, "Отчет - АСКУЭ Мираж (Демо)");
                else
                    pd.PrintDocument(idpSource.DocumentPaginator, "Отчет - АСКУЭ Мираж");
            }
            else
            {
                // Cancelling still applies the dialog's default printable area, so the on-screen
                // layout matches the printed one.
                DocReader.Document.PageHeight = pd.PrintableAreaHeight;
                DocReader.Document.PageWidth = pd.PrintableAreaWidth;
                DocReader.Document.ColumnWidth = pd.PrintableAreaWidth;
                DocReader.Document.IsColumnWidthFlexible = false;
                if (gr != null)
                {
                    double dx = pd.PrintableAreaWidth / gr.ActualWidth;
                    double dy = pd.PrintableAreaHeight / gr.ActualHeight;
                    double dxy = Math.Min(dx, dy);
                    gr.Height = gr.ActualHeight * dxy;
                    gr.Width = gr.ActualWidth * dxy;
                    gr.LineArea.OnDatumChanged();
                    gr.GistArea.OnDatumChanged();
                    gr.InvalidateVisual();
                }
            }
    }

        /// <summary>
        /// Each time the window is activated, the line area is refreshed and the graph redrawn.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (gr != null)
            {
                gr.LineArea.OnDatumChanged();
                gr.InvalidateVisual();
            }
        }
    }
}
