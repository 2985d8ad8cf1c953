/*
 * Draws a vertical scale bar labelled with a round number of millimetres, picked so that the bar's
 * pixel length falls between a quarter and a half of Length. Dependency properties marked
 * AffectsRender cause a redraw when they change. Clone builds a copy by writing this ruler to a
 * string with XmlStorageHelper and loading that string into a new ruler.
 */
using System;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace ViewerControlLayout.ROIModels
{
    internal class FusionRulerCtrl : FrameworkElement, ICloneable
    {
        public static readonly DependencyProperty LengthProperty = DependencyProperty.Register(
            "Length",
            typeof(double),
            typeof(FusionRulerCtrl),
            new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty RulerTextFontSizeProperty = DependencyProperty.Register(
            "RulerTextFontSize",
            typeof(double),
            typeof(FusionRulerCtrl),
            new FrameworkPropertyMetadata());
        public static readonly DependencyProperty RulerWidthSizeProperty = DependencyProperty.Register(
            "RulerWidthSize",
            typeof(double),
            typeof(FusionRulerCtrl),
            new FrameworkPropertyMetadata());
        public static readonly DependencyProperty RulerPixelLengthProperty = DependencyProperty.Register(
           "RulerPixelLength",
           typeof(double),
           typeof(FusionRulerCtrl),
           new FrameworkPropertyMetadata(0.318, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
            "Zoom", typeof(int), typeof(FusionRulerCtrl), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MarksBrushProperty = DependencyProperty.Register(
            "MarksBrush", typeof(Brush), typeof(FusionRulerCtrl), new FrameworkPropertyMetadata(Brushes.LightGoldenrodYellow, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Length
        {
            get { return (double)this.GetValue(LengthProperty); }
            set { this.SetValue(LengthProperty, value); }
        }
        public double RulerTextFontSize
        {
            get { return (double)this.GetValue(RulerTextFontSizeProperty); }
            set { this.SetValue(RulerTextFontSizeProperty, value); }
        }
        public double RulerWidthSize
        {
            get { return (double)this.GetValue(RulerWidthSizeProperty); }
            set { this.SetValue(RulerWidthSizeProperty, value); }
        }
        public double RulerPixelLength
        {
            get { return (double)this.GetValue(RulerPixelLengthProperty); }
            set { this.SetValue(RulerPixelLengthProperty, value); }
        }
        public int Zoom
        {
            get { return (int)GetValue(ZoomProperty); }
            set 
            { 
                this.SetValue(ZoomProperty, value);
                // Redraws when the CLR setter is used; changes made through bindings or SetValue
                // skip this setter and rely on AffectsRender instead.
                this.InvalidateVisual();
            }
        }
        public Brush MarksBrush
        {
            get { return (Brush)GetValue(MarksBrushProperty); }
            set { this.SetValue(MarksBrushProperty, value); }
        }

        /// <summary>
        /// Holds the bar's pixel length from the last render and is overwritten on each OnRender.
        /// </summary>
        public double rulerLength = 0;

        public FusionRulerCtrl()
        {
            // These two properties have no default in their metadata (so 0.0), so the constructor
            // gives them usable sizes.
            this.RulerTextFontSize = 10;
            this.RulerWidthSize = 10;
        }


        protected override void OnRender(DrawingContext drawingContext)
        {
            // Returns without drawing when either value is zero, which also prevents the division
            // by RulerPixelLength below.
            if (RulerPixelLength < Double.Epsilon || Zoom == 0)
            {
                return;
            }
            base.OnRender(drawingContext);

            int i = 100;
            // i * Zoom / 100 is integer division, so it truncates before the division by the
            // double. Example: Zoom 100 and RulerPixelLength 0.5 give 100 / 0.5 = 200.
            this.rulerLength = i * this.Zoom / 100 / this.RulerPixelLength;
            // Steps i through round values until the bar fits [Length/4, Length/2]. With the
            // numbers above and Length 20, i goes 100→50→40→30→20→10→5, rulerLength goes
            // 200→100→80→60→40→20→10, and the bar ends up labelled 5mm.
            while (i > 0 && (this.rulerLength > this.Length / 2 || this.rulerLength < this.Length / 4))
            {
                int ii = i;
                // Growth steps are +1 below 5, +5 below 10, +10 below 50 and +50 above that, so i
                // stays on values such as 1–5, 10, 20…50, 100, 150.
                if (this.rulerLength < this.Length / 4)
                {
                    if (i < 5)
                        i++;
                    else if (i < 10)
                        i += 5;
                    else if (i < 50)
                        i += 10;
                    else
                        i += 50;
                }
                else if (this.rulerLength > this.Length / 2)
                {
                    // Shrinking can take i to 0; the loop then ends at rulerLength 0 and the check
                    // below skips drawing.
                    if (i <= 5)
                        i--;
                    else if (i <= 10)
                        i -= 5;
                    else if (i <= 50)
                        i -= 10;
                    else
                        i -= 50;
                }
                // Scales the pixel length by the same ratio as i, which keeps the pixels per
                // millimetre fixed.
                this.rulerLength = this.rulerLength * i / ii;
            }
            if (i > 0)
            {
                string str = i.ToString(CultureInfo.CurrentCulture) + "mm";
                // The bar is drawn two thirds of the way across Width and is centred vertically
                // within Length.
                Point p1 = new Point(this.Width * 2 / 3, this.Length / 2 - this.rulerLength / 2);
                Point p2 = new Point(this.Width * 2 / 3, this.Length / 2 + this.rulerLength / 2);
                int j = 0;
                int k = 10;
                // Ten divisions give eleven ticks (j = 0…10); when the ticks would be under one
                // pixel apart, nothing is drawn at all.
                double tickSpacing = this.rulerLength / k;
                if (tickSpacing < 1)
                {
                    return;
                }
                drawingContext.DrawLine(new Pen(MarksBrush, 1.0), p1, p2);
                while (j <= k)
                {
                    // Each tick extends left from the bar by RulerWidthSize.
                    drawingContext.DrawLine(
                        new Pen(MarksBrush, 1.0),
                        new Point(this.Width * 2 / 3 - this.RulerWidthSize, p1.Y + tickSpacing * j),
                        new Point(this.Width * 2 / 3, p1.Y + tickSpacing * j));
                    j++;
                }
                FormattedText txt = new FormattedText(
                    str,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Arial"),
                    this.RulerTextFontSize,
                    Brushes.LightGoldenrodYellow);
                txt.SetFontWeight(FontWeights.Normal);
                txt.TextAlignment = TextAlignment.Center;
                // The label is centred on half of Width and sits 5 pixels below the bar's lower
                // end.
                drawingContext.DrawText(txt, new Point(0.5 * this.Width, this.Length / 2 + this.rulerLength / 2 + 5));

            }
        }

        public object Clone()
        {
            FusionRulerCtrl ruler = new FusionRulerCtrl();
            // Which values the copy gets depends entirely on what XmlStorageHelper writes and
            // reads back.
            XmlStorageHelper xmlHelper = new XmlStorageHelper();
            string xmlStr = xmlHelper.ConvertToString(this);
            xmlHelper.LoadFromString(ruler, xmlStr);
            return ruler;
        }
    }
}
