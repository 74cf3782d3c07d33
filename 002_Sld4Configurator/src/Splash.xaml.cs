namespace Sld4Configurator
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// The splash window for this application
    /// </summary>
    public sealed partial class Splash
    {
        /// <summary>
        /// The IsAbout dependency property
        /// </summary>
        private static readonly DependencyProperty IsAboutProperty = DependencyProperty.Register("IsAbout", typeof(bool), typeof(Splash));

        /// <summary>
        /// The version dependency property
        /// </summary>
        private static readonly DependencyProperty VersionProperty = DependencyProperty.Register("ApplicationVersion", typeof(string), typeof(Splash));

        /// <summary>
        /// Mutex object
        /// </summary>
        private static Mutex mutex = new Mutex(false, "SLD4ConfiguratorSingleInstance");

        /// <summary>
        /// Timer to auto-close the splash
        /// </summary>
        private DispatcherTimer closeTimer;

        /// <summary>
        /// Initializes a new instance of the <see cref="Splash" /> class.
        /// </summary>
        public Splash()
        {
            // Checks the named mutex without blocking; a zero timeout returns false at once when
            // another running copy already owns it, so this copy asks the application to shut
            // down.
            if (!mutex.WaitOne(0))
            {
                // Shutdown does not return early from the constructor, so the rest of it still
                // runs for this instance.
                Application.Current.Shutdown();
            }
            
            this.InitializeComponent();

            Assembly assembly = Assembly.GetEntryAssembly();
            AssemblyName assemblyName = assembly.GetName();

            // The version text comes from App.VersionNumber; the entry assembly name read above is
            // not used for it.
            this.ApplicationVersion = App.VersionNumber;

            // Update the copyright string based on current date
            this.txtCopyright.Text = " | ©" + DateTime.Today.Year.ToString(CultureInfo.InvariantCulture) + " Siemens Mobility Limited";

            // Preview mouse up fires for a click anywhere in the window, including on the buttons,
            // so any click ends the splash.
            this.PreviewMouseUp += this.SplashWindow_PreviewMouseUp;
            this.btnOK.Click += this.OK_Click;
            this.btnThirdParty.Click += this.ThirdParty_Click;

            // Auto close after 2 seconds
            this.closeTimer = new DispatcherTimer();
            // Two seconds, the auto-close period; a mouse click closes the window sooner.
            this.closeTimer.Interval = new TimeSpan(0, 0, 2);
            this.closeTimer.Tick += this.CloseTimer_Tick;
            this.closeTimer.Start();
        }

        /// <summary>
        /// Gets or sets a value indicating whether this window is showing the About dialog.
        /// </summary>
        public bool IsAbout
        {
            get { return (bool)this.GetValue(IsAboutProperty); }
            set { this.SetValue(IsAboutProperty, value); }
        }

        /// <summary>
        /// Gets the application version.
        /// </summary>
        public string ApplicationVersion
        {
            get { return (string)this.GetValue(VersionProperty); }
            private set { this.SetValue(VersionProperty, value); }
        }

        /// <summary>
        /// Event handler to show the third party interface.
        /// </summary>
        /// <param name="sender">The object that sent this event.</param>
        /// <param name="e">The event args.</param>
        private void ThirdParty_Click(object sender, RoutedEventArgs e)
        {
            // Owned and modal, so the third party window stays above this one and blocks it until
            // closed.
            var thirdPartyWindow = new ThirdParty() { Owner = this };
            thirdPartyWindow.ShowDialog();
        }

        /// <summary>
        /// The OK button close window.
        /// </summary>
        /// <param name="sender">The object that sent this event.</param>
        /// <param name="e">The event args.</param>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Close the splash window after the timeout period 
        /// has elapsed.
        /// </summary>
        /// <param name="sender">The object that sent this event.</param>
        /// <param name="e">The event args.</param>
        private void CloseTimer_Tick(object sender, EventArgs e)
        {
            this.CloseSplashScreen();
        }

        /// <summary>
        /// Capture the mouse up click/tap and shut the
        /// splash window.
        /// </summary>
        /// <param name="sender">The object that sent this event.</param>
        /// <param name="e">The event args.</param>
        private void SplashWindow_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.CloseSplashScreen();
        }

        /// <summary>
        /// Shut the splash screen.
        /// </summary>
        private void CloseSplashScreen()
        {
            // The timer is stopped first so a later tick cannot create a second main window after
            // a click has already closed the splash.
            this.closeTimer.Stop();

            try
            {
                // In About mode neither the timer nor a click opens the main window or closes this
                // one; only OK does.
                if (!this.IsAbout)
                {
                    // Building the main window is where a missing library surfaces as a
                    // file-not-found error.
                    Sld4MainWindow mainWindow = new Sld4MainWindow();
                    mainWindow.Show();
                    this.Close();
                }
            }
            catch (System.IO.FileNotFoundException exception)
            {
                // A missing GspiLibrary is reported here and ends the application; any other
                // file-not-found goes on to the unhandled-exception handler.
                if (exception.Message.Contains("GspiLibrary"))
                {
                    MessageBox.Show("GSPI Library DLL could not be found.", "Library Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
