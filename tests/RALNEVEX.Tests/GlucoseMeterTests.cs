extern alias server;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using InTheHand.Bluetooth;
using Newtonsoft.Json;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using RALNEVEX.Host;
using server::RALNEVEX.PortalStub;
using static RALNEVEX.Dal;

namespace RALNEVEX.Tests
{
    /// <summary>
    /// The three glucose meters, paired and captured through the app as the host starts it
    /// (pairing page, StartCapture from the portal's page), against the simulated meters in
    /// devices/*.json and the portal replacement. Each test cleans the model's readings and the
    /// paired records first; a meter goes to sleep after each session, as a real one does.
    /// </summary>
    public class GlucoseMeterTests : IDisposable
    {
        public record Model(string Type, string Title, string File, string Table, string Serial);

        static readonly Dictionary<string, Model> Models = new[]
        {
            new Model("ForaPremiumV10", "Fora Premium V10", "fora.json", "forapremiumv10", "1234567890ABCDEF"),
            new Model("TrueMetrixAir", "True Metrix Air", "truemetrix.json", "truemetrixair", "TMA0001"),
            new Model("ReliOnPremierBLU", "ReliOn Premier BLU", "relion.json", "relionpremierblu", "RPB0001"),
        }.ToDictionary(m => m.Type);

        static readonly string PairSuccess = StatusHandler.Strings.PairSuccess.Value;

        HostSession app;
        MeterPanel panel;

        public GlucoseMeterTests() => TestPlatform.Init();

        public void Dispose()
        {
            app?.Js("StopCapture");
            panel?.Dispose(); // after the meter's session, so none is cut off midway
            SimulatedDevices.Clear();
        }

        // ---- per model: pair, capture, store, upload ----

        [Theory]
        [InlineData("ForaPremiumV10")]
        [InlineData("TrueMetrixAir")]
        [InlineData("ReliOnPremierBLU")]
        public void PairsOnThePairingPage_ThenCapturesStoresAndUploadsEachReadingOnce(string type)
        {
            var m = Models[type];
            Start(m, MeterJson(m));
            TestPlatform.WatchLists(app);
            Pair(m);
            Assert.Single(PairedRecords(m));

            Capture("171");
            WaitUploaded(m, m.Serial, 2);
            TestPlatform.WaitFor(() => panel.Sessions == 2);

            var rows = Rows(m, m.Serial);
            Assert.Equal(new[] { (105, "2024-03-05 08:30:00"), (98, "2024-03-06 07:15:00") },
                rows.Select(r => (r.Glucose, r.CaptureDateTime)).OrderBy(r => r.CaptureDateTime));
            Assert.All(rows, r => Assert.Equal(171, r.PatientID));
            Assert.All(panel.Added(m.Serial).GroupBy(t => t), g => Assert.Single(g));
            Assert.Equal(2, panel.Added(m.Serial).Count);

            var sent = Sent(m, m.Serial);
            Assert.Equal(2, sent.Count);
            Assert.All(sent, r => Assert.Equal((171, 171, "Glucose Meter"), (r.PatientID, r.SentPatientID, r.DeviceType)));
            Assert.Equal(rows.Select(r => (r.CaptureDateTime, (long)r.Glucose)).OrderBy(r => r.CaptureDateTime),
                sent.Select(r => (r.CaptureDateTime, Convert.ToInt64(r.Values["Glucose"]))).OrderBy(r => r.CaptureDateTime));
            if (type != "ForaPremiumV10")
                Assert.All(sent, r => Assert.Equal(rows.Single(x => x.CaptureDateTime == r.CaptureDateTime).RawData, r.RawData));
            TestPlatform.AssertListsChangedOnTheUiThread();
            TestPlatform.AssertNoGateOverflow();
        }

        // ---- Fora: pairing again, the same readings again, a reading the server refuses ----

        [Fact]
        public void Fora_PairingTwiceKeepsOneRecord_AndASessionSendingTheSameReadingsAddsNothing()
        {
            var m = Models["ForaPremiumV10"];
            const string serial = "12345678F0000002";
            Start(m, MeterJson(m).Replace("51 27 EF CD AB 90 A5 14", "51 27 02 00 00 F0 A5 0F"));
            Pair(m);
            Pair(m);
            Assert.Single(PairedRecords(m));

            Capture("171");
            WaitUploaded(m, serial, 2);
            TestPlatform.WaitFor(() => panel.Sessions == 3);

            panel.SwitchOn(); // the meter wakes again and sends the same two readings
            TestPlatform.WaitFor(() => panel.Sessions == 4);
            Assert.Equal(2, Rows(m, serial).Count);
            Assert.Equal(2, Sent(m, serial).Count);
            Assert.Equal(2, panel.Added(serial).Count);
            Assert.Empty(panel.Listed(serial));
        }

