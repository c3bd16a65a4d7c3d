using System.Text.Json.Nodes;
using InTheHand.Bluetooth;

namespace RALNEVEX.Tests
{
    /// <summary>
    /// The developer screens and the legacy page, each opened as the host opens a PageClass,
    /// over simulated devices.
    /// </summary>
    public class DeveloperScreenTests
    {
        /// <summary>
        /// The devices of the given files, each listed as paired by the phone.
        /// </summary>
        static void LoadPaired(params string[] files)
        {
            var devices = new JsonArray();
            foreach (var file in files)
            {
                var root = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices", file)), documentOptions: new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true });
                foreach (var device in (root as JsonArray ?? root["devices"].AsArray()).ToList())
                {
                    device.Parent.AsArray().Remove(device);
                    device["paired"] = true;
                    devices.Add(device);
                }
            }
            SimulatedDevices.Load(devices.ToJsonString());
        }

        /// <summary>
        /// A screen still shown listens to every advertisement: the other tests' meters are theirs
        /// again.
        /// </summary>
        static void End()
        {
            SimulatedDevices.Clear();
            typeof(Bluetooth).GetField(nameof(Bluetooth.AdvertisementReceived), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Listener.Reset();
        }

        [Fact]
        public void TestPage_ReadsTheOneTouchSerialNumberAndSendsItsFirstCommand()
        {
            LoadPaired("onetouch.json");
            try
            {
                var app = TestPlatform.StartApp("TestPage");
                var page = (TestPage)app.TopPage;
                TestPlatform.WaitFor(() => page.deviceSerialNumber == "OTVF0002345" && page.waitingForACK && page.actionQueue.Count == 3);
                TestPlatform.AssertNoGateOverflow();
            }
            finally { End(); }
        }

        [Fact]
        public void StandaloneTest_StoresTheThermometersReadings()
        {
            TestPlatform.Init();
            lock (Dal.dbLock) Dal.Conn.DeleteAll<DataModels.Models.BraviFenTS42B>();
            LoadPaired("ts42b.json");
            try
            {
                TestPlatform.StartApp("GarvaRex.StandaloneTest");
                TestPlatform.WaitFor(() => Dal.BraviFenTS42BStore.GetAll().Count == 2);

                // the thermometer again, with a reading of 2024-03-07: a new link, its own characteristic
                SimulatedDevices.Load(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices", "ts42b.json")).Replace("00 03 06 00 00 00 07 0F", "00 03 07 00 00 00 07 0F"));
                TestPlatform.WaitFor(() => Dal.BraviFenTS42BStore.GetAll().Count == 3);
                TestPlatform.AssertNoGateOverflow();
            }
            finally { End(); }
        }

        [Fact]
        public void StandaloneTest2_LogsADecodedPulseOximeterMeasurement()
        {
            LoadPaired("md300.json", "bravifen51_102.json");
            try
            {
                var app = TestPlatform.StartApp("GarvaRex.StandaloneTest2");
                var page = app.TopPage;
                string Log() => app.Run(() => page.FindByName<Label>("aLabel").Text);
                TestPlatform.WaitFor(() => app.Show().Contains("found md300"));
                TestPlatform.WaitFor(() => Log().Contains("Recieved Reponse: 97 70"));
                TestPlatform.WaitFor(() => Log().Contains("Recieved Reponse: 70.5"), 30);
                TestPlatform.AssertNoGateOverflow();

                // left, the page connects to no meter any more
                app.Back();
                Thread.Sleep(500);
                var found = Log().Split("found md300").Length;
                LoadPaired("md300.json");
                Thread.Sleep(1500);
                Assert.Equal(found, Log().Split("found md300").Length);
            }
            finally { End(); }
        }

        [Fact]
        public void MainPageOriginal_ShowsAnOmronMeasurementAndAOneTouchReading()
        {
            LoadPaired("omron.json", "onetouch.json");
            try
            {
                var app = TestPlatform.StartApp("MainPageOriginal");
                TestPlatform.WaitFor(() => app.Show().Contains("120/80 mmHg, pulse 70, 2024-03-05 08:30:00"), 30);
                TestPlatform.WaitFor(() => app.Show().Contains("105 mg/dL, 2024-03-05 08:30:00"), 30);
            }
            finally { End(); }
        }
    }
}
