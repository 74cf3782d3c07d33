/*
 * Shows or hides a GridView column by changing its width, driven by an attached string property.
 * Text that parses as true gives the column automatic width. Null, false or any unparsable text
 * collapses the column to zero width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
namespace Sld4Configurator {
    public static class GridViewColumnBehaviour
    {
        /// <summary>
        /// Typed as string and parsed in the callback, so bound text such as "True" or "false" is
        /// accepted; Boolean.TryParse ignores case.
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached(
                "IsVisible",
                typeof(string),
                typeof(GridViewColumnBehaviour),
                new FrameworkPropertyMetadata(null, OnIsVisibleChanged));

        public static string GetIsVisible(DependencyObject d)
        {
            return (string)d.GetValue(IsVisibleProperty);
        }

        public static void SetIsVisible(DependencyObject d, string value)
        {
            d.SetValue(IsVisibleProperty, value);
        }

        private static void OnIsVisibleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var column = obj as GridViewColumn;
            // Targets other than GridViewColumn are silently ignored.
            if (column != null)
            {
                bool isGridVisible;
                // Null or text like "yes" fails parsing and falls to the else branch, hiding the
                // column.
                if (args.NewValue != null && Boolean.TryParse(args.NewValue.ToString(), out isGridVisible))
                {
                    // Double.NaN means auto-size in WPF, restoring the column's natural width.
                    if (isGridVisible)
                        column.Width = Double.NaN;
                    else
                        column.Width = 0;
                }
                else
                    column.Width = 0;
            }
        }
    }
}