        [Fact]
        public void Fora_AReadingTheServerRefusesStaysPending_AndIsSentOnTheNextPassOnceAssigned()
        {
            var m = Models["ForaPremiumV10"];
            const string serial = "12345678F0000003";
            Start(m, MeterJson(m).Replace("51 27 EF CD AB 90 A5 14", "51 27 03 00 00 F0 A5 10"));
            Pair(m);

            Capture("0");
            TestPlatform.WaitFor(() => Rows(m, serial).Count == 2);
            Thread.Sleep(4000); // longer than an upload pass (3 s)
            Assert.All(Rows(m, serial), r => Assert.False(r.IsUploaded));
            Assert.All(Rows(m, serial), r => Assert.Equal(0, r.PatientID));
            Assert.Equal(2, panel.Listed(serial).Count);
            Assert.Empty(Sent(m, serial));

            Assign(serial, 171);
            WaitUploaded(m, serial, 2);
            Assert.All(Sent(m, serial), r => Assert.Equal((171, 0), (r.PatientID, r.SentPatientID)));
            Assert.Contains(TestPlatform.Portal.Logs, l => l.SerialNumber == serial && l.PatientId == 171);
        }

        [Fact]
        public void Fora_ALinkDroppedWhileWaitingForAReply_LeavesTheNextSessionItsReplies()
        {
            var m = Models["ForaPremiumV10"];
            const string serial = "12345678F0000005";
            var json = MeterJson(m).Replace("51 27 EF CD AB 90 A5 14", "51 27 05 00 00 F0 A5 12");
            Start(m, json.Replace("{ \"write\": \"51 2B 00 00 00 00 A3 1F\", \"notify\": [ \"51 2B 02 00 00 00 A5 23\" ] },", "")); // the count never comes
            lock (dbLock) Conn.Insert(new BLEPairedDevice { bleDeviceType = m.Type, DeviceType = "Glucose Meter" });
            Capture("171");
            TestPlatform.WaitFor(() => panel.Sessions == 1);

            panel.Dispose();
            panel = new MeterPanel(app, app.Run(() => Devices.listOfDevices.Single(v => v.GetType().FullName == $"RALNEVEX.BLEDevices.{m.Type}.DeviceView")), json);
            panel.SwitchOn();
            WaitUploaded(m, serial, 2);
        }

        [Fact]
        public void Fora_ReadsPastRecord230_WhereTheCommandsChecksumWraps()
        {
            var m = Models["ForaPremiumV10"];
            const string serial = "12345678F0000006";
            // 231 records: record 230 (checksums 00 and FF) is 105 mg/dL on 2024-03-05, every other one 98 on 2024-03-06.
            Start(m, MeterJson(m).Replace("51 27 EF CD AB 90 A5 14", "51 27 06 00 00 F0 A5 13").Replace("51 2B 02 00 00 00 A5 23", "51 2B E7 00 00 00 A5 08")
                .Replace("51 26 00 00 00 00 A3 1A", "51 26 E6 00 00 00 A3 00").Replace("51 25 00 00 00 00 A3 19", "51 25 E6 00 00 00 A3 FF")
                .Replace("\"write\": \"51 26 01 00 00 00 A3 1B\"", "\"write\": \"51 26\"").Replace("\"write\": \"51 25 01 00 00 00 A3 1A\"", "\"write\": \"51 25\""));
            lock (dbLock) Conn.Insert(new BLEPairedDevice { bleDeviceType = m.Type, DeviceType = "Glucose Meter" });
            Capture("171");
            WaitUploaded(m, serial, 2);
            Assert.Equal(new[] { (105, "2024-03-05 08:30:00"), (98, "2024-03-06 07:15:00") },
                Rows(m, serial).Select(r => (r.Glucose, r.CaptureDateTime)).OrderBy(r => r.CaptureDateTime));
        }

        // ---- TrueMetrix and ReliOn decoding: length, flags, the meter's time ----

