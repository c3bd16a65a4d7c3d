using System.Reflection;
using InTheHand.Bluetooth;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using RALNEVEX.GarvaRex;
using RALNEVEX.Host;
using static RALNEVEX.Dal;

namespace RALNEVEX.Tests
{
    /// <summary>
    /// The start and the first page: the portal's page in the web view, and the messages the page
    /// sends to the app.
    /// </summary>
    public class AppStartTests
    {
        static WebViewTest FirstPage(HostSession app) => app.Run(() => (WebViewTest)app.NavigationPage.RootPage);

        static bool Printed(HostSession app, string line) => app.Lines.Contains(line);

        [Fact]
        public void FirstRunStoresTheBuiltInAddress_AndAStoredOneWins()
        {
            TestPlatform.Init();
            lock (dbLock) Conn.DeleteAll<Settings>();
            var app = HostSession.Start(TestPlatform.DataFolder);
            Assert.Equal("https://portal.example/", SettingsStore.GetSettings().SOEURL);
            Assert.True(Printed(app, "webview: https://portal.example/bstrap2/signin.aspx"));

            app = TestPlatform.StartApp();
            Assert.True(Printed(app, "webview: " + TestPlatform.Portal.Url + "bstrap2/signin.aspx"));
            Assert.Equal(TestPlatform.Portal.Url, Security.SOEURL);
        }

        [Fact]
        public void GoToSignIn_LoadsTheSignOutPage()
        {
            var app = TestPlatform.StartApp();
            app.Tap("Go to Sign In");
            Assert.True(Printed(app, "webview: " + TestPlatform.Portal.Url + "signout.aspx"));
        }

        [Fact]
        public void PatientLoggedIn_ReadsThePatientIdAndShowsThePageMenus()
        {
            var app = TestPlatform.StartApp();
            app.SetPageAnswer("GetPatientIDForXamarin", "171");
            app.Js("PatientLoggedIn");
            TestPlatform.WaitFor(() => FirstPage(app).PatientID == 171);
            Assert.True(Printed(app, "script: ShowPairingButton();"));
            Assert.True(Printed(app, "script: ShowResourcesMenu();"));
        }

