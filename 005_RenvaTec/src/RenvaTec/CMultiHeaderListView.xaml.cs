/*
 * Provides a list view whose header is a grid of nested, resizable cells. Callers build a tree of
 * CHeaderNode objects with AddColumn and AddSubColumn, optionally binding leaf nodes to GridView
 * columns of PART_List, then call Refresh to lay the tree out into PART_Header rows and columns.
 * Refresh sets RefreshMode while it rebuilds. Each node's splitter handler copies header cell
 * widths into the bound list column, or after a double click copies the auto-sized list width
 * back. Clicking a bound cell sorts the list through the host's shared _CurSortNode and
 * _CurAdorner, and the right-click menu hides or shows cells through Collapse and Expand before
 * calling Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;

namespace RenvaTec
{
    public partial class CMultiHeaderListView : UserControl
    {
        /// <summary>
        /// Root header nodes in display order; Refresh walks this tree to rebuild the header grid,
        /// so nodes added here appear only after the next Refresh.
        /// </summary>
        public List<CHeaderNode> Columns;
        /// <summary>
        /// True only while Refresh rebuilds the grid, so splitter layout handlers do not copy
        /// transient header widths into the list columns.
        /// </summary>
        public bool RefreshMode;
        /// <summary>
        /// Node whose cell currently carries the sort arrow, or null before the first sort; a
        /// second click on the same node reverses the direction.
        /// </summary>
        public CHeaderNode _CurSortNode;
        /// <summary>
        /// Adorner drawn on _CurSortNode's border; its Direction is the only record of the current
        /// sort direction.
        /// </summary>
        public SortAdorner _CurAdorner;

        public CMultiHeaderListView()
        {
            InitializeComponent();
            Columns = new List<CHeaderNode>();
        }

        /// <summary>
        /// Rebuilds PART_Header from scratch. Each root gets a grid column (zero wide when hidden),
        /// lays out its subtree via CreateNode, and gets a right-aligned splitter in the last grid
        /// column it occupies. A 20 pixel tail column follows the last root.
        /// </summary>
        public void Refresh()
        {
            RefreshMode = true;

            // All borders and splitters are removed here and re-added below from the Columns tree.
            PART_Header.Children.Clear();
            // Перегенерируем заголовки
            if (PART_Header.Children.Count > 1)
                PART_Header.Children.RemoveRange(1, PART_Header.Children.Count - 1);
            PART_Header.RowDefinitions.Clear();
            PART_Header.ColumnDefinitions.Clear();

            // count is overwritten by each CreateNode call and then holds the number of grid
            // columns the root just laid out spans.
            int count = 0;
            double Height0 = 0;
            for ( int i = 0; i < this.Columns.Count; i++ )
            {
                ColumnDefinition cd = new ColumnDefinition();
                PART_Header.ColumnDefinitions.Add(cd);
                if ( Columns[i].border.Visibility == Visibility.Visible)
                cd.Width = new GridLength(Columns[i].Width, GridUnitType.Pixel);
                else
                    cd.Width = new GridLength(0, GridUnitType.Pixel);
                // CreateNode expects the column just added to be the last one, since it places
                // this root there and appends further columns for its other children.
                Columns[i].CreateNode(0, ref count, ref Height0 );
                GridSplitter gs = new GridSplitter();
                gs.HorizontalAlignment = HorizontalAlignment.Right;
                gs.VerticalAlignment = VerticalAlignment.Stretch;
                gs.Width = 3.0;
                gs.Opacity = 0.1;
                // Both handlers belong to the node, so dragging or double-clicking this splitter
                // acts on this root's bound list column.
                gs.LayoutUpdated += Columns[i].splitter_LayoutUpdated;
                gs.MouseDoubleClick += Columns[i].splitter_MouseDoubleClick;
                
                Grid.SetRow(gs, 0);
                Grid.SetColumn(gs, PART_Header.ColumnDefinitions.Count - 1);
                // A root with no children or a single leaf child yields count 1, so its splitter
                // spans every row (the grid clamps 100 to the rows that exist); a wider root only
                // gets one in row 0, since its children add their own lower splitters.
                if (count == 1)
                    Grid.SetRowSpan(gs, 100);
                PART_Header.Children.Add(gs);
            }
            // Добавляем хвост (пустая колонка)
            ColumnDefinition tail = new ColumnDefinition();
            tail.Width = new GridLength(20, GridUnitType.Pixel);
            PART_Header.ColumnDefinitions.Add(tail);
            RefreshMode = false;
        }

        /// <summary>
        /// Creates a root node sharing this control's header grid, GridView and host, without a
        /// list column (ListColumnIndex stays -1), so it only groups subcolumns or shows text. Rows
        /// becomes the border's row span so a shallow cell can reach down to deeper header rows.
        /// Vertical orientation rotates the caption by -90 degrees here; AddSubColumn only stores
        /// the orientation.
        /// </summary>
        public CHeaderNode AddColumn(string ColumnName, double Width, double Height, Orientation orientation, int Rows)
        {
            CHeaderNode hn = new CHeaderNode();
            Columns.Add(hn);
            hn.HeaderCtrl = PART_Header;
            hn.Header = ColumnName;
            hn.Rows = Rows;
            hn.Width = Width;
            hn.Height = Height;
            hn.List = PART_List.View as GridView;
            hn.Host = this;
            hn.Orientation = orientation;
 
                Grid.SetRowSpan(hn.border, Rows);
                if (orientation == Orientation.Vertical)
                    hn.Body.LayoutTransform = new RotateTransform(-90);
           
            return hn;
        }

        /// <summary>
        /// Adds a root node that is also bound to a new GridView column at the end of the list's
        /// columns, so list column order follows the order of binding calls, not the header tree.
        /// tag becomes the item text in the right-click column menu; a null tag leaves the column
        /// out of that menu.
        /// </summary>
        public CHeaderNode AddColumn(string ColumnName, double Width, double Height,
            Orientation orientation, int Rows, Binding binding, object tag)
        {
            CHeaderNode node = AddColumn(ColumnName, Width, Height, orientation, Rows);
            GridView gv = PART_List.View as GridView;
            GridViewColumn gvc = new GridViewColumn();
            gvc.Width = Width;
            gvc.DisplayMemberBinding = binding;
            GridViewColumnHeader vhd = new GridViewColumnHeader();
            vhd.Tag = tag;
            vhd.Content = ColumnName;
            gvc.Header = vhd;
            node.List = PART_List.View as GridView;
            // Read before the Add, so it equals the new column's index.
            node.ListColumnIndex = gv.Columns.Count;
            gv.Columns.Add(gvc);

            return node;
        }

        /// <summary>
        /// Keeps the header aligned with the scrolled list by arranging the header grid shifted
        /// left by the horizontal offset; scrolling 50 pixels right arranges it at x = -50.
        /// </summary>
        private void PART_List_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            Rect newMargin = new Rect(-e.HorizontalOffset, 0, PART_Header.ActualWidth, PART_Header.ActualHeight);
            PART_Header.Arrange(newMargin);
        }

        /// <summary>
        /// Returns the first node, searching roots in order and each subtree depth first, whose
        /// ListColumnIndex equals Column, or null when no node is bound to that list column.
        /// </summary>
        public CHeaderNode GetHeaderNode(int Column)
        {
            CHeaderNode node = null;
            for (int i = 0; i < Columns.Count; i++)
            {
                node = Columns[i].GetNode(Column);
                if (node != null)
                    break;
            }
            return node;
        }

        /// <summary>
        /// One header cell and its subtree; every node shares the header grid, GridView and host
        /// references copied from its parent, and nodes created with a binding map to a GridView
        /// column through ListColumnIndex.
        /// </summary>
        public class CHeaderNode
        {
            /// <summary>
            /// -1 when idle; after a splitter double click it holds this node's list column index
            /// until the next layout pass copies the auto-sized width into the header column.
            /// </summary>
            private int AutoArrangeMode = -1;
            public string Header;
            public CHeaderNode Parent;
            public List<CHeaderNode> Children;
            /// <summary>
            /// Width of the cell's grid column when laid out; the splitter handler keeps it in step
            /// with the drawn width, and Collapse saves the last width here so Expand can restore
            /// the list column.
            /// </summary>
            public double Width;
            /// <summary>
            /// Height of the header row this node creates when it is the first node to reach its
            /// depth.
            /// </summary>
            public double Height;
            public Border border;
            public TextBlock Body;
            public Grid HeaderCtrl;
            public CMultiHeaderListView Host;
            public Orientation Orientation;
            /// <summary>
            /// Row span given to the border, letting a cell reach lower header rows.
            /// </summary>
            public int Rows;

            public GridView List;
            /// <summary>
            /// Index into List.Columns, or -1 for a header-only node; splitter, sort and collapse
            /// logic skip list updates when it is -1.
            /// </summary>
            public int ListColumnIndex;

            public CHeaderNode()
            {
                Header = "Колонка";
                Parent = null;
                Children = new List<CHeaderNode>();
                Width = 100;
                Height = 23;
                border = new Border();
                Body = new TextBlock();
                border.Child = Body;
                border.HorizontalAlignment = HorizontalAlignment.Stretch;
                border.VerticalAlignment = VerticalAlignment.Stretch;
                border.BorderThickness = new Thickness(0.5);
                border.BorderBrush = Brushes.DarkGray;
                border.Background = new SolidColorBrush(new Color() { R = 240, G = 240, B = 240 });

                LinearGradientBrush gradBrush = new LinearGradientBrush();

                gradBrush.EndPoint = new System.Windows.Point(0.504, 1.5);
                gradBrush.StartPoint = new System.Windows.Point(0.504, 0.03);
                gradBrush.GradientStops.Add(new GradientStop(Colors.LightGray, 0));
                gradBrush.GradientStops.Add(new GradientStop(Colors.Gray, 0.567));

                // Replaces the DarkGray brush set above, so borders are drawn with this gradient.
                border.BorderBrush = gradBrush;

                // Copies the default caption now; CreateNode copies Header again, so later changes
                // to Header appear after Refresh.
                Body.Text = Header;
                Body.Name = "PART_Body";
                Body.HorizontalAlignment = HorizontalAlignment.Center;
                Body.VerticalAlignment = VerticalAlignment.Center;
                Body.TextAlignment = TextAlignment.Center;
                Orientation = Orientation.Horizontal;
                ListColumnIndex = -1;

                border.MouseRightButtonDown += border_MouseRightButtonDown;
                border.MouseLeftButtonDown += border_MouseLeftButtonDown;
            }

            /// <summary>
            /// Appends an unbound child that inherits HeaderCtrl, List and Host from this node, so
            /// the parent must already belong to a host. The child keeps the default width of 100
            /// and is laid out only on the next Refresh.
            /// </summary>
            public CHeaderNode AddSubColumn(string SubColumnName, Orientation Orientation, int Rows)
            {
                CHeaderNode hn = new CHeaderNode();
                hn.Header = SubColumnName;
                Children.Add(hn);
                hn.HeaderCtrl = HeaderCtrl;
                hn.Rows = Rows;
                hn.List = List;
                hn.Parent = this;
                hn.Host = Host;
                hn.Orientation = Orientation;
                Grid.SetRowSpan(hn.border, Rows);
                return hn;
            }

            /// <summary>
            /// Also appends a GridView column bound to binding; no width is set on it, so it keeps
            /// GridViewColumn's default until the splitter handler copies the header width over.
            /// </summary>
            public CHeaderNode AddSubColumn(string SubColumnName, Orientation Orientation,
                int Rows, Binding binding, object tag)
            {
                CHeaderNode node = AddSubColumn(SubColumnName, Orientation, Rows);
                node.List = List;
                // Taken before the Add, so it is the new column's index.
                node.ListColumnIndex = List.Columns.Count;
                GridViewColumn gvc = new GridViewColumn();
                gvc.DisplayMemberBinding = binding;
                GridViewColumnHeader vhd = new GridViewColumnHeader();
                vhd.Tag = tag;
                vhd.Content = SubColumnName;
                gvc.Header = vhd;
                List.Columns.Add(gvc);
                return node;
            }

            /// <summary>
            /// Places this node's border at row Depth in the last grid column, adding a row of this
            /// node's Height when Depth is past the existing rows, then lays out the children one
            /// level lower. The first child shares this node's column and each later child appends
            /// a new column, so the node spans the sum of its children's spans, or one column as a
            /// leaf; that span is returned through Columns. Example: a node over two leaves spans
            /// 2, and a node over that node plus one leaf spans 3.
            /// </summary>
            public void CreateNode(int Depth, ref int Columns, ref double Height)
            {
                int ThisColumn = HeaderCtrl.ColumnDefinitions.Count - 1;
                // Добавляем строку
                int rows = HeaderCtrl.RowDefinitions.Count;
                if (Depth >= rows)
                {
                    // Создаём новую строку
                    RowDefinition rd = new RowDefinition();
                    HeaderCtrl.RowDefinitions.Add(rd);
                    rd.Height = new GridLength(this.Height, GridUnitType.Pixel);
                }
                // Создаём ячейку для текущей колонки
                Body.Text = Header;
                // Header may have changed since construction, so the caption is refreshed before
                // placing the cell.
                Grid.SetColumn(border, ThisColumn);
                Grid.SetRow(border, Depth);
                HeaderCtrl.Children.Add(border);
                // Ячейки субколонок
                int i;
                int Column0 = 0;
                int MaxColumn = 0;
                for (i = 0; i < Children.Count; i++)
                {
                    if (i > 0)
                    { 
                        ColumnDefinition cd = new ColumnDefinition();
                        HeaderCtrl.ColumnDefinitions.Add(cd);
                        // Later children get their own column sized from their Width, or zero wide
                        // when hidden; the first child reuses the current column, which is zeroed
                        // if that child is hidden.
                        if (Children[i].border.Visibility == Visibility.Visible)
                            cd.Width = new GridLength(Children[i].Width, GridUnitType.Pixel);
                        else
                            cd.Width = new GridLength(0, GridUnitType.Pixel);
                    }
                    else
                    if (Children[i].border.Visibility != Visibility.Visible)
                        HeaderCtrl.ColumnDefinitions[HeaderCtrl.ColumnDefinitions.Count-1].Width = new GridLength(0, GridUnitType.Pixel);
                        
                    Children[i].CreateNode(Depth + 1, ref Column0, ref Height);
                    // Column0 now holds the span of the child just laid out.
                    MaxColumn += Column0;
                    GridSplitter gs = new GridSplitter();
                    gs.HorizontalAlignment = HorizontalAlignment.Right;
                    gs.VerticalAlignment = VerticalAlignment.Stretch;
                    gs.Width = 3;
                    gs.Opacity = 0.1;
                    gs.LayoutUpdated += Children[i].splitter_LayoutUpdated;
                    gs.MouseDoubleClick += Children[i].splitter_MouseDoubleClick;
                    // The child's splitter starts at the child's row and runs down every lower
                    // row, in the last column the child occupies, so dragging it resizes that
                    // column.
                    Grid.SetRow(gs, Depth + 1);
                    Grid.SetColumn(gs, HeaderCtrl.ColumnDefinitions.Count - 1);
                    Grid.SetRowSpan(gs, 100);

                    HeaderCtrl.Children.Add(gs);
                }
                // A leaf has no children and reports a span of 1.
                Columns = Math.Max(Children.Count, MaxColumn);
                if (Columns == 0)
                    Columns = 1;
                Grid.SetColumnSpan(border, Columns);
            }

            /// <summary>
            /// Runs on every layout pass of the splitter. Normally it copies the header cell's
            /// drawn width into the bound list column minus 0.4 pixels and keeps Width in step; a
            /// cell 0.4 wide or less, such as a zero-wide hidden column, sets the list column to 0.
            /// Example: a border 120.4 wide gives Width 120.4 and a list column of 120.
            /// </summary>
            public void splitter_LayoutUpdated(object sender, EventArgs e)
            {
                // Pending auto-size from a double click: the auto-sized list column's ActualWidth
                // plus 1.3 becomes the header column width, and the mode is cleared so this
                // happens once.
                if (AutoArrangeMode != -1 && AutoArrangeMode == ListColumnIndex)
                {
                    HeaderCtrl.ColumnDefinitions[Grid.GetColumn(border)].Width = new GridLength(List.Columns[ListColumnIndex].ActualWidth + 1.3, GridUnitType.Pixel);
                    AutoArrangeMode = -1;
                    return;
                }

                // Skipped during Refresh, while grid columns are being rebuilt.
                if (Host.RefreshMode)
                    return;
                    if (List == null)
                    return;
                
                if (ListColumnIndex == -1)
                    return;
                if (border.ActualWidth > 0.4)
                {
                        Width = border.ActualWidth;
                    List.Columns[ListColumnIndex].Width = Width - 0.4;
                }
                else
                        List.Columns[ListColumnIndex].Width = 0;
                    
            }

            /// <summary>
            /// A NaN width makes the GridViewColumn size to its content; the flag tells the next
            /// layout pass to copy that width back into the header. Header-only nodes ignore the
            /// double click.
            /// </summary>
            public void splitter_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (ListColumnIndex == -1)
                    return;
                AutoArrangeMode = ListColumnIndex;
                List.Columns[ListColumnIndex].Width = double.NaN;
            }


            /// <summary>
            /// Builds a fresh checkable menu of the list columns whose header Tag is not null,
            /// using the Tag as item text and the column index as item Tag; an item is checked when
            /// the node bound to that column is visible. The menu opens over the header grid, and
            /// its items do not depend on which cell was right-clicked.
            /// </summary>
            public void border_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                ContextMenu m = new ContextMenu();
                GridView gv = List;
                for (int i = 0; i < gv.Columns.Count; i++)
                {
                    if (((GridViewColumnHeader)gv.Columns[i].Header).Tag != null)
                    {
                        MenuItem mi = new MenuItem();
                        mi.Header = ((GridViewColumnHeader)gv.Columns[i].Header).Tag;
                        mi.IsCheckable = true;
                        mi.Click += Header_Click;
                        mi.Tag = i;
                        CHeaderNode hn = Host.GetHeaderNode(i);
                        if(hn.border.IsVisible)
                            mi.IsChecked = true;
                        m.Items.Add(mi);
                    }
                }
                m.PlacementTarget = HeaderCtrl;
                m.IsOpen = true;
            }

            /// <summary>
            /// Sorts the list by the bound column's DisplayMemberBinding path, which must be a
            /// Binding. The earlier arrow and sort description are removed first, so one sort is
            /// active at a time. Clicking the same cell again flips the direction read from the
            /// current adorner; clicking another cell starts ascending. Header-only nodes do
            /// nothing.
            /// </summary>
            public void border_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (ListColumnIndex == -1)
                    return;
                string binding = ((Binding)List.Columns[ListColumnIndex].DisplayMemberBinding).Path.Path;
                if (Host._CurSortNode != null)
                {
                    System.Windows.Documents.AdornerLayer.GetAdornerLayer(Host._CurSortNode.border).Remove(Host._CurAdorner);
                    Host.PART_List.Items.SortDescriptions.Clear();
                }

                System.ComponentModel.ListSortDirection dir = System.ComponentModel.ListSortDirection.Ascending;
                if (Host._CurSortNode == this)
                {
                    if (Host._CurAdorner.Direction == System.ComponentModel.ListSortDirection.Ascending)
                        dir = System.ComponentModel.ListSortDirection.Descending;
                    else
                        dir = System.ComponentModel.ListSortDirection.Ascending;
                }
                // Stored on the host so the next click, on any cell, can remove this arrow and
                // sort.
                Host._CurSortNode = this;
                Host._CurAdorner = new SortAdorner(Host._CurSortNode.border, dir);
                System.Windows.Documents.AdornerLayer.GetAdornerLayer(Host._CurSortNode.border).Add(Host._CurAdorner);
                Host.PART_List.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(binding, dir));
            }

            /// <summary>
            /// The item Tag holds the list column index set when the menu was built. A checked item
            /// re-shows a hidden node and its hidden ancestors, with Expand giving the list column
            /// the saved Width before the header width is reset to 100; an unchecked item collapses
            /// the node. Refresh then rebuilds the grid with the new visibility.
            /// </summary>
            private void Header_Click(object sender, RoutedEventArgs e)
            {
                MenuItem item = (sender as MenuItem);
                int it = (int)item.Tag;
                CHeaderNode hn = Host.GetHeaderNode(it);
                if (item.IsChecked)
                {
                    if (hn.border.Visibility == Visibility.Hidden)
                    {
                        
                            hn.Expand();
                        hn.Width = 100.0;
                    }
                }
                else
                {
                    hn.Collapse();
                }
                Host.Refresh();
            }
            /// <summary>
            /// Find the node index recursively
            /// </summary>
            /// <param name="Column"></param>
            /// <returns></returns>
            public CHeaderNode GetNode(int Column)
            {
                CHeaderNode N = null;
                // A node bound to Column is returned before its children are searched; otherwise
                // the first match in child order wins.
                if (ListColumnIndex == Column)
                    return this;

                for (int i = 0; i < Children.Count; i++)
                {
                    N = Children[i].GetNode(Column);
                    if (N != null)
                        break;
                }
                return N;
            }

            /// <summary>
            /// Collapse the node and child subnodes if all childs collapsed
            /// </summary>
            public void Collapse()
            {
                // Saves the drawn width so Expand can give the list column the same width back.
                Width = this.border.ActualWidth;
                if (ListColumnIndex != -1)
                    List.Columns[ListColumnIndex].Width = 0;

                // Hidden keeps the border in the grid; Refresh then gives its column zero width.
                border.Visibility = Visibility.Hidden;

                // When this was the last visible sibling, the parent collapses too, and so on up
                // the tree; hiding both children of a two-child group hides the group cell after
                // the second.
                if (Parent != null)
                {
                    int Col = 0;
                    for (; Col < Parent.Children.Count; Col++)
                        if (Parent.Children[Col].border.Visibility == Visibility.Visible)
                            break;
                    if (Col >= Parent.Children.Count)
                    {
                        Parent.Collapse();
                    }
                }
            }

            /// <summary>
            /// Recursive expand all node to root
            /// </summary>
            public void Expand()
            {
                if (ListColumnIndex != -1)
                    List.Columns[ListColumnIndex].Width = Width;

                border.Visibility = Visibility.Visible;

                // Showing a child also shows its hidden ancestors, so the group cells above it
                // reappear with it.
                if (Parent != null)
                    if (Parent.border.Visibility != Visibility.Visible)
                        Parent.Expand();
            }
        }
        /// <summary>
        /// Draws a small black triangle near the right edge of a header cell to show the sort
        /// direction, which is fixed at construction; a new adorner is made for each sort click.
        /// </summary>
        public class SortAdorner : System.Windows.Documents.Adorner
        {
            public System.ComponentModel.ListSortDirection Direction
            {
                get;
                private set;
            }
            public SortAdorner(UIElement element, System.ComponentModel.ListSortDirection dir)
                : base(element)
            {
                this.Direction = dir;
            }

            /// <summary>
            /// Ascending is a 10 by 5 triangle pointing down, descending one pointing up.
            /// </summary>
            private static readonly System.Windows.Media.Geometry _AscGeometry = System.Windows.Media.Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");
            private static readonly System.Windows.Media.Geometry _DescGeometry = System.Windows.Media.Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");

            protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);

                Size renderSize = this.AdornedElement.RenderSize;
                // Cells narrower than 20 pixels get no arrow, leaving room for the 10-wide
                // triangle placed 15 pixels from the right.
                if (renderSize.Width < 20)
                    return;
                // Example: a 100 by 23 cell puts the triangle's origin at (85, 9), so it ends 5
                // pixels from the right edge and is vertically centered.
                drawingContext.PushTransform(new System.Windows.Media.TranslateTransform(this.AdornedElement.RenderSize.Width - 15, (((this.AdornedElement.RenderSize.Height) - 5)) / 2));

                drawingContext.DrawGeometry(System.Windows.Media.Brushes.Black, null, this.Direction == System.ComponentModel.ListSortDirection.Ascending ? _AscGeometry : _DescGeometry);
                drawingContext.Pop();
            }
        }
    }
}
