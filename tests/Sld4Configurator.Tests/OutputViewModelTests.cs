/*
 * Checks DigitalOutputViewModel's Dirty flag: it is set while any output differs from its saved
 * values, is raised as a property change, clears after Save, and an output's own Dirty also covers
 * its combine-outputs selection.
 */
using System.Collections.Generic;
using Xunit;

namespace Sld4Configurator.Tests
{
    public class OutputViewModelTests
    {
        [Fact]
        public void DigitalOutputsAreDirtyWhileAValueDiffersFromTheSavedOne()
        {
            var outputs = new DigitalOutputViewModel();
            var output = new OutputViewModel("0", 1, 0, false, 10, 0, false, true, -1);
            outputs.Outputs.Add(output);
            var raised = new List<string>();
            outputs.PropertyChanged += (sender, args) => raised.Add(args.PropertyName);

            Assert.False(outputs.Dirty);

            output.Delay = 20;
            Assert.True(outputs.Dirty);
            Assert.Contains("Dirty", raised);

            // Putting Delay back to 10 clears Dirty, so the flag compares with the saved value
            // rather than latching on any edit.
            output.Delay = 10;
            Assert.False(outputs.Dirty);

            output.Pulse = true;
            output.Inverted = true;
            outputs.Save();
            Assert.False(outputs.Dirty);

            output.CombineOutputsSelection = 3;
            Assert.True(output.Dirty);
        }
    }
}
