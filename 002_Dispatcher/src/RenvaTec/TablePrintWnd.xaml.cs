/*
 * Shows a graph control `gr` inside a FlowDocument reader and prints the document. The print menu
 * handler sizes the document pages and columns to the chosen printer's printable area. It also
 * scales `gr` uniformly so it fits one page, asks its line and bar areas to recompute, and only
 * prints if the dialog was confirmed. `gr` starts null and is assigned from outside; every use
 * checks it for null first. Activating the window redraws the line area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GraphTry;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using Paragraph = System.Windows.Documents.Paragraph;
using FontStyle = System.Windows.FontStyle;

using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using System.Windows.Media.Effects;

namespace RenvaTec
{
    public partial class TablePrintWnd
    {
        /// <summary>
        /// Graph to print; null until a caller assigns it.
        /// </summary>
        public ProfilrGraph gr;
        public  TablePrintWnd()
        {
            InitializeComponent();
            gr = null;

        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            
                // Printable area sizes come from the dialog's default printer even when the dialog
                // is cancelled.
                PrintDialog PD = new PrintDialog();

                PD.PageRangeSelection = PageRangeSelection.AllPages;
                PD.UserPageRangeEnabled = true;

                if (PD.ShowDialog().GetValueOrDefault())
                {
                    DocReader.Document.PageHeight = PD.PrintableAreaHeight;
                    DocReader.Document.PageWidth = PD.PrintableAreaWidth;
                    DocReader.Document.ColumnWidth = PD.PrintableAreaWidth;
                    DocReader.Document.IsColumnWidthFlexible = false;
                    if (gr != null)
                    {
                        // Uses the smaller of the width and height ratios, so the graph keeps its
                        // aspect ratio and fits both ways: a 700x1000 area and a 1400x500 graph
                        // give k1=0.5, k2=2, k=0.5, so the graph becomes 700x250.
                        double k1 = PD.PrintableAreaWidth / gr.ActualWidth;
                        double k2 = PD.PrintableAreaHeight / gr.ActualHeight;
                        double k = Math.Min(k1,k2);
                        gr.Height = gr.ActualHeight*k;
                        gr.Width = gr.ActualWidth*k;
                        // Both areas recompute from the new size before the visual is redrawn and
                        // paginated.
                        gr.LineArea.OnDatumChanged();
                        gr.GistArea.OnDatumChanged();
                        gr.InvalidateVisual();
                    }

                    
                    PD.PrintDocument(((IDocumentPaginatorSource)DocReader.Document).DocumentPaginator, "График - АСКУЭ Мираж");
                }else
                {
                    // A cancelled dialog still applies the same page sizing and graph scaling, but
                    // nothing is printed.
                    DocReader.Document.PageHeight = PD.PrintableAreaHeight;
                    DocReader.Document.PageWidth = PD.PrintableAreaWidth;
                    DocReader.Document.ColumnWidth = PD.PrintableAreaWidth;
                    DocReader.Document.IsColumnWidthFlexible = false;
                    if (gr != null)
                    {
                        double k1 = PD.PrintableAreaWidth / gr.ActualWidth;
                        double k2 = PD.PrintableAreaHeight / gr.ActualHeight;
                        double k = Math.Min(k1, k2);
                        gr.Height = gr.ActualHeight * k;
                        gr.Width = gr.ActualWidth * k;
                        gr.LineArea.OnDatumChanged();
                        gr.GistArea.OnDatumChanged();
                        gr.InvalidateVisual();
                    }
                }
        }


        /// <summary>
        /// Each activation makes the line area recompute and redraws the graph, for example after a
        /// print has resized it.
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
