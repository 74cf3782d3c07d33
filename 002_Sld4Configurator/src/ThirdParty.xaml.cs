/*
 * Window whose hyperlinks open in the system's default handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Sld4Configurator
{
	/// <summary>
	/// Interaction logic for ThirdParty.xaml
	/// </summary>
	public partial class ThirdParty : Window
	{
		public ThirdParty()
		{
			InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Stops the window itself from navigating to the link.
            e.Handled = true;
        }
	}
}
