// Замена библиотеки AvalonDock 1.x (менеджер панелей главного окна программ 002, 005 и 007).
// Написана по вызывающему коду: только типы и члены, которыми пользуются программы.
// Панели делят место по долям (границу между ними можно тянуть мышью), панель показывает
// содержимое вкладками; перетаскивания панелей и плавающих окон нет.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace AvalonDock
{
    /// <summary>
    /// Imitates the AvalonDock 1.x docking manager with plain WPF controls. DockablePane and
    /// DocumentPane are tab controls that send item changes, tab preparation and selection changes
    /// to the shared Tabs helper. Tabs links each ManagedContent to its pane and tab, lets only
    /// shown content be the selected tab, and collapses a side pane that has nothing shown. Show,
    /// Hide and Close only flip the Shown flag and the tab's visibility, or remove the content from
    /// its pane; DockableContent raises StateChanged when that flag changes. ResizingPanel splits
    /// its non-empty children by weights and lets the mouse drag the border between two neighbours.
    /// In this stub State is only Hidden or Docked, while AvalonDock 1.x also has states such as
    /// floating and auto-hidden, and no pane can be dragged or floated.
    /// </summary>
    public enum DockableContentState { Hidden, Docked }

    /// <summary>Куда можно пристыковать панель. Программы 002 и 007 пишут числом 191 (= Dockable).</summary>
    [Flags]
    public enum DockableStyle { Left = 1, Right = 2, Top = 4, Bottom = 8, Dockable = 191 }

    /// <summary>Содержимое панели (вкладка): заголовок, показ, скрытие, закрытие.</summary>
    public class ManagedContent : ContentControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(ManagedContent));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        internal TabControl Pane;   // панель, где содержимое стоит (после Close - где стояло)
        internal TabItem Tab;       // его вкладка в этой панели
        internal bool Shown = true;
        bool closing;

        /// <summary>Показывает содержимое (закрытое возвращает в прежнюю панель) и делает его текущей вкладкой.</summary>
        public void Show()
        {
            if (Pane != null && !Pane.Items.Contains(this))
                Pane.Items.Add(this);
            SetShown(true);
        }

        /// <summary>Скрывает содержимое: оно остаётся в панели, вкладка убирается.</summary>
        public void Hide()
        {
            SetShown(false);
        }

        /// <summary>Скрывает содержимое и убирает его из панели.</summary>
        public void Close()
        {
            if (closing) return;    // обработчик StateChanged может закрыть его ещё раз
            closing = true;
            try
            {
                SetShown(false);
                if (Pane != null) Pane.Items.Remove(this);
            }
            finally { closing = false; }
        }

        public virtual void Activate()
        {
            Show();
            Focus();
        }

        void SetShown(bool shown)
        {
            bool changed = Shown != shown;
            Shown = shown;
            if (Tab != null) Tab.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (Pane != null && shown && Pane.Items.Contains(this)) Pane.SelectedItem = this;
            if (Pane != null) Tabs.Refresh(Pane);
            if (changed) OnStateChanged();
        }

        internal virtual void OnStateChanged() { }
    }

    public class DockableContent : ManagedContent
    {
        /// <summary>Куда можно пристыковать; без перетаскивания панелей только хранится.</summary>
        public DockableStyle DockableStyle { get; set; }

        public DockableContentState State
        {
            get { return Shown ? DockableContentState.Docked : DockableContentState.Hidden; }
        }

        /// <summary>Показ и скрытие (в том числе кнопкой на вкладке).</summary>
        public event RoutedEventHandler StateChanged;

        internal override void OnStateChanged()
        {
            if (StateChanged != null) StateChanged(this, new RoutedEventArgs());
        }
    }

    public class DocumentContent : ManagedContent { }

    /// <summary>Боковая панель: содержимое вкладками снизу; без показанного содержимого свёрнута.</summary>
    public class DockablePane : TabControl
    {
        public DockablePane()
        {
            TabStripPlacement = Dock.Bottom;
            Visibility = Visibility.Collapsed;
        }
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e) { base.OnItemsChanged(e); Tabs.ItemsChanged(this, e); }
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item) { base.PrepareContainerForItemOverride(element, item); Tabs.Prepare(element, item); }
        protected override void OnSelectionChanged(SelectionChangedEventArgs e) { base.OnSelectionChanged(e); Tabs.Refresh(this); }
    }

    /// <summary>Панель документов: содержимое вкладками сверху.</summary>
    public class DocumentPane : TabControl
    {
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e) { base.OnItemsChanged(e); Tabs.ItemsChanged(this, e); }
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item) { base.PrepareContainerForItemOverride(element, item); Tabs.Prepare(element, item); }
        protected override void OnSelectionChanged(SelectionChangedEventArgs e) { base.OnSelectionChanged(e); Tabs.Refresh(this); }
    }

    /// <summary>Общая работа обеих панелей.</summary>
    internal static class Tabs
    {
        internal static void ItemsChanged(TabControl pane, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (object o in e.NewItems)
                    if (o is ManagedContent) ((ManagedContent)o).Pane = pane;
            Refresh(pane);
        }

        // Заголовок вкладки: название и кнопка закрытия (документ скрывается, боковое содержимое закрывается).
        internal static void Prepare(DependencyObject element, object item)
        {
            TabItem tab = element as TabItem;
            ManagedContent mc = item as ManagedContent;
            if (tab == null || mc == null) return;
            mc.Tab = tab;
            TextBlock title = new TextBlock();
            title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = mc });
            Button close = new Button { Content = "×", Padding = new Thickness(3, 0, 3, 0), Margin = new Thickness(4, 0, 0, 0),
                                        BorderThickness = new Thickness(0), Background = Brushes.Transparent };
            close.Click += delegate { if (mc is DocumentContent) mc.Hide(); else mc.Close(); };
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(title);
            header.Children.Add(close);
            tab.Header = header;
            tab.Visibility = mc.Shown ? Visibility.Visible : Visibility.Collapsed;
        }

        static ManagedContent FirstShown(TabControl pane)
        {
            foreach (object o in pane.Items)
                if (o is ManagedContent && ((ManagedContent)o).Shown) return (ManagedContent)o;
            return null;
        }

        // Текущей вкладкой может быть только показанное содержимое; пустая боковая панель сворачивается
        // (её последняя вкладка остаётся выбранной, чтобы повторный показ не загружал её заново).
        internal static void Refresh(TabControl pane)
        {
            ManagedContent first = FirstShown(pane);
            ManagedContent sel = pane.SelectedItem as ManagedContent;
            if ((sel == null || !sel.Shown) && (first != null || !(pane is DockablePane)))
                pane.SelectedItem = first;
            if (!(pane is DockablePane)) return;
            Visibility v = first != null ? Visibility.Visible : Visibility.Collapsed;
            if (pane.Visibility == v) return;
            pane.Visibility = v;
            for (ResizingPanel p = pane.Parent as ResizingPanel; p != null; p = p.Parent as ResizingPanel)
                p.InvalidateMeasure();
        }
    }

    /// <summary>Ряд панелей по горизонтали или вертикали; границу между соседями можно тянуть мышью.</summary>
    public class ResizingPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty = StackPanel.OrientationProperty.AddOwner(typeof(ResizingPanel),
            new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        const double Gap = 4;   // ширина границы между панелями
        readonly Dictionary<UIElement, double> weights = new Dictionary<UIElement, double>();
        List<UIElement> shown = new List<UIElement>();
        int dragged = -1;       // номер панели слева (сверху) от перетаскиваемой границы

        public ResizingPanel() { Background = Brushes.Transparent; }

        bool Horizontal { get { return Orientation == Orientation.Horizontal; } }

        static bool Empty(UIElement e)
        {
            if (e.Visibility == Visibility.Collapsed) return true;
            ResizingPanel p = e as ResizingPanel;
            if (p == null) return false;
            foreach (UIElement c in p.Children)
                if (!Empty(c)) return false;
            return true;
        }

        // Доля панели в ряду; пока её не тянули, боковая панель втрое уже остальных.
        double Weight(UIElement e)
        {
            double w;
            return weights.TryGetValue(e, out w) ? w : (e is DockablePane ? 1 : 3);
        }

        // Длины показанных панелей вдоль ряда: длина без границ делится по весам.
        double[] Lengths(double total)
        {
            double sum = 0;
            foreach (UIElement e in shown) sum += Weight(e);
            double free = Math.Max(0, total - Gap * (shown.Count - 1));
            double[] len = new double[shown.Count];
            for (int i = 0; i < len.Length; i++) len[i] = free * Weight(shown[i]) / sum;
            return len;
        }

        protected override Size MeasureOverride(Size available)
        {
            shown = new List<UIElement>();
            foreach (UIElement c in Children)
                if (Empty(c)) c.Measure(new Size(0, 0)); else shown.Add(c);
            double[] len = Lengths(Horizontal ? available.Width : available.Height);
            Size desired = new Size();
            for (int i = 0; i < shown.Count; i++)
            {
                shown[i].Measure(Horizontal ? new Size(len[i], available.Height) : new Size(available.Width, len[i]));
                Size s = shown[i].DesiredSize;
                if (Horizontal) { desired.Width += s.Width; desired.Height = Math.Max(desired.Height, s.Height); }
                else { desired.Height += s.Height; desired.Width = Math.Max(desired.Width, s.Width); }
            }
            return desired;
        }

        protected override Size ArrangeOverride(Size final)
        {
            foreach (UIElement c in Children)
                if (!shown.Contains(c)) c.Arrange(new Rect());
            double[] len = Lengths(Horizontal ? final.Width : final.Height);
            double pos = 0;
            for (int i = 0; i < shown.Count; i++)
            {
                shown[i].Arrange(Horizontal ? new Rect(pos, 0, len[i], final.Height) : new Rect(0, pos, final.Width, len[i]));
                pos += len[i] + Gap;
            }
            return final;
        }

        // Номер границы под точкой (граница i лежит между показанными панелями i и i+1) или -1.
        int BorderAt(Point p)
        {
            double[] len = Lengths(Horizontal ? ActualWidth : ActualHeight);
            double pos = 0, at = Horizontal ? p.X : p.Y;
            for (int i = 0; i < len.Length - 1; i++)
            {
                pos += len[i];
                if (at >= pos && at <= pos + Gap) return i;
                pos += Gap;
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.GetPosition(this);
            if (dragged < 0)
            {
                Cursor = BorderAt(p) >= 0 ? (Horizontal ? Cursors.SizeWE : Cursors.SizeNS) : null;
                return;
            }
            // Перетаскивание: соседние панели делят между собой свою общую длину заново.
            double[] len = Lengths(Horizontal ? ActualWidth : ActualHeight);
            double start = 0;
            for (int i = 0; i < dragged; i++) start += len[i] + Gap;
            double pair = len[dragged] + len[dragged + 1];
            if (pair <= 40) return;
            double left = Math.Min(Math.Max((Horizontal ? p.X : p.Y) - start, 20), pair - 20);
            double w = Weight(shown[dragged]) + Weight(shown[dragged + 1]);
            weights[shown[dragged]] = w * left / pair;
            weights[shown[dragged + 1]] = w * (pair - left) / pair;
            InvalidateArrange();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            dragged = BorderAt(e.GetPosition(this));
            if (dragged >= 0) { CaptureMouse(); e.Handled = true; }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (dragged >= 0) ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            dragged = -1;
        }
    }

    /// <summary>Менеджер панелей: Content - корневая ResizingPanel с панелями и вкладками.</summary>
    public class DockingManager : ContentControl
    {
        /// <summary>Показанные документы в порядке панелей и вкладок.</summary>
        public List<DocumentContent> Documents
        {
            get
            {
                List<DocumentContent> list = new List<DocumentContent>();
                foreach (ManagedContent mc in Contents(Content))
                    if (mc.Shown && mc is DocumentContent) list.Add((DocumentContent)mc);
                return list;
            }
        }

        static IEnumerable<ManagedContent> Contents(object node)
        {
            if (node is ResizingPanel)
            {
                foreach (object child in ((ResizingPanel)node).Children)
                    foreach (ManagedContent mc in Contents(child)) yield return mc;
            }
            else if (node is TabControl)
            {
                foreach (object item in ((TabControl)node).Items)
                    if (item is ManagedContent) yield return (ManagedContent)item;
            }
        }

        // Содержимое узнаётся по имени (x:Name), безымянное - по заголовку.
        static string Key(ManagedContent mc)
        {
            return string.IsNullOrEmpty(mc.Name) ? (mc.Title ?? "") : mc.Name;
        }

        /// <summary>Записывает в XML-файл, какое содержимое показано.</summary>
        public void SaveLayout(string file)
        {
            // AvalonDock saves the whole arrangement of panes, but this stub writes only a key and
            // a shown flag for each content, so sizes and positions are not kept between runs.
            XElement root = new XElement("Layout");
            foreach (ManagedContent mc in Contents(Content))
                root.Add(new XElement("Content", new XAttribute("Key", Key(mc)), new XAttribute("Shown", mc.Shown)));
            new XDocument(root).Save(file);
        }

        /// <summary>Показывает и скрывает содержимое так, как записано в файле SaveLayout.</summary>
        public void RestoreLayout(string file)
        {
            // Unlike AvalonDock, restoring here moves and resizes no pane: it only shows or hides
            // content that is already in the tree, matched by key.
            XElement root = XDocument.Load(file).Root;
            foreach (ManagedContent mc in new List<ManagedContent>(Contents(Content)))
                foreach (XElement e in root.Elements("Content"))
                    if ((string)e.Attribute("Key") == Key(mc))
                    {
                        if ((bool)e.Attribute("Shown")) mc.Show(); else mc.Hide();
                        break;
                    }
        }
    }
}
