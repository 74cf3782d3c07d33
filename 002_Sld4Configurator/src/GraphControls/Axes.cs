namespace Sld4Configurator.GraphControls
{
    using System.Globalization;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Draws the two axes of a graph: the X axis along the bottom and the Y axis along the left
    /// edge, with their labels, their maxima and additional marks on the Y axis.
    /// </summary>
    /// <seealso cref="System.Windows.FrameworkElement" />
    internal class Axes : FrameworkElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Axes" /> class.
        /// </summary>
        public Axes()
        {
            this.IsHitTestVisible = false;
        }

        /// <summary>
        /// Gets or sets the x axis label.
        /// </summary>
        /// <value>The x axis label.</value>
        public string XLabel { get; set; }

        /// <summary>
        /// Gets or sets the y axis label.
        /// </summary>
        /// <value>The y axis label.</value>
        public string YLabel { get; set; }

        /// <summary>
        /// Gets or sets the x maximum, the value at the right end of the x axis.
        /// </summary>
        /// <value>The x maximum.</value>
        public double MaxX { get; set; }

        /// <summary>
        /// Gets or sets the y maximum, the value at the top of the y axis.
        /// </summary>
        /// <value>The y maximum.</value>
        public double MaxY { get; set; }

        /// <summary>
        /// Gets or sets the values marked on the y axis besides 0 and the maximum, each with a
        /// dashed line across the graph.
        /// </summary>
        /// <value>The additional y labels.</value>
        public double[] AdditionalYLabels { get; set; }

        /// <summary>
        /// Called during rendering.
        /// </summary>
        /// <param name="drawingContext">The drawing instructions for a specific element. This context is provided to the layout system.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var pen = new Pen(Brushes.Black, 1);
            var height = this.ActualHeight;
            var width = this.ActualWidth;

            drawingContext.DrawLine(pen, new Point(0, 0), new Point(0, height));
            drawingContext.DrawLine(pen, new Point(0, height), new Point(width, height));

            this.DrawText(drawingContext, this.YLabel, new Point(4, 0));
            this.DrawText(drawingContext, this.MaxY.ToString(CultureInfo.CurrentCulture), new Point(4, 16));
            this.DrawText(drawingContext, this.XLabel, new Point(width / 2, height - 32));
            this.DrawText(drawingContext, this.MaxX.ToString(CultureInfo.CurrentCulture), new Point(width - 48, height - 16));

            if (this.AdditionalYLabels == null || this.MaxY <= 0)
            {
                return;
            }

            // The marks use the scale of a plot running from 0 at the bottom to MaxY at the top.
            var dashedPen = new Pen(Brushes.Gray, 1) { DashStyle = DashStyles.Dash };
            foreach (var value in this.AdditionalYLabels)
            {
                var y = height - (value * height / this.MaxY);
                drawingContext.DrawLine(dashedPen, new Point(0, y), new Point(width, y));
                this.DrawText(drawingContext, value.ToString(CultureInfo.CurrentCulture), new Point(4, y - 16));
            }
        }

        /// <summary>
        /// Draws a text with its top left corner at the given point; a null text draws nothing.
        /// </summary>
        /// <param name="drawingContext">The drawing context.</param>
        /// <param name="text">The text.</param>
        /// <param name="origin">The top left corner.</param>
        private void DrawText(DrawingContext drawingContext, string text, Point origin)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                SystemFonts.MessageFontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(formattedText, origin);
        }
    }
}
