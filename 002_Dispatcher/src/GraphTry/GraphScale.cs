/*
 * Draws a vertical value axis along the right edge of the element: a line with an arrowhead at the
 * top, a bold title at the top left, and labelled ticks from ScaleMinimum to ScaleMaximum every
 * ScaleStep. The three values are dependency properties registered in the static constructor.
 * Their CLR setters call InvalidateVisual to request a redraw. Any visuals placed in _children are
 * reported to WPF, measured with the clamped available size and arranged at the origin.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Globalization;

namespace GraphTry {
    public class GraphScale : FrameworkElement {
        /// <summary>
        /// Owned by this element and exposed through VisualChildrenCount and GetVisualChild.
        /// </summary>
        public VisualCollection _children;

        /// <summary>
        /// A plain field, so assigning it does not invalidate the visual; the new title appears on
        /// the next render.
        /// </summary>
        public string ScaleTitle = "Вт";

        /// <summary>
        /// The properties are registered without metadata, so each defaults to 0.0. A ScaleStep of
        /// 0 makes OnRender draw no ticks.
        /// </summary>
        static GraphScale() {
            ScaleMaximumProp = DependencyProperty.Register("ScaleMaximum", typeof(double), typeof(GraphScale));
            ScaleStepProp = DependencyProperty.Register("ScaleStep", typeof(double), typeof(GraphScale));
            ScaleMinimumProp = DependencyProperty.Register("ScaleMinimum", typeof(double), typeof(GraphScale));
        }

        public GraphScale() {
            _children = new VisualCollection(this);
        }

        public static DependencyProperty ScaleMaximumProp, ScaleStepProp, ScaleMinimumProp;

        /// <summary>
        /// Only assignments through these CLR setters call InvalidateVisual, because the
        /// registrations carry no render-affecting flags.
        /// </summary>
        public double ScaleMaximum {
            get { return (double)GetValue(ScaleMaximumProp); }
            set { SetValue(ScaleMaximumProp, value); InvalidateVisual(); }
        }

        public double ScaleStep {
            get { return (double)GetValue(ScaleStepProp); }
            set { SetValue(ScaleStepProp, value); InvalidateVisual(); }
        }

        public double ScaleMinimum {
            get { return (double)GetValue(ScaleMinimumProp); }
            set { SetValue(ScaleMinimumProp, value); InvalidateVisual(); }
        }

        protected override int VisualChildrenCount {
            get { return _children.Count;}
        }

        protected override Visual GetVisualChild(int index) {
            // Rejects any index outside the collection, as WPF's visual-tree contract expects.
            if (index < 0 || index >= _children.Count) {
                throw new ArgumentOutOfRangeException();
            }
            return _children[index];
        }

        /// <summary>
        /// An infinite width or height is replaced with 100. Each child is measured with the
        /// clamped size, and that size is returned, so the element claims all finite space offered.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) {
            long ticks = DateTime.Now.Ticks;
            Size psize = new Size(availableSize.Width,availableSize.Height);
            if (psize.Width == double.NegativeInfinity || psize.Width == double.PositiveInfinity)
                psize.Width = 100;
            if (psize.Height == double.NegativeInfinity || psize.Height == double.PositiveInfinity)
                psize.Height = 100;
            foreach (UIElement child in _children) {
                child.Measure(psize);
            }
            return psize;
        }

        protected override Size ArrangeOverride(Size finalSize) {
            long ticks = DateTime.Now.Ticks;
            Size psize = new Size(finalSize.Width, finalSize.Height);
            // Every child is placed at (0,0) at its desired size; the returned size is the full
            // final size.
            foreach (UIElement child in _children) {
                double x = 0;
                double y = 0;
                child.Arrange(new Rect(new Point(x,y),child.DesiredSize));
            }
            return psize;
        }

        protected override void OnRender(DrawingContext dc) {
            long ticks = DateTime.Now.Ticks;
            Pen shotPen = new Pen(Brushes.Black,1);
            double x = this.ActualWidth;
            double y = 8;
            // The axis sits on the right edge, x = ActualWidth, and runs from the bottom to y = 0.
            // The two short strokes to x±3 at y = 5 form the arrowhead.
            dc.DrawLine(shotPen,new Point(x,this.ActualHeight),new Point(x,0));
            dc.DrawLine(shotPen, new Point(x, 0), new Point(x - 3, 5));
            dc.DrawLine(shotPen, new Point(x, 0), new Point(x + 3, 5));
            FormattedText Tspan = new FormattedText(this.ScaleTitle, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 12, Brushes.Black) { };
            Tspan.SetFontWeight(FontWeights.Bold);
            // The title is centred vertically on y = 8, inside the top 24 px that are kept free of
            // tick scaling.
            dc.DrawText(Tspan, new Point(5, y - Tspan.Height / 2));
            double Val;
            double mVal = this.ScaleMinimum;
            double MVal = this.ScaleMaximum;
            double Step = this.ScaleStep;
            // Value units per pixel over the height minus 24 px. For example, minimum 0, maximum
            // 1000 and ActualHeight 524 give 1000 / 500 = 2.
            double scaleStep = (MVal - mVal) / (this.ActualHeight-24);
            // The Step > 0 test stops the loop when the step is zero or negative. Ticks start at
            // the minimum and advance by Step while not passing the maximum.
            for (Val = mVal; Step > 0 && Val <= MVal; Val += Step) {
                // Positions use Val minus the minimum, so a tick lands at its offset from
                // ScaleMinimum. With the example above, the value 500 is drawn 250 px above
                // the bottom.
                double nx = this.ActualHeight - (Val - mVal) / scaleStep;
                dc.DrawLine(shotPen,new Point(x-2,nx),new Point(x+2,nx));
                // N3 formatting with the current culture gives three decimals and group
                // separators. The label is right-aligned 4 px left of the axis and centred on its
                // tick.
                string num = string.Format("{0:N3}", Val);
                FormattedText Tspan2 = new FormattedText(num, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 10, Brushes.Black) { };
                dc.DrawText(Tspan2, new Point(x - 4 - Tspan2.Width, nx - Tspan2.Height / 2));
            }
        }
    }
}
