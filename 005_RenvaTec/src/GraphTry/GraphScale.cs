/*
 * Draws a vertical value axis along the element's right edge. It draws a line with an arrowhead at
 * the top, a bold title near the top-left corner, and labelled ticks from ScaleMinimum up to
 * ScaleMaximum every ScaleStep. The three limits are WPF dependency properties whose setters call
 * InvalidateVisual, so OnRender repaints from the current values. Layout reports the size it is
 * offered, with infinite sizes replaced by 100, and stacks any child visuals at the origin.
 */
namespace GraphTry
{
    using System;
    using System.Data;
    using System.Drawing;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Media;
    
    
    public class GraphScale : System.Windows.FrameworkElement
    {
        /// <summary>
        /// Visuals owned by this element; VisualChildrenCount and GetVisualChild hand them to WPF
        /// so they are rendered as part of the visual tree.
        /// </summary>
        public System.Windows.Media.VisualCollection _children;
        
        public static System.Windows.DependencyProperty ScaleMaximumProp;
        
        public static System.Windows.DependencyProperty ScaleStepProp;
        
        public static System.Windows.DependencyProperty ScaleMinimumProp;
        
        /// <summary>
        /// The properties are registered without metadata, so an unset one reads as 0.0; with
        /// ScaleStep at 0 the tick loop in OnRender draws nothing.
        /// </summary>
        static GraphScale()
        {
            GraphScale.ScaleMaximumProp = System.Windows.DependencyProperty.Register("ScaleMaximum", typeof(double), typeof(GraphScale));
            GraphScale.ScaleStepProp = System.Windows.DependencyProperty.Register("ScaleStep", typeof(double), typeof(GraphScale));
            GraphScale.ScaleMinimumProp = System.Windows.DependencyProperty.Register("ScaleMinimum", typeof(double), typeof(GraphScale));
        }
        
        public double ScaleMaximum
        {
            get
            {
                return ((double)(this.GetValue(GraphScale.ScaleMaximumProp)));
            }
            set
            {
                this.SetValue(GraphScale.ScaleMaximumProp, value);
				this.InvalidateVisual();
            }
        }
        
        public double ScaleStep
        {
            get
            {
                return ((double)(this.GetValue(GraphScale.ScaleStepProp)));
            }
            set
            {
                this.SetValue(GraphScale.ScaleStepProp, value);
				this.InvalidateVisual();
            }
        }
        
        public double ScaleMinimum
        {
            get
            {
                return ((double)(this.GetValue(GraphScale.ScaleMinimumProp)));
            }
            set
            {
                this.SetValue(GraphScale.ScaleMinimumProp, value);
            	this.InvalidateVisual();
            }
        }
		/// <summary>
		/// Title drawn in bold 12-point Courier New at the top-left; as a plain field, assigning it
		/// does not schedule a repaint by itself.
		/// </summary>
		public string ScaleTitle="Вт";
        public GraphScale()
        {
            this._children = new System.Windows.Media.VisualCollection(this);
        }
        
        protected override int VisualChildrenCount
        {
            get
            {
                return this._children.Count;
            }
        }
        
        /// <summary>
        /// WPF walks children by index from 0 to VisualChildrenCount-1, so any other index is
        /// rejected.
        /// </summary>
        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            if (((index < 0) 
                        || (index >= this._children.Count)))
            {
                throw new System.ArgumentOutOfRangeException();
            }
            return this._children[index];
        }
        
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            System.Windows.Size desiredSize=new System.Windows.Size(availableSize.Width,availableSize.Height);
           
			// An unconstrained dimension arrives as infinity and cannot be returned as a desired
			// size, so it becomes 100; for example, inside a StackPanel the height becomes 100.
			if((desiredSize.Width==double.NegativeInfinity)||(desiredSize.Width==double.PositiveInfinity))
			{
				desiredSize.Width=100;
			}
			if((desiredSize.Height==double.NegativeInfinity)||(desiredSize.Height==double.PositiveInfinity))
			{
				desiredSize.Height=100;					
			}
			// Every child is measured against the same size the element asks for itself.
			foreach (System.Windows.UIElement obj in this._children)
		    {
		        obj.Measure(desiredSize);
		    }
            return desiredSize;
        }
        
        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            System.Windows.Size returnSize=new System.Windows.Size(finalSize.Width,finalSize.Height);
            
            // All children get the same origin (0,0) and their own desired size, so they overlap
            // rather than being laid out side by side.
            foreach (System.Windows.UIElement obj in this._children)
            {
                double x = 0;
                double y = 0; 
                obj.Arrange(new System.Windows.Rect(new System.Windows.Point(x, y), obj.DesiredSize));
            }
            return returnSize;
        }
        
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {

            System.Windows.Media.Pen p = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 1);
            // The axis sits on the right edge: the arrowhead (±3 px) and ticks (±2 px) straddle
            // it, and labels are right-aligned 4 px to its left.
            double pos_x=ActualWidth;
            
            // Vertical centre of the title; it shares the top band above the highest tick with the
            // arrowhead.
            double pos_y0=8;
            
            dc.DrawLine(p, new System.Windows.Point(pos_x,ActualHeight), new System.Windows.Point(pos_x,0));
			dc.DrawLine(p, new System.Windows.Point(pos_x,0), new System.Windows.Point(pos_x-3,5));
            dc.DrawLine(p, new System.Windows.Point(pos_x,0), new System.Windows.Point(pos_x+3,5));
			System.Windows.Media.FormattedText MyText0 = new System.Windows.Media.FormattedText(ScaleTitle,
            		System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Courier New"),
                    12, 
                    System.Windows.Media.Brushes.Black);
			MyText0.SetFontWeight(FontWeights.Bold);
			dc.DrawText(MyText0,new System.Windows.Point(5,pos_y0-MyText0.Height/2));

			double cur_scale;
			double min_scale=ScaleMinimum;
			double max_scale=ScaleMaximum;
			double scale_step=ScaleStep;
			
			// Value units per pixel over the height minus a 24 px top band; e.g. min 0, max 100,
			// ActualHeight 224 gives 0.5, so 100 lands at y=24 and 50 at y=124.
			double scale_unit=(max_scale-min_scale)/((double)(ActualHeight-24));
			cur_scale=min_scale;
			// Requiring a positive step keeps the loop from running forever when the step is 0 or
			// negative; a minimum above the maximum draws no ticks.
			while(scale_step>0&&cur_scale<=max_scale)
			{
				// y is measured from the bottom using cur_scale-min_scale,
				// so the minimum sits at the bottom of the element.
				double pos_y=ActualHeight-(cur_scale-min_scale)/scale_unit;
				dc.DrawLine(p, new System.Windows.Point(pos_x-2,pos_y), new System.Windows.Point(pos_x+2,pos_y)); 

				// N3 gives three decimals with the current culture's separators, e.g. 1234.5 is
				// shown as "1,234.500" under an English culture.
				string text=string.Format("{0:N3}",cur_scale);
				System.Windows.Media.FormattedText MyText = new System.Windows.Media.FormattedText(
                    text,
            		System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Courier New"),
                    10, 
                    System.Windows.Media.Brushes.Black);
				// The label's right edge sits 4 px left of the axis and its middle lines up with
				// the tick.
				dc.DrawText(MyText,new System.Windows.Point(pos_x-4-MyText.Width,pos_y-MyText.Height/2));
				
				// The value is built by repeated addition, so ticks fall at min, min+step,
				// min+2·step and so on while they stay at or below the maximum.
				cur_scale+=scale_step;
			}
		}
    }
}
