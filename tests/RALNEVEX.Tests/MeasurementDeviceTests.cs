extern alias server;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using InTheHand.Bluetooth;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using RALNEVEX.Host;
using server::RALNEVEX.PortalStub;
using static RALNEVEX.Dal;

namespace RALNEVEX.Tests
{
    /// <summary>
    /// The BraviFen 51-1490, TS42B and 51-102 and the ChoiceMMed MD300 through the app as the host
    /// starts it: pairing on the pairing page, capture for the page's patient 171, the store and
    /// the upload; then each model's decode rules, driven by simulated packets.
    /// </summary>
    public class MeasurementDeviceTests
    {
        [Theory]
        [InlineData(typeof(BraviFen51_1490), "bravifen51_1490.json", "BraviFen BP 51-1490",
            "2024-03-05 08:30:00 Systolic=120 Diastolic=80 PulseRate=70 UserId=1",
            "2024-03-06 07:15:00 Systolic=118 Diastolic=76 PulseRate=68 UserId=1")]
        [InlineData(typeof(BraviFenTS42B), "ts42b.json", "BraviFen TS42B",
            "2024-03-05 08:30:00 Value=36.6 Source=Head Unit=Celsius",
            "2024-03-06 07:15:00 Value=37.1 Source=Ear Unit=Celsius")]
        [InlineData(typeof(BraviFen51_102), "bravifen51_102.json", "BraviFen 51-102",
            "2024-03-05 08:30:00 Weight=70.5 isLBS=False",
            "2024-03-06 07:15:00 Weight=70.2 isLBS=False")]
        [InlineData(typeof(ChoiceMMedMD300CI218), "md300.json", "ChoiceMMed MD300CI218",
            "2024-03-05 08:30:00 SPo2=97 Pulse=70",
            "2024-03-06 07:15:00 SPo2=98 Pulse=72")]
        public void PairsOnThePairingPage_ThenCapturesStoresAndUploadsEachReadingOnce(Type model, string file, string panel, string first, string second)
        {
            var app = TestPlatform.StartApp();
            TestPlatform.WatchLists(app);
            using var meter = new Meter(app, model, model.Name + "-PAIR");
            var sim = FromFile(file, meter.Serial);
            SimulatedDevices.Load(sim.ToJsonString());
            app.Js("ShowPairing");
            Assert.Equal("tap: button Pair Device", app.Tap("Pair Device in " + panel));
            TestPlatform.WaitFor(() => meter.Statuses.Contains("Pair successful! Tap pair to pair new device"));
            Assert.Single(BLEPairedDeviceStore.GetAll(), p => p.bleDeviceType == model.Name);
            SimulatedDevices.Clear(); // paired, the meter goes quiet
            app.Back();

            meter.Capture(sim, 2);
            Assert.Equal(new[] { first, second }, meter.Stored());
            Assert.Equal(new[] { first, second }, meter.Uploaded());
            Assert.Equal(new[] { "2024-03-05 08:30:00", "2024-03-06 07:15:00" }, meter.Listed.Select(x => (string)x.CaptureDateTime).Order());
            TestPlatform.AssertListsChangedOnTheUiThread();
            TestPlatform.AssertNoGateOverflow();
        }

        [Fact]
        public void Thermometer_PairsEachTemperatureWithTheOldestTimeStamp_DropsZero_AndKeepsTheUnit()
        {
            using var meter = Paired(typeof(BraviFenTS42B), "TS42B-RULES");
            meter.Capture(Sim("TS42B", meter.Serial, "0000FFB0-0000-1000-8000-00805f9b34fb", "0000FFB2-0000-1000-8000-00805f9b34fb",
                "00 00 00 18 00 00 00 03 05 00 00 00 08 1E 00 00 00 01 02 00", // 2024-03-05 08:30, Celsius, head
                "00 00 00 18 00 00 00 03 06 00 00 00 07 0F 00 00 00 00 01 00", // 2024-03-06 07:15, Fahrenheit, ear
                "00 00 00 00 00",                                              // 0.0: dropped, both time stamps wait
                "00 00 01",                                                    // neither a date nor a temperature
                "00 00 01 6E 00",                                              // 36.6 takes the oldest time stamp
                "00 00 03 DA 00"), 2);                                         // 98.6 takes the next
            Assert.Equal(new[] { "2024-03-05 08:30:00 Value=36.6 Source=Head Unit=Celsius", "2024-03-06 07:15:00 Value=98.6 Source=Ear Unit=Fahrenheit" }, meter.Stored());
            Assert.Equal(new[] { "36.6°C", "98.6°F" }, meter.Listed.Select(x => (string)x.dTemperature));
        }

