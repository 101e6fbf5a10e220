/*
 * Builds an engine with no parser and PowerMode off, with the UI hidden at first. The first tick
 * runs every controller. While hidden, only the service monitor runs again. After IsUiVisible is
 * set, both rows run again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace VPNTray.Tests
{
    public class CheckEngineTests
    {
        [Fact]
        public void HiddenEngineRunsOnlyServiceMonitorsAfterFirstTick()
        {
            var store = new VariableStore();
            var display = new DisplayController(new Dictionary<string, string>(), store);
            // An Interval of 1 s makes the service due again within each 1.5 s sleep.
            var service = new ServiceMonitorController(new Dictionary<string, string> { ["Data"] = "VPNTrayNoSuchService", ["Interval"] = "1" }, store);

            using (var engine = new CheckEngine(new List<BaseCheckController> { display, service }, null, false))
            {
                // NextRun leaves MinValue only after a run, so this waits for the first tick to
                // reach both rows.
                Assert.True(Wait.Until(() => display.NextRun != DateTime.MinValue && service.NextRun != DateTime.MinValue));
                DateTime displayRun = display.NextRun, serviceRun = service.NextRun;
                Thread.Sleep(1500);
                Assert.Equal(displayRun, display.NextRun);
                Assert.True(service.NextRun > serviceRun);

                // Setting this property is what the window's IsVisibleChanged handler does in the
                // app.
                engine.IsUiVisible = true;
                displayRun = display.NextRun;
                serviceRun = service.NextRun;
                Thread.Sleep(1500);
                Assert.True(display.NextRun > displayRun);
                Assert.True(service.NextRun > serviceRun);
            }
        }
    }
}
