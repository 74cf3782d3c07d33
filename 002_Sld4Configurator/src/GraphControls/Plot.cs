namespace Sld4Configurator.GraphControls
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Class Plot.
    /// </summary>
    /// <seealso cref="System.Windows.FrameworkElement" />
    internal class Plot : FrameworkElement
    {
        /// <summary>
        /// The dataproperty
        /// </summary>
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
            "Data",
            typeof(Collection<DataPoint>),
            typeof(Plot),
            // ReSharper disable once ExplicitCallerInfoArgument
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnDataChanged)));

        /// <summary>
        /// The x minimum property
        /// </summary>
        public static readonly DependencyProperty XMinProperty = DependencyProperty.Register("XMin", typeof(double), typeof(Plot), new UIPropertyMetadata(0.0));

        /// <summary>
        /// The x maximum property
        /// </summary>
        public static readonly DependencyProperty XMaxProperty = DependencyProperty.Register("XMax", typeof(double), typeof(Plot), new UIPropertyMetadata(10000.0));

        /// <summary>
        /// The y minimum property
        /// </summary>
        public static readonly DependencyProperty YMinProperty = DependencyProperty.Register("YMin", typeof(double), typeof(Plot), new UIPropertyMetadata(50000.0));

        /// <summary>
        /// The y maximum property
        /// </summary>
        public static readonly DependencyProperty YMaxProperty = DependencyProperty.Register("YMax", typeof(double), typeof(Plot), new UIPropertyMetadata(150000.0));

        /// <summary>
        /// The foreground property
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
            "Foreground",
            typeof(Brush),
            typeof(Plot),
            // ReSharper disable once ExplicitCallerInfoArgument
            new FrameworkPropertyMetadata(Brushes.Blue, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Initializes a new instance of the <see cref="Plot" /> class.
        /// </summary>
        public Plot()
        {
            // Clipping keeps line segments for points outside the X/Y range from being drawn past
            // the control's edges.
            this.ClipToBounds = true;
            this.IsHitTestVisible = false;
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public Collection<DataPoint> Data
        {
            get => (Collection<DataPoint>)this.GetValue(DataProperty);

            set => this.SetValue(DataProperty, value);
        }

        /// <summary>
        /// Gets or sets the x minimum.
        /// </summary>
        /// <value>The x minimum.</value>
        public double XMin
        {
            get => (double)this.GetValue(XMinProperty);

            set => this.SetValue(XMinProperty, value);
        }

        /// <summary>
        /// Gets or sets the x maximum.
        /// </summary>
        /// <value>The x maximum.</value>
        public double XMax
        {
            get => (double)this.GetValue(XMaxProperty);

            set => this.SetValue(XMaxProperty, value);
        }

        /// <summary>
        /// Gets or sets the y minimum.
        /// </summary>
        /// <value>The y minimum.</value>
        public double YMin
        {
            get => (double)this.GetValue(YMinProperty);

            set => this.SetValue(YMinProperty, value);
        }

        /// <summary>
        /// Gets or sets the y maximum.
        /// </summary>
        /// <value>The y maximum.</value>
        public double YMax
        {
            get => (double)this.GetValue(YMaxProperty);

            set => this.SetValue(YMaxProperty, value);
        }

        /// <summary>
        /// Gets or sets the foreground.
        /// </summary>
        /// <value>The foreground.</value>
        public Brush Foreground
        {
            get => (Brush)this.GetValue(ForegroundProperty);

            set => this.SetValue(ForegroundProperty, value);
        }

        /// <summary>
        /// Called during rendering.
        /// </summary>
        /// <param name="drawingContext">The drawing instructions for a specific element. This context is provided to the layout system.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // This reads the grandparent's visibility, so the plot has to sit exactly two elements
            // deep under a FrameworkElement, or this cast throws.
            if (this.Data == null
                ||
                this.Data.Count == 0
                ||
                // ReSharper disable once PossibleNullReferenceException
                // Nothing to plot
                ((FrameworkElement)((FrameworkElement)this.Parent).Parent).Visibility == Visibility.Collapsed)
            {
                return;
            }

            // get the scale using the actual height and width and the maximum values
            var xscale = this.ActualWidth / (this.XMax - this.XMin);
            // If YMax equals YMin, or XMax equals XMin, the scale becomes infinite and the
            // computed points are not usable.
            var yscale = this.ActualHeight / (this.YMax - this.YMin);

            // 1 to connect all data points, or 2 to display them separate
            var displayMode = 1;

            // store data counter
            var i = 0;

            // initialize geometry start point
            var point = this.Data[0].ToPoint(xscale, yscale, this.XMin, this.YMin, this.ActualHeight);

            // find first on-chart point
            do
            {
                // If no point reaches YMin, the index is reset to 0 and the figure starts from the
                // last point that was converted.
                if (i > this.Data.Count - 1)
                {
                    i = 0;
                    break;
                }

                point = this.Data[i].ToPoint(xscale, yscale, this.XMin, this.YMin, this.ActualHeight);
                ++i;
            }
            while (this.Data[i - 1].YCoordinate < this.YMin);

            // create the geometry (multiple line segments) representing the data
            var geometry = new StreamGeometry();

            // open the geometry to write
            using (var context = geometry.Open())
            {
                // begin the figure
                context.BeginFigure(point, false, false);

                // remember last distance so far
                var lastPoint = point;
                var previousPoint = point;

                // now draw the points
                for (var j = i; j < this.Data.Count; j += displayMode)
                {
                    var pnt = this.Data[j].ToPoint(xscale, yscale, this.XMin, this.YMin, this.ActualHeight);

                    // skip point if previous was close. distance in pixels
                    var distance = Distance(lastPoint, pnt);

                    // After a jump of more than 50 pixels, the line is first taken to the previous
                    // point and only then to the new one.
                    if (distance > 50)
                    {
                        context.LineTo(previousPoint, true, true);
                        lastPoint = pnt;
                    }

                    // A point that lies within a fiftieth of the height of the last drawn point is
                    // left out. For example, at 500 px high, points closer than 10 px are dropped.
                    if (distance > (this.ActualHeight / 50))
                    {
                        context.LineTo(pnt, true, true);
                        lastPoint = pnt;
                    }

                    previousPoint = pnt;
                }
            }

            // Freezing the geometry and the drawing makes them read-only, so WPF does not have to
            // track changes to them.
            geometry.Freeze();

            var drawing = new GeometryDrawing
            {
                Geometry = geometry,
                Pen = new Pen(this.Foreground, 1)
            };

            drawing.Freeze();

            // draw the line on the canvas
            drawingContext.DrawDrawing(drawing);
        }

        /// <summary>
        /// Handles the <see cref="E:DataChanged" /> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void OnDataChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var plot = (Plot)sender;
            if (plot.Data == null || plot.Data.Count == 0)
            {
                // nothing to adjust
                return;
            }

            // The X axis always starts at 0 and runs to the largest X value in the data. YMin and
            // YMax are left as they are.
            var xEnumerable = plot.Data.Select(p => p.XCoordinate);

            // update XMin, XMax
            plot.XMin = 0;
            plot.XMax = xEnumerable.Max();
        }

        /// <summary>
        /// Distances the specified p1.
        /// </summary>
        /// <param name="p1">The p1.</param>
        /// <param name="p2">The p2.</param>
        /// <returns>System.Double.</returns>
        private static double Distance(Point p1, Point p2)
        {
            var dx = p1.X - p2.X;
            var dy = p1.Y - p2.Y;
            return Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));
        }
    }
}