        [Theory]
        // TrueMetrix takes only 13-byte records (flags 02) and keeps the seconds; a record with a
        // time offset (flags 03, 15 bytes) is skipped.
        [InlineData("TrueMetrixAir", "TMA0002", "02 03 00 E8 07 03 07 09 2D 1E 78 B0 11", "2024-03-07 09:45:30",
            "03 04 00 E8 07 03 08 0A 00 00 3C 00 7B B0 11")]
        // ReliOn takes only 17-byte records (flags 0B) and keeps the seconds; a record without the
        // time offset (flags 0A, 15 bytes) is skipped.
        [InlineData("ReliOnPremierBLU", "RPB0002", "0B 03 00 E8 07 03 07 09 2D 1E 00 00 78 B0 11 00 00", "2024-03-07 09:45:30",
            "0A 04 00 E8 07 03 08 0A 00 00 7B B0 11 00 00")]
        public void Decoding_SkipsARecordOfTheWrongLengthOrFlags_AndKeepsTheMetersTime(
            string type, string serial, string record, string time, string skipped)
        {
            var m = Models[type];
            var (first, second) = FileRecords[type];
            Start(m, MeterJson(m).Replace(Hex(m.Serial), Hex(serial)).Replace(first, record).Replace(second, skipped));
            lock (dbLock) Conn.Insert(new BLEPairedDevice { bleDeviceType = m.Type, DeviceType = "Glucose Meter" });

            Capture("171");
            TestPlatform.WaitFor(() => panel.Sessions == 1);
            WaitUploaded(m, serial, 1);

            var row = Assert.Single(Rows(m, serial));
            Assert.Equal((120, time, 171), (row.Glucose, row.CaptureDateTime, row.PatientID));
            Assert.Equal(Convert.FromHexString(record.Replace(" ", "")), row.RawData);
            Assert.Equal(time, Assert.Single(Sent(m, serial)).CaptureDateTime);
        }

        /// <summary>The two records (105 and 98 mg/dL) in truemetrix.json and relion.json.</summary>
        static readonly Dictionary<string, (string, string)> FileRecords = new()
        {
            ["TrueMetrixAir"] = ("02 01 00 E8 07 03 05 08 1E 00 69 B0 11", "02 02 00 E8 07 03 06 07 0F 00 62 B0 11"),
            ["ReliOnPremierBLU"] = ("0B 01 00 E8 07 03 05 08 1E 00 00 00 69 B0 11 00 00", "0B 02 00 E8 07 03 06 07 0F 00 00 00 62 B0 11 00 00"),
        };

        static string Hex(string text) => string.Join(" ", Encoding.ASCII.GetBytes(text).Select(b => b.ToString("X2")));

        // ---- through the app ----

        /// <summary>
        /// Cleans the model's readings, every paired record and the listener's registrations (as
        /// in a fresh start), starts the app and finds the model's panel.
        /// </summary>
        void Start(Model m, string meterJson)
        {
            Listener.Reset();
            lock (dbLock)
            {
                Conn.Execute("delete from " + m.Table);
                Conn.DeleteAll<BLEPairedDevice>();
            }
            app = TestPlatform.StartApp();
            var view = app.Run(() => Devices.listOfDevices.Single(v => v.GetType().FullName == $"RALNEVEX.BLEDevices.{m.Type}.DeviceView"));
            panel = new MeterPanel(app, view, meterJson);
        }

        /// <summary>The pairing page, "Pair Device" on the model's panel, the meter switched on; back once the panel says paired.</summary>
        void Pair(Model m)
        {
            Assert.Equal("js: ShowPairing", app.Js("ShowPairing"));
            Assert.Equal("tap: button Pair Device", app.Tap("Pair Device in " + m.Title));
            var sessions = panel.Sessions;
            panel.SwitchOn();
            TestPlatform.WaitFor(() => panel.Sessions == sessions + 1 && panel.Status == PairSuccess);
            Assert.StartsWith("back: from GarvaRex.PairDevicesPage", app.Back());
        }

        /// <summary>The portal's page asks for the paired list, answers the patient id and starts capture; the meter is switched on.</summary>
        void Capture(string patientId)
        {
            app.Js("GetPairedDeviceList");
            Assert.Contains("script: AddToListOfPairedDevices(['Glucose Meter']);", app.Lines);
            app.SetPageAnswer("GetPatientIDForXamarin", patientId);
            app.Js("StartCapture");
            panel.SwitchOn();
        }

