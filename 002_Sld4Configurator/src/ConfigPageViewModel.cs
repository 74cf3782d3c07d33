/*
 * Exposes a loaded schema parser and a digital output view model to data bindings, and reports
 * whether that schema fits the card currently connected. Setting Parser also raises change
 * notifications for the values derived from it, CurrentSchema and CurrentDeviceSchemaMatch. A
 * change of the connected part number on the shared bindings raises the match notification again,
 * so bound views re-read it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using GspiLibrary;

namespace Sld4Configurator {
    public class ConfigPageViewModel : INotifyPropertyChanged {
        SchemaParser parser;
        public ConfigPageViewModel() {
            // The handler is attached only if the shared bindings exist when this view model is
            // built; without them, the match value is not refreshed when the connection changes.
            if (SharedInfo.SharedBindings != null)
                SharedInfo.SharedBindings.PropertyChanged
                    += new PropertyChangedEventHandler(SharedBindings_PropertyChanged);
        }

        /// <summary>
        /// While connected, each read queries the card at SharedInfo.CardAddress and is true only
        /// when the parser's part number and firmware version both equal the card's. While
        /// disconnected, it is true only when no parser is loaded.
        /// </summary>
        public Boolean CurrentDeviceSchemaMatch {
            get {
                if (SharedInfo.SharedBindings.IsConnected) {
                    GenericModule module = new GenericModule(SharedInfo.Gspi);
                    PeripheralTypeDataItem item
                        = module.GetPeripheralData(SharedInfo.CardAddress);
                    return (Parser != null)
                        && ((Parser.Info.HardwarePartNumber == item.HardwarePartNumber)
                        && (Parser.Info.FirmwareVersion == item.FirmwareFullVersion));
                } else
                    return (Parser == null);
            }
        }

        public SchemaParser Parser {
            get { return parser; }
            set {
                parser = value;
                NotifyPropertyChanged("Parser");
                NotifyPropertyChanged("CurrentSchema");
                NotifyPropertyChanged("CurrentDeviceSchemaMatch");
            }
        }
        public SchemaInfo CurrentSchema {
            get { return Parser == null ? null : Parser.Info; }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String name) {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        /// <summary>
        /// Only a part-number change refreshes the match; every other shared property change is
        /// ignored here.
        /// </summary>
        private void SharedBindings_PropertyChanged(Object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "ConnectedHardwarePartNumber")
                NotifyPropertyChanged("CurrentDeviceSchemaMatch");
        }

        #region Output data binding
        DigitalOutputViewModel digitalOutput;
        public DigitalOutputViewModel DigitalOutput {
            get { return digitalOutput; }
            set {
                digitalOutput = value;
                NotifyPropertyChanged("DigitalOutput");
            }
        }
        #endregion
    }
}
