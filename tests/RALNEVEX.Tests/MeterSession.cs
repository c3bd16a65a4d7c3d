using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using RALNEVEX.Host;
using static RALNEVEX.Dal;

namespace RALNEVEX.Tests
{
    /// <summary>
    /// A meter's two jobs as the page drives them: pairing from the pairing page, and a capture
    /// session for patient 171. Each run starts from an empty store and a fresh Listener.
    /// </summary>
    public static class MeterSession
    {
        /// <summary>
        /// Starts the app over the meters of the file, changed by edit if given.
        /// </summary>
        public static HostSession Start<TReading>(string devicesFile, Func<string, string> edit = null) where TReading : BaseModelProperties, new()
        {
            TestPlatform.Init();
            Listener.Reset();
            lock (dbLock)
            {
                Conn.DeleteAll<BLEPairedDevice>();
                Conn.DeleteAll<TReading>();
            }
            var devices = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices", devicesFile));
            SimulatedDevices.Load(edit == null ? devices : edit(devices));
            return TestPlatform.StartApp();
        }

        public static void Pair(HostSession app, string panelTitle, string bleDeviceType)
        {
            app.Js("ShowPairing");
            Assert.StartsWith("tap: button", app.Tap("Pair Device in " + panelTitle));
            // The record is stored as the meter drops the link, with "Pair successful!" shown until it comes back.
            TestPlatform.WaitFor(() => BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType));
            Assert.Equal(1, BLEPairedDeviceStore.GetAll().Count(d => d.bleDeviceType == bleDeviceType));
            app.Back();
        }

        public static void Capture(HostSession app, string route, int readings)
        {
            int Uploaded() => TestPlatform.Portal.Readings.Count(r => r.Route == route && r.PatientID == 171);
            var before = Uploaded();
            app.SetPageAnswer("GetPatientIDForXamarin", "171");
            app.Js("StartCapture");
            TestPlatform.WaitFor(() => Uploaded() >= before + readings, 40);
        }

        public static void End(HostSession app)
        {
            app.Js("StopCapture");
            SimulatedDevices.Clear();
            Listener.Reset();
        }
    }
}
