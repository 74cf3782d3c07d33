using System.Windows;

namespace Sld4Configurator
{
    /// <summary>
    /// Lets the user choose one of the configuration schemas on this machine.
    /// </summary>
    public partial class SelectSchemaDialog : Window
    {
        public SelectSchemaDialog()
        {
            InitializeComponent();
            lstSchemas.ItemsSource = SchemaParser.GetSchemas();
        }

        /// <summary>
        /// The schema chosen, or null.
        /// </summary>
        public SchemaInfo SelectedSchema
        {
            get { return lstSchemas.SelectedItem as SchemaInfo; }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
