/*
 * Holds one output's settings for editing and tracks whether they differ from a saved snapshot.
 * Each setter raises its own change notice and then one for Dirty. Dirty compares the current
 * values with the snapshot taken by Save, which the constructor calls once so that a new instance
 * starts clean.
 */
using System.ComponentModel;
using System.Linq;

namespace Sld4Configurator
{
    /// <summary>
    /// One digital output of the device. Dirty is true while any value differs from the one last
    /// saved, or given to the constructor.
    /// </summary>
    public class OutputViewModel : INotifyPropertyChanged
    {
        private uint selectionMask;
        private uint inversionMask;
        private bool pulse;
        private uint delay;
        private uint extension;
        private bool inverted;
        private int combineOutputsSelection;

        /// <summary>
        /// A snapshot in Values() order. The items are boxed, so SequenceEqual compares them with
        /// Equals, by value.
        /// </summary>
        private object[] savedValues;

        public OutputViewModel(string name, uint selectionMask, uint inversionMask, bool pulse, uint delay, uint extension, bool inverted, bool enabled, int combineOutputsSelection)
        {
            Name = name;
            Enabled = enabled;
            this.selectionMask = selectionMask;
            this.inversionMask = inversionMask;
            this.pulse = pulse;
            this.delay = delay;
            this.extension = extension;
            this.inverted = inverted;
            this.combineOutputsSelection = combineOutputsSelection;
            // Makes the constructor's values the baseline. No handler can be attached yet, so the
            // Dirty notice reaches no one.
            Save();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; private set; }

        public bool Enabled { get; private set; }

        public uint SelectionMask
        {
            get { return selectionMask; }
            set { selectionMask = value; Changed("SelectionMask"); }
        }

        public uint InversionMask
        {
            get { return inversionMask; }
            set { inversionMask = value; Changed("InversionMask"); }
        }

        public bool Pulse
        {
            get { return pulse; }
            set { pulse = value; Changed("Pulse"); }
        }

        public uint Delay
        {
            get { return delay; }
            set { delay = value; Changed("Delay"); }
        }

        public uint Extension
        {
            get { return extension; }
            set { extension = value; Changed("Extension"); }
        }

        public bool Inverted
        {
            get { return inverted; }
            set { inverted = value; Changed("Inverted"); }
        }

        public int CombineOutputsSelection
        {
            get { return combineOutputsSelection; }
            set { combineOutputsSelection = value; Changed("CombineOutputsSelection"); }
        }

        /// <summary>
        /// For example, with Delay saved as 100, setting it to 200 makes Dirty true, and setting it
        /// back to 100 makes it false again. Name and Enabled are not part of the snapshot and
        /// never affect Dirty.
        /// </summary>
        public bool Dirty
        {
            get { return !Values().SequenceEqual(savedValues); }
        }

        /// <summary>
        /// Makes the current values the saved ones, so Dirty becomes false.
        /// </summary>
        public void Save()
        {
            savedValues = Values();
            NotifyPropertyChanged("Dirty");
        }

        private object[] Values()
        {
            // The order must match on every call, because the comparison is by position.
            return new object[] { selectionMask, inversionMask, pulse, delay, extension, inverted, combineOutputsSelection };
        }

        /// <summary>
        /// Setters call this even when the new value equals the old one, so a notice is raised on
        /// every assignment.
        /// </summary>
        private void Changed(string name)
        {
            NotifyPropertyChanged(name);
            NotifyPropertyChanged("Dirty");
        }

        private void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
