/*
 * Describes one selectable language: its culture, an associated file and a display name. All three
 * are stored as WPF dependency properties, so they support binding and change notification.
 * ToString returns the display name for controls that render items as text.
 */
using System.Globalization;
using System.IO;
using System.Windows;

namespace Sld4Configurator {
    public class LanguageInfo: DependencyObject {
        /// <summary>
        /// Zwraca lub ustawia język.
        /// </summary>
        public CultureInfo Culture {
            get { return (CultureInfo)GetValue(CultureProperty); }
            set { SetValue(CultureProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so the default value is null until set.
        /// </summary>
        public static readonly DependencyProperty CultureProperty
            = DependencyProperty.Register("Culture", typeof(CultureInfo), typeof(LanguageInfo));

        /// <summary>
        /// Plik związany z językiem
        /// </summary>
        public FileInfo AssemblyFile {
            get { return (FileInfo)GetValue(AssemblyFileProperty); }
            set { SetValue(AssemblyFileProperty, value); }
        }

        /// <summary>
        /// Also defaults to null; nothing here checks that the file exists.
        /// </summary>
        public static readonly DependencyProperty AssemblyFileProperty
            = DependencyProperty.Register("AssemblyFile", typeof(FileInfo), typeof(LanguageInfo));

        /// <summary>
        /// Zwraca lub ustawia przyjazną nazwę języka
        /// </summary>
        public string ReadableName {
            get { return (string)GetValue(ReadableNameProperty); }
            set { SetValue(ReadableNameProperty, value); }
        }

        public static readonly DependencyProperty ReadableNameProperty
            = DependencyProperty.Register("ReadableName", typeof(string), typeof(LanguageInfo));

        /// <summary>
        /// Returns null when ReadableName has not been set.
        /// </summary>
        public override string ToString() {
            return ReadableName;
        }
    }
}
