/*
 * Wraps one PortBit for binding; Active reads and writes the wrapped bit directly and raises a
 * change notice, while Label is set once by the port view model.
 */
using System.ComponentModel;
using GspiLibrary;

namespace Sld4Configurator
{
    public class PortBitViewModel : INotifyPropertyChanged
    {
        
        public PortBit Bit { get; set; }
        public bool? Active
        {
            // Dereferences Bit, so Bit must be set before Active is read or written.
            get { return Bit.Active; }
            set
            {
                Bit.Active = value;
                NotifyPropertyChanged("Active");
            }
        }

        public string  Label { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string name)
        {
            if (null != PropertyChanged)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
