using System.Globalization;
using System.Linq;
using System.Windows;

namespace Sld4Configurator
{
    /// <summary>
    /// Lets the user choose the culture an imported translation is for.
    /// </summary>
    public partial class SelectCultureDialog : Window
    {
        public SelectCultureDialog()
        {
            InitializeComponent();
            lstCultures.ItemsSource = CultureInfo.GetCultures(CultureTypes.SpecificCultures).OrderBy(c => c.Name);
        }

        /// <summary>
        /// The culture chosen, or null.
        /// </summary>
        public CultureInfo SelectedCulture
        {
            get { return lstCultures.SelectedItem as CultureInfo; }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
