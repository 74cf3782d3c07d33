/*
 * Plots a vehicle data view model as a WPF graph. Setting the VehicleData dependency property runs
 * OnDataChanged. That handler takes the time span from the points' X values and scales the profile
 * plot to their largest Y value. It then sizes the threshold plot and axes from the view model's
 * MaxX and MaxY, and draws the threshold as a horizontal line. End changes are reported through
 * PropertyChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace Sld4Configurator.GraphControls
{
	public sealed partial class VehicleDataGraph: INotifyPropertyChanged
	{
		/// <summary>
		/// Registered under the name "VehicleData" to match the CLR wrapper. Every new value runs
		/// OnDataChanged.
		/// </summary>
		public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
			"VehicleData", typeof(VehicleDataGraphViewModel), typeof(VehicleDataGraph),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnDataChanged));


		public VehicleDataGraph()
		{
			InitializeComponent();
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		public VehicleDataGraphViewModel? VehicleData
		{
			get => (VehicleDataGraphViewModel?)GetValue(DataProperty);
			set => SetValue(DataProperty, value);
		}

		/// <summary>
		/// Start and End are plain CLR properties. Bindings see End only through the explicit
		/// PropertyChanged calls in OnDataChanged. Start raises no notification.
		/// </summary>
		public double Start { get; set; }
		public double End { get; private set; }

		public string? XLabel { get => axes.XLabel; set => axes.XLabel = value; }
		public string? YLabel { get => axes.YLabel; set => axes.YLabel = value; }


		public static void OnDataChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var graph = (VehicleDataGraph)sender;

			// With no points, End becomes 0 and the plots are emptied; the axes keep their previous ranges.
			if (graph.VehicleData == null || graph.VehicleData.Data == null || graph.VehicleData.Data.Count == 0)
			{
				graph.End = 0;
				graph.OnPropertyChanged(nameof(End));
				graph.profilePlot.Data = null;
				graph.thresholdPlot.Data = null;
				return;
			}

			var times = graph.VehicleData.Data.Select(p => p.XCoordinate);

			graph.Start = 0;
			graph.End = times.Max();
			graph.OnPropertyChanged(nameof(End));

			var speeds = graph.VehicleData.Data.Select(p => p.YCoordinate);
			// Adds one unit of headroom: a top speed of 30 gives YMax 31. The threshold plot uses
			// the view model's MaxY instead, so the two plots can scale differently.
			graph.profilePlot.YMax = speeds.Max() + 1;
			graph.profilePlot.YMin = 0;

			graph.thresholdPlot.YMax = graph.VehicleData.MaxY;
			graph.thresholdPlot.YMin = 0;

			graph.axes.MaxX = graph.VehicleData.MaxX;
			graph.axes.MaxY = graph.VehicleData.MaxY;

			// Adds the threshold value as an extra tick on the Y axis.
			graph.axes.AdditionalYLabels = new[] { graph.VehicleData.Threshold };

			// The profile, and the threshold as a line across the profile's X range.
			graph.profilePlot.Data = graph.VehicleData.Data;
			graph.thresholdPlot.Data = new Collection<DataPoint> { new DataPoint(graph.Start, graph.VehicleData.Threshold), new DataPoint(graph.End, graph.VehicleData.Threshold) };

			// Redraws the axes after their ranges and labels have changed.
			graph.axes.InvalidateVisual();
		}


		public void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new(propertyName));
		}
	}
}
