/*
 * Plots up to three time series as polylines against a time axis and a value axis, and lets the
 * mouse zoom and pan the time window. Each Datum list holds points whose X is a DateTime tick
 * count and whose Y is a value. OnDatumChanged turns these points into pixels using two shared
 * objects: TimeLine, whose Now is the left edge and whose TimeScale sets ticks per pixel, and
 * Scale, which gives the minimum and maximum values. ArrangeOverride runs that mapping on every
 * layout pass, and the wheel and drag handlers change TimeLine and then call it again. OnRender
 * draws shaded bands for EmptyPlaces from the pixel columns that the same mapping stores.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GraphTry
{
    /// <summary>
    /// Scale and TimeLine are used without checks in layout and in the mouse handlers, so both must
    /// be assigned before the element is arranged or receives input.
    /// </summary>
    public class GraphLineArea : FrameworkElement
    {
        #region Данные
        /// <summary>
        /// Holds the three polylines in order, and VisualChildrenCount and GetVisualChild expose
        /// exactly these to WPF.
        /// </summary>
        public VisualCollection _children;
        /// <summary>
        /// When true, all three series are drawn, and empty-place shading is neither recalculated
        /// nor painted.
        /// </summary>
        public bool MixMode = false;
        public Polyline pln;
        /// <summary>
        /// X is a DateTime tick count and Y is the value in Units; points earlier than TimeLine.Now
        /// are not drawn.
        /// </summary>
        public List<Point> Datum;
        public string Units = "Вт";
        /// <summary>
        /// Each entry carries Begin and End ticks, which OnDatumChanged turns into pixel columns x1
        /// and x2 for OnRender.
        /// </summary>
        public List<EmptyPlaceType> EmptyPlaces;
        public GraphScale Scale;
        public GraphTimeLine TimeLine;
        public Polyline pln2; // Реактивная
        public List<Point> Datum2;
        public Polyline pln3; // Полная
        public List<Point> Datum3;
        private ToolTip tt;
        /// <summary>
        /// Cursor position at the last drag step, so each move shifts the view only by the distance
        /// since then.
        /// </summary>
        public Point PrevMouse = new Point();
        public bool MoveMode = false;
        #endregion

        #region Создание
        public GraphLineArea()
        {
            _children = new VisualCollection(this);
            pln = new Polyline();
            _children.Add(pln);
            pln2 = new Polyline();
            _children.Add(pln2);
            pln3 = new Polyline();
            _children.Add(pln3);
            Datum = new List<Point>();
            EmptyPlaces = new List<EmptyPlaceType>();
            Datum2 = new List<Point>();
            Datum3 = new List<Point>();
            // Placeholder text shown until OnMouseMove finds a point near the cursor.
            tt = new ToolTip();
            tt.Content = "Подведите курсор к точке, для получения информации";
            tt.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
            tt.Visibility = System.Windows.Visibility.Visible;
            this.ToolTip = tt;
            // Short delays and an unlimited duration keep the tooltip shown and following the
            // cursor while it moves.
            ToolTipService.SetInitialShowDelay(this, 10);
            ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.Mouse);
            ToolTipService.SetBetweenShowDelay(this, 10);
            ToolTipService.SetShowDuration(this, int.MaxValue);
            ToolTipService.SetIsEnabled(this, true);
        }
        #endregion

        #region FrameworkElement class extended

        protected override int VisualChildrenCount
        {
            get { return _children.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index < 0 || index >= _children.Count)
            {
                throw new ArgumentOutOfRangeException();
            }
            return _children[index];
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Size resultSize = new Size(
                availableSize.Width,
                availableSize.Height);

            // An unbounded parent passes infinity, so 100 pixels is used instead to give the
            // element a finite size.
            if (resultSize.Width == Double.NegativeInfinity ||
                resultSize.Width == Double.PositiveInfinity)
            {
                resultSize.Width = 100;
            }

            if (resultSize.Height == Double.NegativeInfinity ||
                resultSize.Height == Double.PositiveInfinity)
            {
                resultSize.Height = 100;
            }

            foreach (UIElement child in _children)
            {
                child.Measure(resultSize);
            }

            return resultSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Layout changes ActualWidth and ActualHeight, so pixel positions are rebuilt here
            // before the polylines are arranged.
            this.OnDatumChanged();

            Size resultSize = new Size(
                finalSize.Width,
                finalSize.Height);

            foreach (UIElement child in _children)
            {
                double childX = 0;
                double childY = 0;

                // Every polyline sits at the origin, so its point coordinates are in this
                // element's own pixel space.
                child.Arrange(new Rect(
                    new Point(childX, childY),
                    child.DesiredSize));
            }
            return resultSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            Color kostil;
            kostil = new Color();
            kostil.A = 255;
            kostil.R = 204;
            kostil.G = 204;
            kostil.B = 255;
            // A non-null brush, even a fully transparent one, makes the whole area hit-testable,
            // so mouse events arrive over empty space too.
            SolidColorBrush backcolor = new SolidColorBrush(kostil);
            backcolor.Opacity = 0;
            Rect backrect = new Rect(0, 0, this.ActualWidth, this.ActualHeight);
            dc.DrawRectangle(backcolor, null, backrect);
            if (!MixMode)
            {
                for (int i = 0; i < EmptyPlaces.Count; i++)
                {
                    // Picks bands that overlap the visible width, either because one end lies
                    // inside it or because the band covers it completely; the band is then clipped
                    // to 0..ActualWidth.
                    if (
                        (EmptyPlaces[i].x1 >= 0 && EmptyPlaces[i].x1 <= this.ActualWidth)
                        ||
                        (EmptyPlaces[i].x2 >= 0 && EmptyPlaces[i].x2 <= this.ActualWidth)
                        ||
                        (EmptyPlaces[i].x1 <= 0 && EmptyPlaces[i].x2 >= this.ActualWidth)
                        )
                    {
                        double x1 = EmptyPlaces[i].x1;
                        double x2 = EmptyPlaces[i].x2;
                        if (x1 <= 0) x1 = 0;
                        if (x2 >= this.ActualWidth) x2 = this.ActualWidth;
                        Rect rect = new Rect(x1, 0, x2 - x1, this.ActualHeight);
                        SolidColorBrush kostil2 = new SolidColorBrush(kostil);
                        // A half-opaque fill in the same light colour shades the band without
                        // hiding the line.
                        kostil2.Opacity = 0.5;
                        dc.DrawRectangle(kostil2, null, rect);
                    }
                }
            }
        }


        // Если данные изменились, нужно пересчитать координаты точек линии
        public void OnDatumChanged()
        {
            pln.Points.Clear();
            // Outside MixMode the red and green lines are not cleared and keep whatever points
            // they had.
            if (MixMode)
            {
                pln2.Points.Clear();
                pln3.Points.Clear();
            }
            // With no primary data outside MixMode nothing is mapped, so EmptyPlaces keep their
            // previous pixel positions.
            if (Datum.Count == 0 && MixMode == false) return;
            pln.Stroke = System.Windows.Media.Brushes.Blue;
            pln.StrokeThickness = 2;
            if (MixMode)
            {
                pln2.Stroke = System.Windows.Media.Brushes.Red;
                pln2.StrokeThickness = 1;
                pln3.Stroke = System.Windows.Media.Brushes.LightGreen;
                pln3.StrokeThickness = 1;
            }


            // Sets how many pixels one TimeScale span covers: 40 below a day and 70 for a day.
            double canvas_h = 70;
            if (TimeLine.TimeScale < 24 * 60) canvas_h = 40;
            // For example, TimeScale 60 gives 60*60*1000*10000/40 = 900,000,000 ticks, or 90
            // seconds per pixel, while TimeScale 1440 gives about 20.6 minutes per pixel.
            double hstep = TimeLine.TimeScale * 60d * 1000 * 10000 / canvas_h;    // Дельта в тиках, представленная одним пикселом на экране
            long s1 = TimeLine.Now.Ticks;
            double scalemin = Scale.ScaleMinimum;
            double scalemax = Scale.ScaleMaximum;
            // 24 pixels are left free at the top. With height 224, minimum 0 and maximum 1000,
            // vstep is 5, so the value 500 lands at y = 224 - 100 = 124 and 1000 lands at y = 24.
            double vstep = ((double)(scalemax - scalemin)) / ((double)(this.ActualHeight - 24));   //Дельта в точках, представленная одним пикселом на экране
            int i;
            for (i = 0; i < Datum.Count; i++)                                           //Перебор точек
            {
                // Only points at or after the left edge are kept; points beyond the right edge are
                // still added and simply fall outside the visible width.
                if (Datum[i].X >= s1)
                {
                    // Y is measured from the bottom; scalemin is subtracted, so values map
                    // from the scale minimum.
                    Point Arg = new Point((Datum[i].X - s1) / hstep, ((double)this.ActualHeight) - (Datum[i].Y - scalemin) / vstep);
                    pln.Points.Add(Arg);
                }
            }
            if (MixMode)
            {
                for (i = 0; i < Datum2.Count; i++)                                           //Перебор точек
                {
                    if (Datum2[i].X >= s1)
                    {
                        Point Arg = new Point((Datum2[i].X - s1) / hstep, ((double)this.ActualHeight) - (Datum2[i].Y - scalemin) / vstep);
                        pln2.Points.Add(Arg);
                    }
                }
                for (i = 0; i < Datum3.Count; i++)                                           //Перебор точек
                {
                    if (Datum3[i].X >= s1)
                    {
                        Point Arg = new Point((Datum3[i].X - s1) / hstep, ((double)this.ActualHeight) - (Datum3[i].Y - scalemin) / vstep);
                        pln3.Points.Add(Arg);
                    }
                }
            }
            if (!MixMode)
            {
                for (i = 0; i < EmptyPlaces.Count; i++)                                           //Перебор точек
                {
                    // Uses the same tick-to-pixel rule as the points, so the bands line up with
                    // the line.
                    EmptyPlaces[i].x1 = (EmptyPlaces[i].Begin - s1) / hstep;
                    EmptyPlaces[i].x2 = (EmptyPlaces[i].End - s1) / hstep;
                }
            }
            // Repaints so that OnRender uses the new band positions.
            this.InvalidateVisual();
        }


        // Мышь используется для управления масштабом и позицией
        // Колесо мыши меняет масштаб. Нужно скорректировать Timeline
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            int prevscale = TimeLine.TimeScale;
            // Allowed time scales in minutes, smallest first; the index into this list is the zoom
            // level.
            List<int> scaleList = new List<int>();
            scaleList.Add(30);
            scaleList.Add(60);
            scaleList.Add(3 * 60);
            scaleList.Add(24 * 60);
            double canvas_h = 70;
            if (TimeLine.TimeScale < 24 * 60) canvas_h = 40;
            double step = TimeLine.TimeScale * 60d * 1000 * 10000 / canvas_h;
            long lo = TimeLine.Now.Ticks;
            // Tick at the right edge at the current scale, used to keep the visible centre fixed.
            long hi = (long)(lo + step * this.ActualWidth);

            int i;

            // If the current scale is not in the list, i ends at 4, so scrolling down selects 1440
            // and scrolling up does nothing.
            for (i = 0; i < scaleList.Count; i++)
            {
                if (prevscale == scaleList[i]) break;
            }
            // A negative delta moves to the next smaller scale (zoom in) and a positive one to the
            // next larger scale; at either end of the list nothing changes.
            if (e.Delta < 0)
            {
                i--;
                if (i >= 0)
                {
                    TimeLine.TimeScale = scaleList[i];
                    canvas_h = 70;
                    if (TimeLine.TimeScale < 24 * 60) canvas_h = 40;
                    step = TimeLine.TimeScale * 60d * 1000 * 10000 / canvas_h;
                    lo = TimeLine.Now.Ticks;
                    long hi1 = (long)(lo + step * this.ActualWidth);
                    // Shifting the left edge by half the change in span keeps the centre in place.
                    // At width 400, going from 60 to 30 minutes cuts the span from 10 to 5 hours,
                    // so Now moves 2.5 hours later.
                    TimeLine.Now = TimeLine.Now.AddTicks((hi - hi1) / 2);
                    TimeLine.InvalidateVisual();
                    OnDatumChanged();
                }
            }
            else
            {
                i++;
                if (i < scaleList.Count)
                {
                    TimeLine.TimeScale = scaleList[i];
                    canvas_h = 70;
                    if (TimeLine.TimeScale < 24 * 60) canvas_h = 40;
                    step = TimeLine.TimeScale * 60d * 1000 * 10000 / canvas_h;
                    lo = TimeLine.Now.Ticks;
                    long hi1 = (long)(lo + step * this.ActualWidth);
                    TimeLine.Now = TimeLine.Now.AddTicks((hi - hi1) / 2);
                    TimeLine.InvalidateVisual();
                    OnDatumChanged();
                }
            }
            // Marked handled even when the scale did not change, so an enclosing scroller does not
            // also react.
            e.Handled = true;
        }


        // Устанавливаем фокус и начинаем движение
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus and records where the drag starts; MoveMode stays on until
            // OnMouseLeftButtonUp runs.
            this.Focus();
            PrevMouse = e.GetPosition(this);
            MoveMode = true;
        }
        // Останавливаем перетаскивание графика
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            MoveMode = false;
        }        
        // Перетаскивание графика и подсказка со значением точки под курсором
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Panning needs both the pressed button and MoveMode, so entering the element with the
            // button already held does not pan.
            if (e.LeftButton == MouseButtonState.Pressed && MoveMode == true)
            {
                Point pt = e.GetPosition(this);
                double dx = pt.X - PrevMouse.X;
                double canvas_h = 70;
                if (TimeLine.TimeScale < 24 * 60) canvas_h = 40;
                double h_step = TimeLine.TimeScale * 60d * 1000 * 10000 / canvas_h;


                long cx1 = TimeLine.Now.Ticks;
                // Dragging right by dx pixels moves Now earlier by dx*h_step ticks, so the data
                // follows the cursor.
                cx1 -= (long)(dx * h_step);
                TimeLine.Now = new System.DateTime(cx1);
                this.OnDatumChanged();
                TimeLine.InvalidateVisual();
                // Stored after each step so the next move pans only by the new distance.
                PrevMouse = pt;
            }
            Point pt1 = e.GetPosition(this);
            double canvas_h1 = 70;
            if (TimeLine.TimeScale < 24 * 60) canvas_h1 = 40;
            double h_step1 = TimeLine.TimeScale * 60d * 1000 * 10000 / canvas_h1;
            long lo = TimeLine.Now.Ticks;
            int i;
            for (i = 0; i < Datum.Count; i++)
            {
                // Three minutes in ticks. A point matches when the cursor lies within that time of
                // it, which is about plus or minus 2 pixels at the 60-minute scale.
                double maxdelta = 3d * 60 * 1000 * 10000;
                double lo1 = (Datum[i].X - lo - maxdelta) / h_step1;
                double hi = (Datum[i].X - lo + maxdelta) / h_step1;
                // The first point in list order whose window contains the cursor wins; only Datum
                // is searched, not the other two series.
                if (pt1.X >= lo1 && pt1.X <= hi)
                {
                    // A zero value is shown as no data rather than as a reading.
                    if (Datum[i].Y != 0)
                    {
                        tt.Content = "Значение: " + Datum[i].Y + " " + Units + "\nВремя: " + new System.DateTime((long)Datum[i].X).ToString();
                    }
                    else
                    {
                        tt.Content = "Нет данных";
                    }
                    ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.RelativePoint);
                    ToolTipService.SetIsEnabled(this, true);
                    // The tooltip is placed 20 pixels right of and below the cursor, using a
                    // zero-size rectangle.
                    pt1.Offset(20, 20);
                    tt.PlacementRectangle = new Rect(pt1, pt1);
                    break;
                }
            }
            // Reaching the end of the loop means no point was near the cursor, which includes the
            // case where Datum is empty.
            if (i >= Datum.Count)
            {
                tt.Content = "Повторите запрос с более широкими временными рамками";
                ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.Mouse);
            }
        }
        #endregion
    }
}