        [Fact]
        public void Thermometer_ForgetsATimeStampWithoutItsTemperatureWhenTheLinkDrops()
        {
            using var meter = Paired(typeof(BraviFenTS42B), "TS42B-DROP");
            meter.Capture(Sim("TS42B", meter.Serial, "0000FFB0-0000-1000-8000-00805f9b34fb", "0000FFB2-0000-1000-8000-00805f9b34fb",
                "00 00 00 18 00 00 00 03 05 00 00 00 08 1E 00 00 00 01 02 00"), 0); // 2024-03-05 08:30, no temperature
            TestPlatform.WaitFor(() => meter.Statuses.Contains(StatusHandler.Strings.Disconnected.Value));
            meter.Capture(Sim("TS42B", meter.Serial, "0000FFB0-0000-1000-8000-00805f9b34fb", "0000FFB2-0000-1000-8000-00805f9b34fb",
                "00 00 00 18 00 00 00 03 06 00 00 00 07 0F 00 00 00 01 01 00",   // 2024-03-06 07:15
                "00 00 01 73 00"), 1);                                           // 37.1
            Assert.Equal(new[] { "2024-03-06 07:15:00 Value=37.1 Source=Ear Unit=Celsius" }, meter.Stored());
        }

        [Fact]
        public void Scale_ReadsTheUnitFlag_AndSkipsAPacketTooShort()
        {
            using var meter = Paired(typeof(BraviFen51_102), "SC102-RULES");
            meter.Capture(Sim("51-102", meter.Serial, "181D", "2A9D",
                "02 8A 1B E8 07 03 05 08 1E 00",  // flags bit 0 clear: 70.5 kg
                "02 8A 1B E8 07 03 05 08",        // 8 bytes: too short
                "03 B4 3C E8 07 03 06 07 0F 00"), // flags bit 0 set: 155.4 lb
                2);
            Assert.Equal(new[] { "2024-03-05 08:30:00 Weight=70.5 isLBS=False", "2024-03-06 07:15:00 Weight=155.4 isLBS=True" }, meter.Stored());
            Assert.Equal(new[] { "70.5 kg", "155.4 lb" }, meter.Listed.Select(x => (string)x.dWeight));
        }

        [Fact]
        public void BloodPressure_TakesTheTimeStampAsCaptureTime_AndGoesOnPastABadDateOrAShortPacket()
        {
            using var meter = Paired(typeof(BraviFen51_1490), "BP1490-RULES");
            meter.Capture(Sim("51-1490-BT", meter.Serial, "1810", "2A35",
                "0E 78 00 50 00 5D 00 E8 07 03 05 08 1E 2D 46 00 01", // 2024-03-05 08:30:45
                "0E 78 00 50 00 5D 00 E8 07 0D 05 08 1E 00 46 00 01", // month 13
                "0E 78 00 50 00 5D 00 E8 07 03 05 08",                // 12 bytes: too short
                "0E 76 00 4C 00 5A 00 E8 07 03 06 07 0F 09 44 00 02"), // 2024-03-06 07:15:09, user 2
                2);
            Assert.Equal(new[] { "2024-03-05 08:30:45 Systolic=120 Diastolic=80 PulseRate=70 UserId=1", "2024-03-06 07:15:09 Systolic=118 Diastolic=76 PulseRate=68 UserId=2" }, meter.Stored());
        }

        [Fact]
        public void PulseOximeter_SkipsAPacketTooShortOrWithABadDate()
        {
            using var meter = Paired(typeof(ChoiceMMedMD300CI218), "MD300-RULES");
            var sim = FromFile("md300.json", meter.Serial);
            sim["devices"][0]["services"]["1822"]["2A52"]["replies"][0]["notify"] = new JsonArray(
                new[] { "01 61 00 46 00 E8 07",                 // 7 bytes: too short
                        "01 61 00 46 00 E8 07 00 05 08 1E 00",  // month 0
                        "01 62 00 48 00 E8 07 03 06 07 0F 00" } // SpO2 98, pulse 72, 2024-03-06 07:15:00
                    .Select(v => (JsonNode)new JsonObject { ["characteristic"] = "2A5E", ["value"] = v }).ToArray());
            meter.Capture(sim, 1);
            Assert.Equal(new[] { "2024-03-06 07:15:00 SPo2=98 Pulse=72" }, meter.Stored());
        }

        // ---- simulated meters ----

        static readonly JsonDocumentOptions WithComments = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        /// <summary>A device file of tests/devices with the given serial, advertising and dropping its link sooner.</summary>
        static JsonNode FromFile(string file, string serial)
        {
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices", file)), null, WithComments);
            root["advertiseIntervalMs"] = 200;
            root["devices"][0]["idleDisconnectMs"] = 800;
            root["devices"][0]["services"]["180A"]["2A25"]["read"] = Convert.ToHexString(Encoding.UTF8.GetBytes(serial));
            return root;
        }

