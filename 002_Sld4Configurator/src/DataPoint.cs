namespace Sld4Configurator
{
    using System.Globalization;
    using System.Windows;

    /// <summary>
    /// Class DataPoint.
    /// </summary>
    public class DataPoint
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataPoint"/> class.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        public DataPoint(double x, double y)
        {
            this.XCoordinate = x;
            this.YCoordinate = y;
        }

        /// <summary>
        /// Gets or sets the x coordinate.
        /// </summary>
        /// <value>The x coordinate.</value>
        public double XCoordinate { get; set; }

        /// <summary>
        /// Gets or sets the y coordinate.
        /// </summary>
        /// <value>The y coordinate.</value>
        public double YCoordinate { get; set; }

        /// <summary>
        /// Converts to point.
        /// </summary>
        /// <param name="xScale">The x scale.</param>
        /// <param name="yScale">The y scale.</param>
        /// <param name="xMin">The x minimum.</param>
        /// <param name="yMin">The y minimum.</param>
        /// <param name="height">The height.</param>
        /// <returns>Point.</returns>
        public Point ToPoint(double xScale, double yScale, double xMin, double yMin, double height)
        {
            // Y is flipped because WPF's Y axis points down. With yMin 50000, yScale 0.001 and
            // height 100, Y=100000 maps to 100 - 50 = 50.
            return new Point(
                (this.XCoordinate - xMin) * xScale,
                height - ((this.YCoordinate - yMin) * yScale));
        }

        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // The current culture decides the decimal separator, so this text is meant for display
            // and not for parsing back.
            return string.Format(CultureInfo.CurrentCulture, @"X={0:0.0000}, Y={1:0.0000}", this.XCoordinate, this.YCoordinate);
        }
    }
}
