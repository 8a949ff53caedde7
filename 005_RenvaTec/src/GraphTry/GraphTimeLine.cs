/*
 * Draws a horizontal time axis starting at Now on the left edge: a baseline, evenly spaced tick
 * marks, HH:mm labels and date labels. Now and TimeScale are dependency properties whose setters
 * redraw the element. OnRender turns TimeScale into a ticks-per-pixel ratio, aligns the first mark
 * to a whole interval and steps across ActualWidth.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Globalization;

namespace GraphTry
{
    public class GraphTimeLine : FrameworkElement
    {
        /// <summary>
        /// Backs VisualChildrenCount and GetVisualChild, so every visual added here is measured and
        /// arranged by the overrides below.
        /// </summary>
        public VisualCollection _children;


        static GraphTimeLine()
        {
            NowProp = DependencyProperty.Register("Now", typeof(DateTime), typeof(GraphScale));
            TimeScaleProp = DependencyProperty.Register("TimeScale", typeof(int), typeof(GraphScale));
        }

        public static DependencyProperty NowProp;

        /// <summary>
        /// Assigning through this setter also calls InvalidateVisual; a value set through SetValue
        /// or a binding changes the property without that call.
        /// </summary>
        public DateTime Now
        {
            get { return (DateTime)GetValue(NowProp); }
            set
            {
                SetValue(NowProp, value);
                InvalidateVisual();
            }
        }

        /// <summary>
        /// TimeScale is the number of minutes between marks; OnRender needs it to be at least 1,
        /// because the interval is used as a remainder divisor.
        /// </summary>
        public static DependencyProperty TimeScaleProp;
        //минут
        public int TimeScale
        {
            get { return (int)GetValue(TimeScaleProp); }
            set
            {
                SetValue(TimeScaleProp, value);
                InvalidateVisual();
            }
        }

        public GraphTimeLine()
        {
            _children = new VisualCollection(this);
        }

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

        // Calculate the size that this element computes
        // during the measure layout pass.
        protected override Size MeasureOverride(Size availableSize)
        {
            Size mySize = new Size(availableSize.Width, availableSize.Height);

            // If initial measurement is infinite,
            // use some other default value. 
            if (mySize.Width == Double.PositiveInfinity ||
                mySize.Width == Double.NegativeInfinity)
                mySize.Width = 100;
            if (mySize.Height == Double.PositiveInfinity ||
                mySize.Height == Double.NegativeInfinity)
                mySize.Height = 100;

            // Perform a measure on all children,
            // so they are prepared for the arrange pass.
            foreach (UIElement child in _children)
                child.Measure(mySize);

            return mySize;
        }

        // During the arrange pass, position and size
        // all children
        protected override Size ArrangeOverride(Size finalSize)
        {
            Size mySize = new Size(finalSize.Width, finalSize.Height);
            double x;
            double y;

            // Every child is placed at (0,0) with its desired size, so children overlap at the
            // top-left corner.
            foreach (UIElement child in _children)
            {
                x = 0;
                y = 0;
                child.Arrange(new Rect(new Point(x, y), child.DesiredSize));
            }
            return mySize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // y is the pixel spacing between adjacent marks: 40 when the interval is shorter than
            // a day, otherwise 70.
            double y = 70;
            if (TimeScale < 1440)
                y = 40;

            Pen p = new Pen(Brushes.Black, 1);
            dc.DrawLine(p, new Point(0, 0), new Point(ActualWidth, 0));
            // tr is ticks per pixel, one interval (TimeScale·6·10^8 ticks) spread over y pixels;
            // for TimeScale 60 that is 36·10^9 / 40 = 9·10^8 ticks, or 90 seconds per pixel.
            double tr = (TimeScale * 60d * 1000 * 10000) / y;//один пиксель
            long time_start = Now.Ticks;

            // end_draw is the time at the right edge; last_time_draw equals one interval in ticks
            // and is the loop step.
            long end_draw = (long)(time_start + tr * ActualWidth);
            long last_time_draw = (long)(tr * y);

            // First mark is the next multiple of the interval, counted from tick 0, strictly after
            // Now; an already aligned Now skips a whole interval. Example: Now 10:20, TimeScale 60
            // gives 11:00 at x = 2400 s / 90 s ≈ 26.7 px.
            long mark_start = time_start + ((long)(TimeScale * 60d * 1000 * 10000) - (long)decimal.Remainder(time_start, (long)(TimeScale * 60d * 1000 * 10000)));
            DateTime buf = new DateTime(mark_start);

            for (long i = mark_start; i < end_draw; i += last_time_draw)
            {
                double x = (i - time_start) / tr;
                // Each mark gets a 5-pixel tick below the baseline; for intervals under a day an
                // HH:mm label is centred beneath it.
                dc.DrawLine(p, new Point(x, 5), new Point(x, 0));
                DateTime t = new DateTime(i);
                if (TimeScale < 1440)
                {
                    string st = String.Format("{0:D2}:{1:D2}", t.Hour, t.Minute);
                    FormattedText ft = new FormattedText(st, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 10, Brushes.Black);
                    dc.DrawText(ft, new Point(x - ft.Width / 2, 8));
                }
                // A mark falling exactly on midnight gets a line across the full height.
                if (t.Hour == 00 && t.Minute == 00)
                    dc.DrawLine(p, new Point(x, ActualHeight), new Point(x, 0));
                // Only these TimeScale values get date labels: 30 at 04:30, 12:30 and 20:30, 60 at
                // 04, 12 and 20 hours, 180 and 360 at noon.
                switch (TimeScale)
                {
                    case 30:
                        if ((t.Hour == 4 && t.Minute == 30) || (t.Hour == 12 && t.Minute == 30) || (t.Hour == 20 && t.Minute == 30))
                        {
                            string st = String.Format("{0:D2}.{1:D2}.{2:D4}", t.Day, t.Month, t.Year);
                            FormattedText ft = new FormattedText(st, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 12, Brushes.Black);
                            dc.DrawText(ft, new Point(x - ft.Width / 2, 20));
                        }
                        break;
                    case 60:
                        if ((t.Hour == 4) || (t.Hour == 12) || (t.Hour == 20))
                        {
                            string st = String.Format("{0:D2}.{1:D2}.{2:D4}", t.Day, t.Month, t.Year);
                            FormattedText ft = new FormattedText(st, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 12, Brushes.Black);
                            dc.DrawText(ft, new Point(x - ft.Width / 2, 20));
                        }
                        break;
                    case 180:
                    case 360:
                        if ((t.Hour == 12))
                        {
                            string st = String.Format("{0:D2}.{1:D2}.{2:D4}", t.Day, t.Month, t.Year);
                            FormattedText ft = new FormattedText(st, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 12, Brushes.Black);
                            dc.DrawText(ft, new Point(x - ft.Width / 2, 20));
                        }
                        break;
                    // With day-long intervals every mark carries its date, placed 5 px right of
                    // the tick instead of centred.
                    case 1440:
                        {
                            string st = String.Format("{0:D2}.{1:D2}.{2:D4}", t.Day, t.Month, t.Year);
                            FormattedText ft = new FormattedText(st, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 10, Brushes.Black);
                            dc.DrawText(ft, new Point(x + 5, 8));
                        }
                        break;
                }
            }
        }
    }
}
