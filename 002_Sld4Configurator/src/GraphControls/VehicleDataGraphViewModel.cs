namespace Sld4Configurator.GraphControls
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// The data a <see cref="VehicleDataGraph" /> shows: the samples, the axis ranges and the
    /// detection threshold.
    /// </summary>
    public class VehicleDataGraphViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VehicleDataGraphViewModel" /> class.
        /// </summary>
        public VehicleDataGraphViewModel()
        {
            this.Data = new Collection<DataPoint>();
        }

        /// <summary>
        /// Gets the data points.
        /// </summary>
        /// <value>The data points.</value>
        public Collection<DataPoint> Data { get; private set; }

        /// <summary>
        /// Gets or sets the x minimum.
        /// </summary>
        /// <value>The x minimum.</value>
        public double MinX { get; set; }

        /// <summary>
        /// Gets or sets the x maximum.
        /// </summary>
        /// <value>The x maximum.</value>
        public double MaxX { get; set; }

        /// <summary>
        /// Gets or sets the y minimum.
        /// </summary>
        /// <value>The y minimum.</value>
        public double MinY { get; set; }

        /// <summary>
        /// Gets or sets the y maximum.
        /// </summary>
        /// <value>The y maximum.</value>
        public double MaxY { get; set; }

        /// <summary>
        /// Gets or sets the detection threshold.
        /// </summary>
        /// <value>The threshold.</value>
        public double Threshold { get; set; }
    }
}
