/*
 * Event data carrying an integer range as Min and Max, both settable later.
 */
using System;

namespace Sld4Configurator {
    public class MinMaxEventArgs: EventArgs {
        public MinMaxEventArgs(int min, int max) {
            Min = min;
            Max = max;
        }

        public int Min { get; set; }
        public int Max { get; set; }
    }
}