        [Fact]
        public void GetPairedDeviceList_SendsEachPairedKindOnce()
        {
            lock (dbLock) Conn.DeleteAll<BLEPairedDevice>();
            var app = TestPlatform.StartApp();
            app.Js("GetPairedDeviceList");
            Assert.True(Printed(app, "script: AddToListOfPairedDevices([]);"));

            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "ForaPremiumV10", DeviceType = "Glucose Meter" });
            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "TrueMetrixAir", DeviceType = "Glucose Meter" });
            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "BraviFen51_102", DeviceType = "Weight Scale" });
            app.Js("GetPairedDeviceList");
            Assert.True(Printed(app, "script: AddToListOfPairedDevices(['Glucose Meter','Weight Scale']);"));
            lock (dbLock) Conn.DeleteAll<BLEPairedDevice>();
        }

        [Fact]
        public void UrlMessages_OpenInTheWebViewOrOnThePhone()
        {
            var app = TestPlatform.StartApp();
            app.Js("OpenURLInWebView:=http://127.0.0.1:9/care/plan.aspx");
            Assert.True(Printed(app, "webview: http://127.0.0.1:9/care/plan.aspx"));
            app.Js("OpenURL:=http://127.0.0.1:9/help.pdf");
            app.Js("NavigateToResourceLifestyle");
            app.Js("NavigateToResourceAgeing");
            Assert.True(Printed(app, "open: http://127.0.0.1:9/help.pdf"));
            Assert.True(Printed(app, "open: https://health.ucdavis.edu/healthyaging/featured/video/yx8Hs90iAnyD"));
            Assert.True(Printed(app, "open: https://health.ucdavis.edu/healthy-aging/mini-medical-school/videos"));
        }

        [Fact]
        public void ShowOrHideDebug_TogglesTheLogPaneWithTheLoggedLines()
        {
            var app = TestPlatform.StartApp();
            app.Js("ShowOrHideDebug");
            SYRETIX.UiLogger.Log("hello from the log");
            TestPlatform.WaitFor(() => app.Show().Contains("hello from the log"));
            app.Js("ShowOrHideDebug");
            Assert.DoesNotContain("hello from the log", app.Show());
        }

        [Fact]
        public void ShowPairing_OpensThePairingPage()
        {
            var app = TestPlatform.StartApp();
            app.Js("ShowPairing");
            Assert.IsType<GarvaRex.PairDevicesPage>(app.TopPage);
            int PairButtons() => app.Show().Split('\n').Count(l => l.Trim() == "button: Pair Device");
            Assert.Equal(Devices.listOfDevices.Count, PairButtons());

            // a page over it and back: every meter is in pairing mode again
            app.Run(() => app.TopPage.Navigation.PushAsync(new ContentPage()));
            app.Back();
            Assert.IsType<GarvaRex.PairDevicesPage>(app.TopPage);
            TestPlatform.WaitFor(() => PairButtons() == Devices.listOfDevices.Count);
            app.Back();
            Assert.IsType<WebViewTest>(app.TopPage);
        }

        [Fact]
        public void StartCapture_BuildsTheHiddenCapturePageForThePagesPatient()
        {
            lock (dbLock) Conn.DeleteAll<BLEPairedDevice>();
            var app = TestPlatform.StartApp();
            app.SetPageAnswer("GetPatientIDForXamarin", "\"172\"");
            app.Js("StartCapture");
            var capture = app.Run(() => (GarvaRex.CapturePage)typeof(WebViewTest).GetField("cPage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(FirstPage(app)));
            TestPlatform.WaitFor(() => capture != null && capture.PatientID == 172);
            var notice = app.Run(() => capture.FindByName<StackLayout>("stackLayout").Children.OfType<Label>().Select(l => l.Text).ToList());
            Assert.Contains("Pair devices in settings to get started.", notice);
            Assert.IsType<WebViewTest>(app.TopPage);
            app.Js("StopCapture");
        }

        /// <summary>
        /// A registered device that takes each connection it is handed.
        /// </summary>
        class CountingDevice : BLEDevice
        {
            public int Handed;
            public CountingDevice() : base(null) { }
            public override string BLEDeviceType() => "Counting";
            public override List<string> SupportedPrefixes() => new List<string> { "counting meter" };
            public override async Task ConnectBLE(BluetoothDevice bleDevice)
            {
                Interlocked.Increment(ref Handed);
                await bleDevice.Gatt.ConnectAsync();
            }
            public override Task StartListeningForSerialNumber(BluetoothDevice bleDevice) => Task.CompletedTask;
            public override Task StartPairing() => Task.CompletedTask;
        }

        [Fact]
        public void Listener_HandsAMatchingDeviceOnOncePerConnection_AndNoneAfterStopListener()
        {
            const string devices = """[ { "name": "Counting Meter 7", "idleDisconnectMs": 600, "advertise": true, "services": {} }, { "name": "Other Meter", "services": {} } ]""";
            Listener.Reset();
            SimulatedDevices.Load(devices);
            var device = new CountingDevice();
            try
            {
                Listener.TryAddDevice(device);
                Listener.TryAddDevice(device);
                TestPlatform.WaitFor(() => device.Handed == 1);
                Thread.Sleep(400);
                Assert.Equal(1, device.Handed); // still connected: its repeated advertisements are not handed on
                TestPlatform.WaitFor(() => device.Handed == 2); // dropped the link, advertised again

                Listener.StopListener();
                Thread.Sleep(1800);
                var handed = device.Handed;
                Listener.TryAddDevice(device);
                Thread.Sleep(1800);
                Assert.Equal(handed, device.Handed);

                Listener.Init();
                TestPlatform.WaitFor(() => device.Handed > handed);
            }
            finally
            {
                Listener.Reset();
                SimulatedDevices.Clear();
            }
        }
    }
}
