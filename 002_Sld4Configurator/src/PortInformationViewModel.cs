/*
 * Presents one port and its bits for binding. Assigning Port rebuilds the whole Bits collection,
 * with one labelled PortBitViewModel per bit. UpdateBitsActive instead refreshes the existing
 * entries in place, so bound controls keep their view model objects. Both paths build labels from
 * the same resource key pattern, using the port id of the port held here.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using GspiLibrary;

namespace Sld4Configurator
{
    public class PortInformationViewModel : INotifyPropertyChanged
    {

        PortInformation port;

        public event PropertyChangedEventHandler PropertyChanged;        
        public PortInformation Port {
            get { return port; }
            set
            {
                // The field is set before the loop because the label key below reads port.PortId.
                port = value;
                Bits.Clear();
                if (value != null)
                {
                    for (int bitNumber = 0; bitNumber < value.Bits.Count; bitNumber++)
                    {
                        // Label key is port id then bit index, e.g. port 2, bit 5 gives
                        // "loc_PortBit_2_5".
                        Bits.Add(new PortBitViewModel() { Bit = value.Bits[bitNumber], Label = SharedInfo.GetStringResource(string.Format(
                                System.Globalization.CultureInfo.InvariantCulture, "loc_PortBit_{0}_{1}", port.PortId, bitNumber)) });
                    }
                }
                // PortId is derived from Port, so it is announced together with Port and Bits.
                NotifyPropertyChanged("Bits");
                NotifyPropertyChanged("Port");
                NotifyPropertyChanged("PortId");
            }
        }

        /// <summary>
        /// Throws if Port has not been assigned.
        /// </summary>
        public byte PortId { get { return Port.PortId; } }

        public ObservableCollection<PortBitViewModel> Bits { get; private set; }

        public void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    
        public PortInformationViewModel()
        {
            Bits = new ObservableCollection<PortBitViewModel>();
        }

        /// <summary>
        /// Entries that already exist only get Active copied from the argument, and their wrapped
        /// PortBit stays the same object. Missing or null slots are filled with new view models.
        /// Entries beyond port.Bits.Count are left as they are. Labels use the id of the port
        /// already held, not the argument's id, so Port must have been assigned first.
        /// </summary>
        public void UpdateBitsActive(PortInformation port)
        {
            for (int i = 0; i < port.Bits.Count; i++)
            {
                if (Bits.Count <= i)
                {
                    Bits.Add(new PortBitViewModel() { Bit = port.Bits[i], Label = SharedInfo.GetStringResource(string.Format(
                                System.Globalization.CultureInfo.InvariantCulture, "loc_PortBit_{0}_{1}", this.port.PortId, i)) });
                }
                else if (Bits[i] == null)
                {
                    Bits[i] = new PortBitViewModel() { Bit = port.Bits[i], Label = SharedInfo.GetStringResource(string.Format(
                                System.Globalization.CultureInfo.InvariantCulture, "loc_PortBit_{0}_{1}", this.port.PortId, i)) };
                }
                else
                {
                    // The setter writes into the existing Bit and raises the change notice for the
                    // bound control.
                    Bits[i].Active = port.Bits[i].Active;
                }
            }
        }
    }
}
