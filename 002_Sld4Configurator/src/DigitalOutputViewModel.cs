/*
 * Keeps a list of output view models and reports whether any of them has unsaved edits, passing
 * each output's Dirty change on to its own listeners. It also packs the outputs' inversion flags
 * into a 32-bit mask and saves every output in one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Collections.Specialized;

namespace Sld4Configurator
{
    public class DigitalOutputViewModel : INotifyPropertyChanged
    {
        public DigitalOutputViewModel()
        {
            Outputs = new ObservableCollection<OutputViewModel>();
            // Only Add actions hook the new outputs' PropertyChanged, but Dirty is raised for
            // every kind of list change, because adding or removing an output can change the
            // combined value.
            Outputs.CollectionChanged += (sender, args) =>
            {
                if (args.Action == NotifyCollectionChangedAction.Add)
                    foreach (var output in args.NewItems.Cast<OutputViewModel>())
                        output.PropertyChanged += (propertySender, propertyChangedArgs) =>
                            {
                                if ("Dirty".Equals(propertyChangedArgs.PropertyName, StringComparison.Ordinal))
                                    NotifyPropertyChanged("Dirty");
                            };
                NotifyPropertyChanged("Dirty");
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public string Name
        {
            get { return "Digital Outputs"; }
        }
        private bool combineOutputsVisible;
        /// <summary>
        /// Turns the flag set by SetCombineOutputsVisibility into the text "Visible" or "Hidden"
        /// rather than a bool.
        /// </summary>
        public string CombineOutputsVisible
        {
            get { return combineOutputsVisible ? "Visible" : "Hidden"; }
        }
        public void SetCombineOutputsVisibility(bool visible)
        {
            combineOutputsVisible = visible;
        }
        public ObservableCollection<OutputViewModel> Outputs { get; private set; }
        public bool Dirty
        {
            // True when at least one output is dirty; an empty list reports false.
            get { return Outputs.Any(o => o.Dirty); }
        }
        public uint GetOutputInversionMask()
        {
            // Output i becomes bit i, so flags true, false, true give mask 5. The byte array
            // always has at least 4 bytes so ToUInt32 has enough to read; past 32 outputs, only
            // the first 32 flags reach the mask.
            var bits = new BitArray(Outputs.Select(o => o.Inverted).ToArray());
            var values = new byte[Math.Max((int)Math.Ceiling(bits.Length / 8M), 4)];
            bits.CopyTo(values, 0);
            return BitConverter.ToUInt32(values, 0);
        }
        public void Save()
        {
            foreach (var output in Outputs)
                output.Save();
        }
        private void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
