namespace Sld4Configurator.Properties
{
    using System.Configuration;

    /// <summary>
    /// The program's settings, kept per user so the connection and language choices can be saved.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Gets the shared settings instance.
        /// </summary>
        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to connect through the simulator link instead
        /// of the serial port.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UseSim
        {
            get { return (bool)this["UseSim"]; }
            set { this["UseSim"] = value; }
        }

        /// <summary>
        /// Gets or sets the address of the simulator link.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("127.0.0.1")]
        public string SimIP
        {
            get { return (string)this["SimIP"]; }
            set { this["SimIP"] = value; }
        }

        /// <summary>
        /// Gets or sets the TCP port of the simulator link.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("50010")]
        public int SimPort
        {
            get { return (int)this["SimPort"]; }
            set { this["SimPort"] = value; }
        }

        /// <summary>
        /// Gets or sets the read timeout of the link in milliseconds.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int GSPIReadTimeout
        {
            get { return (int)this["GSPIReadTimeout"]; }
            set { this["GSPIReadTimeout"] = value; }
        }

        /// <summary>
        /// Gets or sets the serial port, in the form COMn.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string COMPort
        {
            get { return (string)this["COMPort"]; }
            set { this["COMPort"] = value; }
        }

        /// <summary>
        /// Gets or sets the culture name of the chosen language.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("en-GB")]
        public string Language
        {
            get { return (string)this["Language"]; }
            set { this["Language"] = value; }
        }
    }
}
