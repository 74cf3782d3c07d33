using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using Sld4Configurator.Properties;

namespace Sld4Configurator
{
    /// <summary>
    /// Edits and saves the connection settings: the serial port, or the simulator link's address
    /// and port, and the read timeout.
    /// </summary>
    public partial class ConnectWindow : Window
    {
        public ConnectWindow()
        {
            InitializeComponent();
            Settings settings = Settings.Default;
            rdoSimulator.IsChecked = settings.UseSim;
            rdoSerial.IsChecked = !settings.UseSim;
            cmbCOMPort.ItemsSource = SerialPort.GetPortNames();
            cmbCOMPort.SelectedItem = settings.COMPort;
            txtSimIP.Text = settings.SimIP;
            txtSimPort.Text = settings.SimPort.ToString(CultureInfo.CurrentCulture);
            txtReadTimeout.Text = settings.GSPIReadTimeout.ToString(CultureInfo.CurrentCulture);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            IPAddress address;
            int port;
            int timeout;
            // SimGSPI opens an IPv4 socket, so only an IPv4 address can be used.
            if (!IPAddress.TryParse(txtSimIP.Text, out address) || address.AddressFamily != AddressFamily.InterNetwork
                || !int.TryParse(txtSimPort.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out port) || port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort
                || !int.TryParse(txtReadTimeout.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out timeout) || timeout <= 0)
            {
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_Error_InvalidConnectionSettings"),
                    SharedInfo.GetStringResource("loc_ConnectionConfiguration"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }

            Settings settings = Settings.Default;
            settings.UseSim = rdoSimulator.IsChecked == true;
            // A port that is not plugged in now is not listed; the saved one is then kept.
            settings.COMPort = (string)cmbCOMPort.SelectedItem ?? settings.COMPort;
            settings.SimIP = txtSimIP.Text;
            settings.SimPort = port;
            settings.GSPIReadTimeout = timeout;
            settings.Save();
            DialogResult = true;
        }
    }
}
