/*
 * Draws a time-based bar chart in WPF and lets the user pan it by dragging and zoom it with the
 * mouse wheel. The horizontal axis comes from the shared TimeLine (its Now is the left edge, and
 * its TimeScale sets ticks per pixel), and the vertical axis comes from Scale. OnDatumChanged
 * converts empty-interval tick ranges to pixels and requests a redraw; the wheel, drag and arrange
 * paths all call it after changing the view, and OnRender then draws from that state. Mouse
 * movement also updates a shared tooltip with the value of the point under the cursor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GraphTry
{
    /// <summary>
    /// Scale and TimeLine must be assigned before the element is arranged, rendered or receives
    /// mouse input, because those paths dereference both without checks.
    /// </summary>
    public class GraphGistArea:FrameworkElement
    {
        /// <summary>
        /// Holds any child visuals; VisualChildrenCount, GetVisualChild, measure and arrange all
        /// read from this collection.
        /// </summary>
        public VisualCollection _children;
        /// <summary>
        /// Appended after a point's value in the hover tooltip text.
        /// </summary>
        public string Units = "Вт";
        /// <summary>
        /// When false, only Datum and EmptyPlaces are drawn as wide bars; when true, Datum, Datum2
        /// and Datum3 are drawn side by side as narrow bars, and EmptyPlaces are neither drawn nor
        /// recomputed.
        /// </summary>
        public bool MixMode;
        /// <summary>
        /// Each point's X is a DateTime tick count stored as a double, and Y is the value in the
        /// Scale's units.
        /// </summary>
        public List<Point> Datum = new List<Point>();
        /// <summary>
        /// Begin and End are tick counts; OnDatumChanged turns them into pixel positions x1 and x2,
        /// which OnRender reads.
        /// </summary>
        public List<EmptyPlaceType> EmptyPlaces = new List<EmptyPlaceType>();
        public GraphScale Scale;
        public GraphTimeLine TimeLine;

        /// <summary>
        /// Datum2 and Datum3 use the same tick/value layout as Datum but are drawn only in MixMode.
        /// </summary>
        public List<Point> Datum2 = new List<Point>();
        public List<Point> Datum3 = new List<Point>();

        /// <summary>
        /// Installs one shared tooltip that follows the mouse; the 10 ms delays and the
        /// Int32.MaxValue duration make it appear almost at once and stay up while the cursor is
        /// over the element.
        /// </summary>
        public GraphGistArea()
        {
            _children = new VisualCollection(this); 
            tt = new ToolTip();
            tt.Content = "Подведите курсор к точке, для получения информации";
            tt.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
            tt.Visibility = Visibility.Visible;
            ToolTip = tt;
            ToolTipService.SetInitialShowDelay(this, 10);
            ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.Mouse);
            ToolTipService.SetBetweenShowDelay(this, 10);
            ToolTipService.SetShowDuration(this, Int32.MaxValue);
            ToolTipService.SetIsEnabled(this, true);
        }

        protected override int VisualChildrenCount
        {
            get { return _children.Count;}
        }

        /// <summary>
        /// Out-of-range indices throw instead of returning null, which the visual tree expects for
        /// an invalid child index.
        /// </summary>
        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            if (index < 0 || index >= _children.Count)
                throw new ArgumentOutOfRangeException(); return _children[index];
        }

        /// <summary>
        /// Claims all the space offered, falling back to 100 pixels on an axis whose available size
        /// is infinite (as inside a ScrollViewer or StackPanel), so the element never reports an
        /// infinite desired size.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {

            Size size = new Size(availableSize.Width, availableSize.Height);
            if (availableSize.Width == Double.NegativeInfinity || availableSize.Width == Double.PositiveInfinity)
            {
                size.Width = 100;
            }
            if (availableSize.Height == Double.NegativeInfinity || availableSize.Height == Double.PositiveInfinity)
            {
                size.Height = 100;
            }

            foreach (UIElement child in _children)
            {
                child.Measure(size);
            }
            return size;
        }

        /// <summary>
        /// Refreshes the empty-interval pixel positions on every layout pass, so a resize moves
        /// them before the next render; children are all placed at the origin at their desired
        /// size.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {

            OnDatumChanged();

            Size newSize = new Size(finalSize.Width, finalSize.Height);
            foreach (UIElement child in _children)
            {
                double dLeft = 0;
                double dTop = 0;
                child.Arrange(new Rect(new Point(dLeft, dTop), child.DesiredSize));
            }
            return newSize;
        }

        /// <summary>
        /// Recomputes the axis mapping on each render from TimeLine and Scale, then draws either
        /// the single-series view or the three-series mixed view.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {

            Color cc_ = new Color();
            cc_.A = 255;
            cc_.R = 0xCC;
            cc_.G = 0xCC;
            cc_.B = 0xFF;   
            
            SolidColorBrush br_ = new SolidColorBrush(cc_);
            // With zero opacity the background is invisible, but it still gives the element a
            // filled surface across its full area, so mouse events reach it between bars.
            br_.Opacity = 0;
            Rect r = new Rect(0, 0, this.ActualWidth, this.ActualHeight);
            dc.DrawRectangle(br_, null, r);

            // px is the width in pixels given to one TimeScale-minute span: 70 at the day scale of
            // 1440 and 40 for shorter scales.
            double px = 70;
            if (TimeLine.TimeScale<1440)
            {
                px = 40;
            }

            // Ticks per pixel: TimeScale minutes times 60,000 ms times 10,000 ticks per ms,
            // divided by px. For TimeScale 60 that is 36,000,000,000 / 40 = 900,000,000 ticks, so
            // one pixel is 90 seconds; for 1440 it is about 12.34 billion ticks per pixel.
            double msPixel = ((TimeLine.TimeScale * 60.0 * 1000) * 10000.0 / (px));

            long todayticks = TimeLine.Now.Ticks;	//	с этого момента начинаем рисовать

            double vertmin = Scale.ScaleMinimum;
            double vertmax = Scale.ScaleMaximum;
            // Value units per pixel, with 24 pixels kept free at the top: ScaleMaximum reaches y =
            // 24. For example, with min 0, max 1000 and height 224, one pixel is 5 units, so Y =
            // 500 gives a 100-pixel bar whose top is at 124.
            double PixelVert = (vertmax - vertmin) / (this.ActualHeight - 24);

            // mindt is a bar half-width in pixels, narrower at coarser scales; any TimeScale
            // outside the four listed keeps 5.
            double mindt = 5;
            switch(TimeLine.TimeScale)
            {
                case 30:
                    mindt = 10;
                    break;
                case 60:
                    mindt = 5;
                    break;
                case 180:
                    mindt = 2;
                    break;
                case 1440:
                    mindt = 0.5;
                    break;
            }

            if (MixMode == false)
            {
                for (var i = 0; i < Datum.Count; i++)
                {
                    // A point's pixel x is its tick distance from the left edge divided by ticks
                    // per pixel; the bar spans mindt on each side of it.
                    double x1_ = ((Datum[i].X - todayticks) / msPixel) - mindt;
                    double x2_ = ((Datum[i].X - todayticks) / msPixel) + mindt;

                    // A bar is drawn if either edge lies inside the visible width, and the part
                    // outside is then clipped to 0 and ActualWidth.
                    if (((x1_ >= 0) && (x1_ <= this.ActualWidth)) || ((x2_ >= 0) && (x2_ <= this.ActualWidth)))
                    {
                        double x1 = x1_;
                        double x2 = x2_;

                        if (x1<= 0)
                        {
                            x1 = 0;
                        }
                        if (x2 >= this.ActualWidth)
                        {
                            x2 = this.ActualWidth;
                        }

                        // Bars grow up from the bottom edge; heights are measured from ScaleMinimum.
                        Rect r2 = new Rect(x1, this.ActualHeight-((Datum[i].Y - vertmin) / PixelVert), x2 - x1, Math.Max(0, (Datum[i].Y - vertmin) / PixelVert));
                        dc.DrawRectangle(Brushes.LightBlue, null, r2);
                    }
                }

                // Empty intervals use the x1 and x2 values last set by OnDatumChanged, so they are
                // only current after that method has run for the present view.
                for (var i = 0; i < EmptyPlaces.Count; i++)
                {
                    // The third test catches an interval that covers the whole view with both ends
                    // outside it.
                    if (((EmptyPlaces[i].x1 >= 0) && (EmptyPlaces[i].x1 <= this.ActualWidth))
                        || ((EmptyPlaces[i].x2 >= 0) && (EmptyPlaces[i].x2 <= this.ActualWidth))
                        || ((EmptyPlaces[i].x1 <= 0) && (EmptyPlaces[i].x2 >= this.ActualWidth)))
                    {
                        double x1 = EmptyPlaces[i].x1;
                        double x2 = EmptyPlaces[i].x2;

                        if (x1 <= 0)
                        {
                            x1 = 0;
                        }
                        if (x2 >= this.ActualWidth)
                        {
                            x2 = this.ActualWidth;
                        }

                        // Empty intervals are drawn as full-height bands in the background color
                        // at half opacity.
                        Rect r2 = new Rect(x1, 0, x2 - x1, this.ActualHeight);
                        SolidColorBrush br2 = new SolidColorBrush(cc_);
                        br2.Opacity = 0.5;
                        dc.DrawRectangle(br2, null, r2);
                    }
                }
            }
            else
            {
                // In mixed mode the three series share the slot from x - mindt to x, each taking a
                // third of it: with mindt 5, Datum covers x-5 to x-3.33, Datum2 x-3.33 to x-1.67,
                // and Datum3 x-1.67 to x.
                for (var i = 0; i < Datum.Count; i++)
                {
                    double x1_ = ((Datum[i].X - todayticks) / msPixel) - mindt;
                    double x2_ = x1_ + (mindt / 3.0);

                    if (((x1_ >= 0) && (x1_ <= this.ActualWidth)) || ((x2_ >= 0) && (x2_ <= this.ActualWidth)))
                    {
                        double x1 = x1_;
                        double x2 = x2_;

                        if (x1 <= 0)
                        {
                            x1 = 0;
                        }
                        if (x2 >= this.ActualWidth)
                        {
                            x2 = this.ActualWidth;
                        }

                        // The bar top is clamped to 0, and its height is kept non-negative, so
                        // values below ScaleMinimum get no height.
                        double y1 = this.ActualHeight - ((Datum[i].Y - vertmin) / PixelVert);
                        if (y1 < 0)
                            y1 = 0;

                        double y2 = ((Datum[i].Y - vertmin) / PixelVert);
                        if (y2 < 0)
                            y2 = 0;


                        Rect r2 = new Rect(x1, y1, x2 - x1, y2);
                        dc.DrawRectangle(Brushes.LightBlue, null, r2);
                    }
                }

                for (var i = 0; i < Datum2.Count; i++)
                {
                    // Shifted one third of mindt to the right of the Datum bar, so it sits in the
                    // middle slot.
                    double x1_ = ((Datum2[i].X - todayticks) / msPixel) - mindt + (mindt / 3.0);
                    double x2_ = x1_ + (mindt / 3.0);

                    if (((x1_ >= 0) && (x1_ <= this.ActualWidth)) || ((x2_ >= 0) && (x2_ <= this.ActualWidth)))
                    {
                        double x1 = x1_;
                        double x2 = x2_;

                        if (x1 <= 0)
                        {
                            x1 = 0;
                        }
                        if (x2 >= this.ActualWidth)
                        {
                            x2 = this.ActualWidth;
                        }

                        double y1 = this.ActualHeight - ((Datum2[i].Y - vertmin) / PixelVert);
                        if (y1 < 0)
                            y1 = 0;

                        double y2 = ((Datum2[i].Y - vertmin) / PixelVert);
                        if (y2 < 0)
                            y2 = 0;


                        Rect r2 = new Rect(x1, y1, x2 - x1, y2);
                        dc.DrawRectangle(System.Windows.Media.Brushes.Red, null, r2);
                    }
                }

                for (var i = 0; i < Datum3.Count; i++)
                {
                    // Shifted two thirds of mindt to the right, so it fills the last slot, which
                    // ends at the point's own x.
                    double x1_ = ((Datum3[i].X - todayticks) / msPixel) - mindt + 2* (mindt / 3.0);
                    double x2_ = x1_ + (mindt / 3.0);

                    if (((x1_ >= 0) && (x1_ <= this.ActualWidth)) || ((x2_ >= 0) && (x2_ <= this.ActualWidth)))
                    {
                        double x1 = x1_;
                        double x2 = x2_;

                        if (x1 <= 0)
                        {
                            x1 = 0;
                        }
                        if (x2 >= this.ActualWidth)
                        {
                            x2 = this.ActualWidth;
                        }

                        double y1 = this.ActualHeight - ((Datum3[i].Y - vertmin) / PixelVert);
                        if (y1 < 0)
                            y1 = 0;

                        double y2 = ((Datum3[i].Y - vertmin) / PixelVert);
                        if (y2 < 0)
                            y2 = 0;

                        Rect r2 = new Rect(x1, y1, x2 - x1, y2);
                        dc.DrawRectangle(Brushes.LightGreen, null, r2);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same tick-to-pixel mapping as OnRender, so empty-interval positions and bars
        /// stay aligned, and then schedules a redraw; it must be called after any change to
        /// TimeLine.Now, TimeLine.TimeScale or EmptyPlaces.
        /// </summary>
        public void OnDatumChanged()
        {
            double px = 70;
            if (TimeLine.TimeScale < 1440)
            {
                px = 40;
            }

            double msPixel = ((TimeLine.TimeScale * 60.0 * 1000) * 10000.0 / (px));

            long todayticks = TimeLine.Now.Ticks;	//	с этого момента начинаем рисовать

            double vertmin = Scale.ScaleMinimum;
            double vertmax = Scale.ScaleMaximum;
            double PixelVert = (vertmax - vertmin) / (this.ActualHeight - 24);

            if (MixMode == false)
            {
                for (var j = 0; j < EmptyPlaces.Count; j++)
                {
                    EmptyPlaces[j].x1 = ((EmptyPlaces[j].Begin) - todayticks) / msPixel;
                    EmptyPlaces[j].x2 = (EmptyPlaces[j].End - todayticks) / msPixel;
                }
            }

            this.InvalidateVisual();
        }

        /// <summary>
        /// Steps TimeLine.TimeScale through the fixed list 30, 60, 180, 1440 while keeping the
        /// centre time of the view fixed.
        /// </summary>
        protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            int pixscale = TimeLine.TimeScale;

            List<int> scales = new List<int>();
            scales.Add(30);
            scales.Add(60);
            scales.Add(180);
            scales.Add(1440);

            double px = 70;
            if (TimeLine.TimeScale < 1440)
            {
                px = 40;
            }
            double msPixel = ((TimeLine.TimeScale * 60.0 * 1000) * 10000.0 / (px));

            long todayticks = TimeLine.Now.Ticks;	//	с этого момента начинаем 
            long maxticks = (long)(todayticks + (msPixel * this.ActualWidth));		//	заканчиваем
            double width = (maxticks - todayticks) / msPixel;

            // If the current scale is not in the list, scaleindex starts at Count: a negative
            // delta then selects 1440, and a positive delta goes past the end and changes nothing.
            int scaleindex = scales.Count;
            for (var g = 0; g < scales.Count; g++)
            {
                if (pixscale == scales[g])
                {
                    scaleindex = g;
                    break;
                }
            }
            
            
            // A negative delta moves to the next shorter scale (fewer ticks per pixel, more
            // detail); a positive delta moves to the next longer one. At either end of the list
            // the wheel does nothing.
            if (e.Delta < 0)
            {
                scaleindex=scaleindex - 1 ;
                if (scaleindex >= 0)
                {
                    TimeLine.TimeScale = scales[scaleindex];

                    px = 70;
                    if (TimeLine.TimeScale < 1440)
                    {
                        px = 40;
                    }
                    msPixel = ((TimeLine.TimeScale * 60.0 * 1000) * 10000.0 / (px));

                    todayticks = TimeLine.Now.Ticks;	//	с этого момента начинаем 
                    long newmaxticks = (long)(todayticks + (msPixel * this.ActualWidth));		//	заканчиваем
                    double newwidth = (maxticks - todayticks) / msPixel;
                    
                    // Moving Now by half the difference between the old and new spans keeps the
                    // centre fixed. At width 400, going from 60 to 30 shrinks the span from 10 h
                    // to 5 h, so Now moves 2.5 h later.
                    TimeLine.Now = TimeLine.Now.AddTicks((maxticks - newmaxticks) / 2);
                    TimeLine.InvalidateVisual();
                    OnDatumChanged();
                }
            }            
            else
            {
                scaleindex = scaleindex + 1 ;
                if (scaleindex < scales.Count)
                {
                    TimeLine.TimeScale = scales[scaleindex];

                    px = 70;
                    if (TimeLine.TimeScale < 1440)
                    {
                        px = 40;
                    }
                    msPixel = ((TimeLine.TimeScale * 60.0 * 1000) * 10000.0 / (px));

                    todayticks = TimeLine.Now.Ticks;	//	с этого момента начинаем 
                    long newmaxticks = (long)(todayticks + (msPixel * this.ActualWidth));		//	заканчиваем
                    double newwidth = (maxticks - todayticks) / msPixel;

                    TimeLine.Now = TimeLine.Now.AddTicks((maxticks - newmaxticks) / 2);
                    TimeLine.InvalidateVisual();
                    OnDatumChanged();
                }
            }
            // Marking the event handled stops an enclosing scroll container from also scrolling.
            e.Handled = true;
        }

        /// <summary>
        /// PrevMouse is the last cursor position used for dragging, and MoveMode is true only
        /// between a left press and release on this element.
        /// </summary>
        public System.Windows.Point PrevMouse = new System.Windows.Point();
        public bool MoveMode;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            this.Focus();
            PrevMouse = e.GetPosition(this);
            // Focus and the start point are recorded here, so OnMouseMove pans only for drags that
            // began on this element.
            MoveMode = true;
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            MoveMode = false;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Panning needs both the pressed button and MoveMode, so a button pressed outside the
            // element and dragged in does not pan.
            if ((e.LeftButton == MouseButtonState.Pressed)&&(MoveMode==true))
            {
                System.Windows.Point p = e.GetPosition(this);
                double dx = p.X - PrevMouse.X;

                double px = 70;
                if (TimeLine.TimeScale < 1440)
                {
                    px = 40;
                }

                double msPixel = ((TimeLine.TimeScale * 60.0 * 1000) * 10000.0 / (px));

                long todayticks = TimeLine.Now.Ticks;	//	с этого момента начинаем 
                // Dragging right moves Now earlier, so the content follows the cursor. At the
                // 60-minute scale, a 10-pixel drag shifts the view 9e9 ticks, which is 15 minutes.
                todayticks = todayticks - (long)(dx * msPixel);
                DateTime t = new DateTime(todayticks);
                TimeLine.Now = t;
                OnDatumChanged();
                TimeLine.InvalidateVisual();
                // Updating PrevMouse makes each move apply only the distance since the last event,
                // not the distance from the press.
                PrevMouse = p;
            }

            System.Windows.Point p_ = e.GetPosition(this);

            double px_ = 70;
            if (TimeLine.TimeScale < 1440)
            {
                px_ = 40;
            }
            double msPixel_ = ((TimeLine.TimeScale * 60.0 * 1000) * 10000.0 / (px_));

            long todayticks_ = TimeLine.Now.Ticks;	//	с этого момента начинаем 

            int i;
            for (i = 0; i < Datum.Count; i++)
            {
                // The hover window is 1800 seconds in ticks, that is 30 minutes each side of a
                // point, converted to pixels at the current scale.
                double ddd = ((1800*10000.0 * 1000.0));

                double mindt = ((Datum[i].X - todayticks_) - ddd) / msPixel_;
                double maxdt = ((Datum[i].X - todayticks_) + ddd) / msPixel_;

                if ((p_.X >= mindt) && (p_.X <= maxdt))
                {
                    // A Y of exactly 0 is shown as the no-data message rather than as a value, and
                    // the first point whose window contains the cursor wins.
                    if (Datum[i].Y != 0)
                    {
                        tt.Content = "Значение: " + Datum[i].Y + " " + Units + "\nВремя: " + new DateTime((long)Datum[i].X).ToString();
                    }
                    else
                    {
                        tt.Content = "Нет данных";
                    }

                    // The tooltip is placed relative to a rectangle 20 pixels right of and below
                    // the cursor, so it does not sit under the pointer.
                    ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.RelativePoint);
                    ToolTipService.SetIsEnabled(this, true);

                    p_.Offset(20, 20);
                    tt.PlacementRectangle = new Rect(p_, p_);
                    break;
                }
            }

            // i reaches Datum.Count only when no point matched, and then the fallback text is
            // shown and mouse placement is restored.
            if (i >= Datum.Count)
            {
                tt.Content = "Повторите запрос с более широкими временными рамками";
                ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.Mouse);
            }
        }

        /// <summary>
        /// The one tooltip instance set in the constructor; OnMouseMove changes its content and
        /// placement instead of creating new ones.
        /// </summary>
        private ToolTip tt;
    }
}
