/*
 * Holds a nullable selection value together with the value it started from, plus visible and
 * enabled flags that are fixed at construction. Dirty reports whether the value differs from that
 * baseline. Setting Dirty to false makes the current value the new baseline, and setting it to
 * true does nothing. Each State assignment raises notifications for both State and Dirty, even
 * when the value is unchanged.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace Sld4Configurator {
    public class SelectionState : INotifyPropertyChanged {
        Boolean? originalState;
        Boolean? state;
        Boolean visible;
        Boolean enabled;
        /// <summary>
        /// This form makes the selection visible and enabled.
        /// </summary>
        public SelectionState(Boolean? state) {
            this.state = state;
            this.originalState = state;
            this.visible = true;
            this.enabled = true;
        }
        public SelectionState(Boolean? state, Boolean visible, Boolean enabled) {
            this.state = state;
            this.originalState = state;
            this.visible = visible;
            this.enabled = enabled;
        }
        #region Properties
        public Boolean Dirty {
            // Nullable comparison treats null as distinct from false, so going from null to false
            // marks the state dirty.
            get { return (state != originalState); }
            internal set {
                if (!value) {
                    this.originalState = this.state;
                    NotifyPropertyChanged("Dirty");
                }
            }
        }
        public Boolean? State {
            get { return this.state; }
            set {
                this.state = value;
                NotifyPropertyChanged("State");
                NotifyPropertyChanged("Dirty");
            }
        }
        /// <summary>
        /// Visibility and Enabled have no setters and never raise notifications, so bound views see
        /// only their values from construction.
        /// </summary>
        public String Visibility {
            get { return (visible ? "Visible" : "Hidden"); }
        }
        public Boolean Enabled {
            get { return enabled; }
        }
        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String name) {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