        /// <summary>A meter with a serial, a clock, and packets notified when its measurement notifications start.</summary>
        static JsonNode Sim(string name, string serial, string service, string characteristic, params string[] packets) => new JsonObject
        {
            ["advertiseIntervalMs"] = 200,
            ["devices"] = new JsonArray(new JsonObject
            {
                ["name"] = name,
                ["idleDisconnectMs"] = 800,
                ["services"] = new JsonObject
                {
                    ["180A"] = new JsonObject { ["2A25"] = new JsonObject { ["read"] = Convert.ToHexString(Encoding.UTF8.GetBytes(serial)) } },
                    ["1805"] = new JsonObject { ["2A2B"] = new JsonObject() },
                    [service] = new JsonObject { [characteristic] = new JsonObject { ["notify"] = new JsonArray(packets.Select(p => (JsonNode)p).ToArray()) } },
                },
            }),
        };

        static Meter Paired(Type model, string serial)
        {
            var meter = new Meter(TestPlatform.StartApp(), model, serial);
            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = model.Name });
            return meter;
        }

        /// <summary>
        /// One model's panel in the app (Devices.listOfDevices) and its rows: cleaned at the start,
        /// watched (status lines, listed readings) while the test runs.
        /// </summary>
        sealed class Meter : IDisposable
        {
            public readonly string Serial;
            readonly Type model;
            readonly dynamic view;
            readonly ConcurrentQueue<string> statuses = new();
            readonly ConcurrentQueue<dynamic> listed = new();
            readonly HostSession app;
            bool capturing;

            public Meter(HostSession app, Type model, string serial)
            {
                this.app = app;
                this.model = model;
                Serial = serial;
                lock (dbLock)
                {
                    Conn.DeleteAll(Conn.GetMapping(model));
                    Conn.DeleteAll<BLEPairedDevice>();
                }
                view = app.Run(() => Devices.listOfDevices.Single(v => ((IBLEDevice)v).BLEDeviceType() == model.Name));
                app.Run(() =>
                {
                    view.LVViewData.Clear();
                    ((INotifyCollectionChanged)view.LVViewData).CollectionChanged += OnListed;
                    ((StatusHandler)view.statusHandler).PropertyChanged += OnStatus;
                });
            }

            public IEnumerable<string> Statuses => statuses;
            public IEnumerable<dynamic> Listed => listed;

            void OnListed(object sender, NotifyCollectionChangedEventArgs e)
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                    foreach (var item in e.NewItems) listed.Enqueue(item);
            }

            void OnStatus(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(StatusHandler.Status)) statuses.Enqueue(((StatusHandler)sender).Status);
            }

            /// <summary>
            /// StartCapture for the page's patient 171 until the readings are stored, uploaded and
            /// gone from the list; then StopCapture.
            /// </summary>
            public void Capture(JsonNode sim, int readings)
            {
                capturing = true;
                SimulatedDevices.Load(sim.ToJsonString());
                app.SetPageAnswer("GetPatientIDForXamarin", "171");
                app.Js("StartCapture");
                TestPlatform.WaitFor(() => Rows().Count == readings && Rows().All(r => r.IsUploaded) && (int)view.LVViewData.Count == 0);
                Assert.All(Rows(), r => Assert.Equal(171, r.PatientID));
                Assert.All(Readings(), r => Assert.Equal(171, r.SentPatientID));
                Assert.Equal(readings, Readings().Count());
                Assert.Equal(readings, listed.Count);
            }

            List<BaseModelProperties> Rows()
            {
                lock (dbLock)
                {
                    var map = Conn.GetMapping(model);
                    return Conn.Query(map, $"select * from {map.TableName} where SerialNumber = ?", Serial).Cast<BaseModelProperties>().ToList();
                }
            }

            IEnumerable<AcceptedReading> Readings() => TestPlatform.Portal.Readings.Where(r => r.Route == model.Name && r.SerialNumber == Serial);

            /// <summary>Each stored row as "time Field=value ..." with its route's fields, in time order.</summary>
            public IEnumerable<string> Stored() => Rows().Select(r => Show(r.CaptureDateTime, f => model.GetProperty(f).GetValue(r))).Order();

            /// <summary>Each reading the portal accepted for this serial, shown as Stored shows rows.</summary>
            public IEnumerable<string> Uploaded() => Readings().Select(r => Show(r.CaptureDateTime, f => r.Values[f])).Order();

            string Show(string time, Func<string, object> value) =>
                time + string.Concat(PortalServer.ReadingRoutes[model.Name].Select(f => " " + f + "=" + Convert.ToString(value(f), CultureInfo.InvariantCulture)));

            /// <summary>StopCapture, lets the meter end its link (so no download stops halfway), then removes it.</summary>
            public void Dispose()
            {
                try
                {
                    if (capturing) app.Js("StopCapture");
                    SpinWait.SpinUntil(() => Bluetooth.GetPairedDevicesAsync().Result.All(d => !d.Gatt.IsConnected), 5000);
                }
                finally
                {
                    SimulatedDevices.Clear();
                    ((StatusHandler)view.statusHandler).PropertyChanged -= OnStatus;
                    ((INotifyCollectionChanged)view.LVViewData).CollectionChanged -= OnListed;
                }
            }
        }
    }
}