        /// <summary>Waits until the serial's readings are stored, marked uploaded, accepted by the portal and gone from the list.</summary>
        void WaitUploaded(Model m, string serial, int count) =>
            TestPlatform.WaitFor(() => Rows(m, serial) is var rows && rows.Count == count && rows.All(r => r.IsUploaded)
                && Sent(m, serial).Count == count && panel.Listed(serial).Count == 0);

        static List<BLEPairedDevice> PairedRecords(Model m)
        {
            lock (dbLock) return Conn.Table<BLEPairedDevice>().Where(p => p.bleDeviceType == m.Type).ToList();
        }

        /// <summary>One table's readings of a serial (the three glucose tables share these columns).</summary>
        public class Reading : BaseModelProperties
        {
            public int Glucose { get; set; }
        }

        static List<Reading> Rows(Model m, string serial)
        {
            lock (dbLock) return Conn.Query<Reading>($"select * from {m.Table} where SerialNumber = ?", serial);
        }

        static List<AcceptedReading> Sent(Model m, string serial) =>
            TestPlatform.Portal.Readings.Where(r => r.Route == m.Type && r.SerialNumber == serial).ToList();

        /// <summary>Assigns the serial to a patient as the settings screens do: a device POST with a staff user's token.</summary>
        static void Assign(string serial, int patientId)
        {
            var token = TestPlatform.Portal.IssueToken(new TokenPayload { tokenType = "user", username = "nurse", userId = 1 });
            var body = JsonConvert.SerializeObject(new { UserJWTToken = token, SerialNumber = serial, PatientId = patientId });
            using var http = new HttpClient();
            var response = http.PostAsync(TestPlatform.Portal.Url + "api/v10/device", new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            Assert.True(response.IsSuccessStatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            Assert.Equal(patientId, TestPlatform.Portal.Assignments[serial]);
        }

        static string MeterJson(Model m) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices", m.File));

        /// <summary>
        /// A model's panel as the user sees it (its status and its list of readings) and its
        /// simulated meter, which goes to sleep after each session: when the app has seen the
        /// link drop, the meter stops advertising (it stays bonded to the phone) until switched on.
        /// </summary>
        sealed class MeterPanel : IDisposable
        {
            readonly string json, asleep;
            readonly StatusHandler status;
            readonly INotifyCollectionChanged list;
            readonly List<(string Serial, string Time)> added = new();
            readonly List<(string Serial, string Time)> listed = new();
            bool on;
            int sessions;

            public MeterPanel(HostSession app, ContentView view, string json)
            {
                this.json = json;
                asleep = json.Replace("\"services\":", "\"advertise\": false, \"paired\": true, \"services\":");
                dynamic panel = view;
                status = app.Run(() => (StatusHandler)panel.statusHandler);
                list = app.Run(() => (INotifyCollectionChanged)panel.LVViewData);
                app.Run(() => ((System.Collections.IList)list).Clear());
                status.PropertyChanged += OnStatus;
                list.CollectionChanged += OnList;
            }

            public string Status => status.Status;
            public int Sessions { get { lock (this) return sessions; } }
            public List<string> Added(string serial) { lock (this) return added.Where(x => x.Serial == serial).Select(x => x.Time).ToList(); }
            public List<string> Listed(string serial) { lock (this) return listed.Where(x => x.Serial == serial).Select(x => x.Time).ToList(); }

            public void SwitchOn()
            {
                lock (this) on = true;
                SimulatedDevices.Load(json);
            }

            void OnStatus(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName != nameof(StatusHandler.Status) || status.Status != StatusHandler.Strings.Disconnected.Value) return;
                lock (this)
                {
                    if (!on) return;
                    on = false;
                    sessions++;
                }
                SimulatedDevices.Load(asleep);
            }

            void OnList(object sender, NotifyCollectionChangedEventArgs e)
            {
                lock (this)
                {
                    foreach (dynamic item in e.NewItems ?? new object[0])
                    {
                        added.Add(((string)item.SerialNumber, (string)item.CaptureDateTime));
                        listed.Add(((string)item.SerialNumber, (string)item.CaptureDateTime));
                    }
                    foreach (dynamic item in e.OldItems ?? new object[0]) listed.Remove(((string)item.SerialNumber, (string)item.CaptureDateTime));
                    if (e.Action == NotifyCollectionChangedAction.Reset) listed.Clear();
                }
            }

            public void Dispose()
            {
                try { TestPlatform.WaitFor(() => { lock (this) return !on; }, 5); } catch (TimeoutException) { }
                status.PropertyChanged -= OnStatus;
                list.CollectionChanged -= OnList;
            }
        }
    }
}
