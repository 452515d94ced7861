/*
 * Tests the update mode: parsing its flags, signalling a named ready event, and a full run. The
 * full run waits for a given process to exit, then installs and starts the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HearthLayer.Setup.Tests
{
    public class UpdateTests
    {
        [Fact]
        public async Task Update_WaitsForTheAppThenInstallsAndStartsIt()
        {
            using var install = new TempInstall();
            // A sleep process exits after one second, and Updater is expected to wait on its pid.
            // This needs a sleep command on the path.
            using var app = Process.Start("sleep", "1");
            var request = UpdateRequest.Parse(new[] { "Setup.exe", "--update", "--hidden", "--pid", app.Id.ToString() });
            var reports = new Reports<double>();

            await Updater.RunAsync(request, reports);

            Assert.True(app.HasExited);
            string trace = Path.Combine(install.Dir, "launches.log");
            // The app is started without waiting for it, so the test polls up to 100 times at 100
            // ms, about ten seconds, for its trace file to appear.
            for (int i = 0; i < 100 && !File.Exists(trace); i++)
                await Task.Delay(100);
            Assert.True(File.Exists(trace));
            Assert.NotEmpty(reports);
        }

        [Fact]
        public void Parse_ReadsFlagsAndRejectsMissingValues()
        {
            Assert.True(UpdateRequest.IsUpdateCall(new[] { "Setup.exe", "--update" }));
            Assert.False(UpdateRequest.IsUpdateCall(new[] { "Setup.exe", "--demo" }));

            var request = UpdateRequest.Parse(new[] { "Setup.exe", "--update", "--hidden", "--pid", "42", "--ready", "HearthLayerReady" });
            Assert.True(request.Hidden);
            Assert.Equal(42, request.Pid);
            Assert.Equal("HearthLayerReady", request.ReadyEvent);
            Assert.False(UpdateRequest.Parse(new[] { "Setup.exe", "--update" }).Hidden);

            // A --pid value that is not a number, a flag with no value at the end, and a --ready
            // followed by another flag must all throw.
            Assert.ThrowsAny<Exception>(() => UpdateRequest.Parse(new[] { "Setup.exe", "--update", "--pid", "app" }));
            Assert.ThrowsAny<Exception>(() => UpdateRequest.Parse(new[] { "Setup.exe", "--update", "--pid" }));
            Assert.ThrowsAny<Exception>(() => UpdateRequest.Parse(new[] { "Setup.exe", "--update", "--ready", "--hidden" }));
        }

        [Fact]
        public void SignalReady_SetsTheAppsEvent()
        {
            string name = "HearthLayerTest-" + Guid.NewGuid().ToString("N");
            // The named manual-reset event starts unsignalled. WaitOne(0) then tests whether
            // SignalReady set it, without blocking.
            using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, name);

            UpdateRequest.Parse(new[] { "Setup.exe", "--update", "--ready", name }).SignalReady();

            Assert.True(ready.WaitOne(0));
        }
    }
}
