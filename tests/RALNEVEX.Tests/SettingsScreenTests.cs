using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using RALNEVEX.Host;
using RALNEVEX.RestAPI;
using static RALNEVEX.Dal;

namespace RALNEVEX.Tests
{
    /// <summary>
    /// The settings screens, the sign-in and device-assignment screens, the GarvaRex native flow
    /// and the root CapturePage, driven as the host drives them.
    /// </summary>
    public class SettingsScreenTests
    {
        const string OmronSerial = "00-11-22-FF-FE-33-44-55";
        const string Invalid = "Invalid username or password";

        public SettingsScreenTests() => TestPlatform.Init();

        static void SignIn(HostSession app, string username, string password)
        {
            app.Type("usernameEntry", username);
            app.Type("passwordEntry", password);
            app.Tap("Login");
        }

        static void WaitForPage<T>(HostSession app) => TestPlatform.WaitFor(() => app.TopPage is T);

        static void WaitForScreen(HostSession app, string text) => TestPlatform.WaitFor(() => app.Show().Contains(text));

        /// <summary>The simulated Omron meter, paired (its stored pairing record), and no other.</summary>
        static void PairOmron()
        {
            Unpair();
            SimulatedDevices.LoadFile(Path.Combine(AppContext.BaseDirectory, "devices", "omron.json"));
            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "OmronBP7450", DeviceType = "Blood Pressure" });
        }

        /// <summary>
        /// The Oh'Care model paired and no other, without a meter: a capture page shows its panel and
        /// starts its upload loop, which no other test gives pending readings.
        /// </summary>
        static void PairOhCare()
        {
            Unpair();
            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "OhCareLiteIGM_1003F", DeviceType = "Glucose Meter" });
        }

        /// <summary>The Omron panel, its meter not seen yet in this run (as at a fresh start).</summary>
        static BLEDevices.IBLEDevice UnseenOmron()
        {
            var omron = Devices.listOfDevices.Single(v => v is BLEDevices.OmronBP7450.DeviceView);
            var device = typeof(BLEDevices.OmronBP7450.DeviceView).GetField("device", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(omron);
            device.GetType().GetProperty("deviceSerialNumber").SetValue(device, null);
            return (BLEDevices.IBLEDevice)omron;
        }

        static void Unpair()
        {
            Listener.Reset();
            SimulatedDevices.Clear();
            lock (dbLock) Conn.DeleteAll<BLEPairedDevice>();
        }

        /// <summary>Sets the meter's assignment on the portal as staff (patientId -1: none).</summary>
        static async Task AssignOnServer(int patientId, string serial = OmronSerial)
        {
            Assert.True(await Security.TryLogin("nurse", "nurse-pass"));
            Assert.True((await CRACMethods.AssignDeviceRequest(new CRACRequest.AssignDeviceRequest { SerialNumber = serial, PatientId = patientId }, Security.CurrentUser)).IsSuccess);
        }

        static int? Assigned => TestPlatform.Portal.Assignments.TryGetValue(OmronSerial, out var id) ? id : null;

        // ---- sign-in ----

        [Fact]
        public void SignIn_LeadsAPatientToTheAssignPage_AndStaffToTheSites_AndAFailureShowsTheErrorInRed()
        {
            Unpair(); // the assign page then finds no meter and stops looking
            var app = TestPlatform.StartApp("SettingPages.SettingsPage");
            app.Tap("Assign Paired Device(s) to Patient(s)");
            var login = Assert.IsType<SettingPages.LoginPage>(app.TopPage);
            Assert.DoesNotContain(Invalid, app.Show());

            SignIn(app, "nurse", "wrong");
            WaitForScreen(app, Invalid);
            Assert.IsType<SettingPages.LoginPage>(app.TopPage);
            var errors = app.Run(() => login.GetVisualTreeDescendants().OfType<Label>().Where(l => l.Text == Invalid && l.IsVisible).Select(l => l.TextColor).ToList());
            Assert.Equal(new[] { Colors.Red, Colors.Red }, errors);
            Assert.Equal((Colors.Red, Colors.Red), app.Run(() => (login.UsernameTextColor, login.PasswordTextColor)));

            app.Type("passwordEntry", "nurse-pass");
            app.Done("passwordEntry"); // the keyboard's done key signs in too
            WaitForPage<SettingPages.SelectSitePage>(app);
            WaitForScreen(app, "row: Main Clinic");

            app = TestPlatform.StartApp("SettingPages.SettingsPage");
            app.Tap("Assign Paired Device(s) to Patient(s)");
            SignIn(app, "alice", "alice-pass");
            WaitForPage<SettingPages.AssignDevicesPage>(app);
            Assert.Equal("Assign Devices to Smith, Alice (MC-0171)", app.TopPage.Title);
        }

        [Fact]
        public void SelectPatient_AFailedPatientRequestLeavesTheListEmptyAndStopsTheSpinner()
        {
            var app = TestPlatform.StartApp("SettingPages.LoginPage");
            SignIn(app, "nurse", "nurse-pass");
            WaitForScreen(app, "row: Main Clinic");
            var key = Application.Current.Resources["SOEAppDeveloperKey"];
            try
            {
                // the portal refuses the app from now on
                Application.Current.Resources["SOEAppDeveloperKey"] = "not the key";
                typeof(Security).GetProperty(nameof(Security.SOAuthJWTToken)).SetValue(null, null);
                app.Select("Main Clinic");
                WaitForPage<SettingPages.SelectPatientPage>(app);
                var page = (SettingPages.SelectPatientPage)app.TopPage;
                TestPlatform.WaitFor(() => !page.ShowActivityIndicator, 10);
                Assert.DoesNotContain("row: ", app.Show());
            }
            finally
            {
                Application.Current.Resources["SOEAppDeveloperKey"] = key;
            }
        }

        // ---- assignment ----

        [Fact]
        public async Task AssignPage_ShowsEachMetersAssignment_AndItsButtonChangesItOnTheServer()
        {
            PairOmron();
            try
            {
                await AssignOnServer(172);

                // staff, patients sorted by last name or visible ID; for Alice, Bob's meter → Re-Assign
                var app = TestPlatform.StartApp("SettingPages.SettingsPage");
                app.Tap("Assign Paired Device(s) to Patient(s)");
                SignIn(app, "nurse", "nurse-pass");
                WaitForScreen(app, "row: Main Clinic");
                app.Select("Main Clinic");
                WaitForScreen(app, "row: Jones, Bob | MC-0172\n  row: Smith, Alice | MC-0171"); // by last name
                app.Tap("Visible ID");
                Assert.Contains("row: Smith, Alice | MC-0171\n  row: Jones, Bob | MC-0172", app.Show());
                app.Tap("Lastname, Firstname");
                Assert.Contains("row: Jones, Bob | MC-0172\n  row: Smith, Alice | MC-0171", app.Show());
                app.Select("Smith, Alice");
                WaitForPage<SettingPages.AssignDevicesPage>(app);
                WaitForScreen(app, OmronSerial + " | No | Jones, Bob (MC-0172) | [Re-Assign]");

                app.Tap("Re-Assign");
                WaitForScreen(app, OmronSerial + " | Yes | Smith, Alice (MC-0171) | [Un-Assign]");
                Assert.Equal(171, Assigned);

                app.Tap("Un-Assign");
                WaitForScreen(app, OmronSerial + " | No | [Assign]");
                Assert.Null(Assigned);

                // a patient user: a meter of another patient shows Assign, not Re-Assign
                await AssignOnServer(172);
                app = TestPlatform.StartApp("SettingPages.SettingsPage");
                app.Tap("Assign Paired Device(s) to Patient(s)");
                SignIn(app, "alice", "alice-pass");
                WaitForPage<SettingPages.AssignDevicesPage>(app);
                Assert.Equal(0, app.Run(() => ((SettingPages.AssignDevicesPage)app.TopPage).ShouldShow.Value)); // no "Assigned to" column
                WaitForScreen(app, OmronSerial + " | No | Jones, Bob (MC-0172) | [Assign]");
                app.Tap("Assign");
                WaitForScreen(app, OmronSerial + " | Yes | Smith, Alice (MC-0171) | [Un-Assign]");
                Assert.Equal(171, Assigned);
            }
            finally
            {
                Unpair();
                await AssignOnServer(-1);
            }
        }

        // ---- the secret menu and the server address ----

        [Fact]
        public void SecretMenu_OpensOnlyAfterSevenTaps_EachWithinASecondOfTheLast()
        {
            Unpair();
            var app = TestPlatform.StartApp("CapturePage");
            for (int i = 0; i < 6; i++) app.Tap("OpenSecretMenu");
            Thread.Sleep(1200);
            app.Tap("OpenSecretMenu"); // the seventh, too late: counts as the first
            Assert.IsType<CapturePage>(app.TopPage);
            for (int i = 0; i < 5; i++) app.Tap("OpenSecretMenu");
            Assert.IsType<CapturePage>(app.TopPage);
            app.Tap("OpenSecretMenu");
            WaitForPage<SettingPages.SettingsPage>(app);
            Assert.Contains("button: Change Enterprise Server Address", app.Show());
            app.Tap("Change Enterprise Server Address");
            Assert.IsType<SettingPages.ChangeEnterpriseServerPage>(app.TopPage);
        }

        [Fact]
        public void ChangeEnterpriseServer_SaveStoresTheAddressForTheNextStart_AndCancelRestoresIt()
        {
            const string other = "http://127.0.0.1:9/";
            var app = TestPlatform.StartApp("SettingPages.ChangeEnterpriseServerPage");
            try
            {
                Assert.Contains("entry: urlEntry = " + TestPlatform.Portal.Url, app.Show());
                app.Type("urlEntry", other);
                app.Tap("Cancel");
                Assert.Contains("entry: urlEntry = " + TestPlatform.Portal.Url, app.Show());
                Assert.Equal(TestPlatform.Portal.Url, SettingsStore.GetSettings().SOEURL);

                app.Type("urlEntry", other);
                app.Tap("Save");
                Assert.Equal(other, SettingsStore.GetSettings().SOEURL);

                app = HostSession.Start(TestPlatform.DataFolder, "SettingPages.ChangeEnterpriseServerPage");
                Assert.Contains("webview: " + other + "bstrap2/signin.aspx", app.Lines);
                Assert.Contains("entry: urlEntry = " + other, app.Show());
            }
            finally
            {
                TestPlatform.StartApp();
            }
        }

        // ---- the GarvaRex native flow and the root CapturePage ----

        [Fact]
        public void GarvaRexNativeFlow_EndsOnAVisibleCapturePageWithThePairedMeters()
        {
            PairOhCare();
            try
            {
                var app = TestPlatform.StartApp("GarvaRex.LoginPage");
                SignIn(app, "nurse", "nurse-pass");
                WaitForPage<GarvaRex.SelectSitePage>(app);
                WaitForScreen(app, "row: Main Clinic");
                app.Select("Main Clinic");
                WaitForPage<GarvaRex.SelectPatientPage>(app);
                WaitForScreen(app, "row: Smith, Alice | MC-0171");
                app.Select("Smith, Alice");
                WaitForPage<GarvaRex.CapturePage>(app);
                var screen = app.Show();
                Assert.Contains("label: Oh'Care Lite Smart", screen);
                Assert.DoesNotContain("Pair devices in settings to get started.", screen);

                app.Tap("OpenMenu");
                Assert.IsType<SettingPages.SettingsPage>(app.TopPage);
                app.Back();
                WaitForScreen(app, "label: Oh'Care Lite Smart");
                Thread.Sleep(1000); // the reload's awaits
                Assert.Single(app.Show().Split('\n'), l => l.Trim() == "label: Oh'Care Lite Smart");
            }
            finally
            {
                Unpair();
            }
        }

        [Fact]
        public void RootCapturePage_ListsThePairedMetersOrTheNotice_AndItsMenuOpensSettings()
        {
            Unpair();
            try
            {
                var app = TestPlatform.StartApp("CapturePage");
                WaitForScreen(app, "label: Pair devices in settings to get started.");
                Assert.DoesNotContain("Oh'Care Lite Smart", app.Show());

                app.Tap("OpenMenu");
                Assert.IsType<SettingPages.SettingsPage>(app.TopPage);
                Assert.DoesNotContain("Change Enterprise Server Address", app.Show());

                PairOhCare();
                app.Back();
                Assert.IsType<CapturePage>(app.TopPage);
                WaitForScreen(app, "label: Oh'Care Lite Smart");
                Assert.DoesNotContain("Pair devices in settings to get started.", app.Show());
            }
            finally
            {
                Unpair();
            }
        }

        [Fact]
        public async Task RootCapturePage_AfterTheSerialNumberPageAndBack_StoresAndUploadsThePairedMetersReadings()
        {
            const string serial = "12345678F0000004"; // a Fora serial of its own, so no other test sees its readings
            Unpair();
            lock (dbLock) Conn.DeleteAll<ForaPremiumV10>();
            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "ForaPremiumV10", DeviceType = "Glucose Meter" });
            try
            {
                var app = TestPlatform.StartApp("CapturePage");
                await AssignOnServer(171, serial);
                app.Tap("OpenMenu");
                app.Tap("View Device Serial Number");
                WaitForScreen(app, "label: Waiting/Searching"); // the page has taken the meter for its serial number
                SimulatedDevices.Load(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices", "fora.json")).Replace("51 27 EF CD AB 90 A5 14", "51 27 04 00 00 F0 A5 11"));
                WaitForScreen(app, "label: All serial numbers captured");
                app.Back();
                app.Back();
                Assert.IsType<CapturePage>(app.TopPage);
                TestPlatform.WaitFor(() => { lock (dbLock) return Conn.Table<ForaPremiumV10>().Count(r => r.SerialNumber == serial && r.IsUploaded) == 2; });
                Assert.Equal(2, TestPlatform.Portal.Readings.Count(r => r.Route == "ForaPremiumV10" && r.SerialNumber == serial && r.PatientID == 171));
            }
            finally
            {
                Unpair();
            }
        }

        // ---- settings: pair devices and the serial numbers ----

        [Fact]
        public void Settings_PairDevicesListsEachMeterInPairingMode_AndViewSerialNumbersListsThePairedOnes()
        {
            Unpair();
            SimulatedDevices.LoadFile(Path.Combine(AppContext.BaseDirectory, "devices", "omron.json"));
            try
            {
                var app = TestPlatform.StartApp("SettingPages.SettingsPage");
                Assert.DoesNotContain("Change Enterprise Server Address", app.Show());
                app.Tap("Pair Devices");
                Assert.IsType<SettingPages.PairDevicesPage>(app.TopPage);
                var screen = app.Show();
                foreach (var model in new[] { "Fora Premium V10", "OMRON BP7450 and BP7250", "Oh'Care Lite Smart" })
                    Assert.Contains("label: " + model, screen);
                Assert.Equal(Devices.listOfDevices.Count, screen.Split('\n').Count(l => l == "  button: Pair Device"));

                app.Tap("Pair Device in OMRON BP7450 and BP7250");
                TestPlatform.WaitFor(() => BLEPairedDeviceStore.HasItemWithBLEDeviceType("OmronBP7450"));
                app.Back();
                UnseenOmron();
                SimulatedDevices.Clear(); // the meter wakes once the page is open
                app.Tap("View Device Serial Number");
                var page = Assert.IsType<SettingPages.ViewDeviceSerialNumbersPage>(app.TopPage);
                var offTheUiThread = 0;
                app.Run(() => page.LVViewData.CollectionChanged += (s, e) => { if (!MainThread.IsMainThread) offTheUiThread++; });
                SimulatedDevices.LoadFile(Path.Combine(AppContext.BaseDirectory, "devices", "omron.json"));
                WaitForScreen(app, "| " + OmronSerial);
                Assert.Equal(0, offTheUiThread);
            }
            finally
            {
                Unpair();
            }
        }

        [Fact]
        public void ViewSerialNumbers_StopsLookingOnceLeft()
        {
            Unpair();
            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "OmronBP7450", DeviceType = "Blood Pressure" });
            var omron = UnseenOmron();
            try
            {
                var app = TestPlatform.StartApp("SettingPages.ViewDeviceSerialNumbersPage");
                WaitForScreen(app, "label: Waiting/Searching");
                var page = (SettingPages.ViewDeviceSerialNumbersPage)app.TopPage;
                app.Back();

                SimulatedDevices.LoadFile(Path.Combine(AppContext.BaseDirectory, "devices", "omron.json"));
                TestPlatform.WaitFor(() => omron.GetSerialNumber() == OmronSerial);
                Thread.Sleep(1500); // two passes of the page's polling
                Assert.Empty(page.LVViewData);
            }
            finally
            {
                Unpair();
            }
        }
    }
}
