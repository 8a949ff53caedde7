/*
 * Shows a set of points as either a line chart or a histogram by keeping two drawing areas filled
 * with identical copies of the data and switching which one is visible. SetDatum and
 * SetDatumInMixMode clear both areas, refill them, derive the vertical scale from the largest Y
 * value, and then ask each area and the shared scale to redraw. SetDatum also records runs of zero
 * Y values as empty places and hands them to both areas. The mix mode variant fills up to three
 * series and records no empty places.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GraphTry
{
    /// <summary>
    /// Логика взаимодействия для ProfilrGraph.xaml
    /// </summary>
    public partial class ProfilrGraph : UserControl
    {
        /// <summary>
        /// Set to true by ShowGistogram and to false by ShowLine.
        /// </summary>
        public Boolean Gistogram;
        
        public ProfilrGraph()
        {
            InitializeComponent();

            // Both areas get the same Scale and TimeLine elements, so whichever area is visible
            // draws against one shared axis.
            LineArea.Scale = Scale;
            LineArea.TimeLine = TimeLine;

            GistArea.Scale = Scale;
            GistArea.TimeLine = TimeLine;
        }

        public void ShowGistogram()
        {
            Gistogram = true;
            LineArea.Visibility = Visibility.Hidden;
            GistArea.Visibility = Visibility.Visible;
            // Redraws the newly shown area from its current Datum.
            GistArea.OnDatumChanged();
        }

        public void ShowLine()
        {
            Gistogram = false;
            GistArea.Visibility = Visibility.Hidden;
            LineArea.Visibility = Visibility.Visible;
            LineArea.OnDatumChanged();
        }

        /// <summary>
        /// Each point is copied into both areas, so the line and histogram views always hold the
        /// same series.
        /// </summary>
        public void SetDatum(List<Point> Datum)
        {
            Double MinY = 10000;
            Double MaxY = -10000;
            EmptyPlaceType EmptyType = null;

            LineArea.Datum.Clear();
            LineArea.EmptyPlaces.Clear();

            GistArea.Datum.Clear();
            GistArea.EmptyPlaces.Clear();
            Double i = 0, j = 0;
            for (Int32 k = 0; k < Datum.Count; k++)
            {
                i = Datum[k].X;
                j = Datum[k].Y;

                LineArea.Datum.Add(new Point(i, j));
                GistArea.Datum.Add(new Point(i, j));

                if (j > MaxY)
                {
                    MaxY = j;
                }

                if (j < MinY)
                {
                    MinY = j;
                }

                // A zero Y opens an empty run at that X, and the first nonzero Y after it closes
                // the run at its own X. For Y values 5, 0, 0, 3 at X 1 to 4, the run is Begin 2,
                // End 4. The same run object is added to both areas' EmptyPlaces.
                if (Datum[k].Y == 0.0 && EmptyType == null)
                {
                    EmptyType = new EmptyPlaceType();
                    EmptyType.Begin = Datum[k].X;
                }

                if (Datum[k].Y != 0.0 && EmptyType != null)
                {
                    EmptyType.End = Datum[k].X;
                    LineArea.EmptyPlaces.Add(EmptyType);
                    GistArea.EmptyPlaces.Add(EmptyType);
                    EmptyType = null;
                }

            }

            // A run still open after the last point ends at that point's X, which is held in i.
            if (EmptyType != null)
            {
                EmptyType.End = i;
                LineArea.EmptyPlaces.Add(EmptyType);
                GistArea.EmptyPlaces.Add(EmptyType);
                EmptyType = null;
            }

            // An empty or all-zero series would give a zero maximum and a zero step; a maximum of
            // 1 keeps the scale usable, with a step of 0.1.
            if (MaxY == 0.0 || Datum.Count == 0)
            {
                MaxY = 1;
            }

            Scale.ScaleMinimum = 0;
            Scale.ScaleMaximum = MaxY;
            // The scale has ten divisions from zero, so a MaxY of 250 gives a step of 25.
            Scale.ScaleStep = MaxY / 10;

            LineArea.OnDatumChanged();
            GistArea.OnDatumChanged();

            Scale.InvalidateVisual();
        }


        /// <summary>
        /// Two-series form, which passes an empty third series.
        /// </summary>
        public void SetDatumInMixMode( List<Point> Datum, List<Point> Datum2)
        {
            List<Point> Datum3 = new List<Point>();
            SetDatumInMixMode(Datum, Datum2, Datum3);
        }
        

        /// <summary>
        /// Copies each series into both areas and computes no empty places.
        /// </summary>
        public void SetDatumInMixMode(List<Point> Datum, List<Point> Datum2, List<Point> Datum3)
        {
            Double MinY = 10000;
            Double MaxY = -10000;

            LineArea.Datum.Clear();
            LineArea.Datum2.Clear();
            LineArea.Datum3.Clear();
            LineArea.EmptyPlaces.Clear();

            GistArea.Datum.Clear();
            GistArea.Datum2.Clear();
            GistArea.Datum3.Clear();
            GistArea.EmptyPlaces.Clear();

            Double i2 = 0, j2 = 0;

            for (Int32 k = 0; k < Datum.Count; k++)
            {
                i2 = Datum[k].X;
                j2 = Datum[k].Y;

                LineArea.Datum.Add(new Point(i2, j2));
                GistArea.Datum.Add(new Point(i2, j2));

                if (j2 > MaxY)
                {
                    MaxY = j2;
                }

                if (j2 < MinY)
                {
                    MinY = j2;
                }
            }

            if (MaxY == 0.0 || Datum.Count == 0)
            {
                MaxY = 1;
            }

            // This scale comes from the first series alone and is overwritten below once the other
            // series have been seen.
            Scale.ScaleMinimum = 0;
            Scale.ScaleMaximum = MaxY;
            Scale.ScaleStep = MaxY / 10;

            // MaxY keeps running from the first series' value, so after these loops it is the
            // maximum over all three series, and at least 1 when the first series was empty or all
            // zero.
            for (Int32 k = 0; k < Datum2.Count; k++)
            {
                i2 = Datum2[k].X;
                j2 = Datum2[k].Y;

                LineArea.Datum2.Add(new Point(i2, j2));
                GistArea.Datum2.Add(new Point(i2, j2));

                if (j2 > MaxY)
                {
                    MaxY = j2;
                }

                if (j2 < MinY)
                {
                    MinY = j2;
                }

            }

            for (Int32 k = 0; k < Datum3.Count; k++)
            {
                i2 = Datum3[k].X;
                j2 = Datum3[k].Y;

                LineArea.Datum3.Add(new Point(i2, j2));
                GistArea.Datum3.Add(new Point(i2, j2));


                if (j2 > MaxY)
                {
                    MaxY = j2;
                }

                if (j2 < MinY)
                {
                    MinY = j2;
                }
            }

             
            Scale.ScaleMinimum = 0;
            // For example, a first series peaking at 40 and a second peaking at 70 give
            // ScaleMaximum 70 and a step of 7.
            Scale.ScaleMaximum = Math.Max(MaxY, Scale.ScaleMaximum);
            Scale.ScaleStep = Scale.ScaleMaximum / 10;

            LineArea.OnDatumChanged();
            GistArea.OnDatumChanged();
            
            Scale.InvalidateVisual();
        }
    }
    
   
}
