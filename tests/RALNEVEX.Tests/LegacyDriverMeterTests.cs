using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;

namespace RALNEVEX.Tests
{
    /// <summary>
    /// OneTouch, Omron and OhCare: pair from the pairing page, then capture for the page's
    /// patient: each reading stored once with that patient, uploaded on its route, marked
    /// uploaded.
    /// </summary>
    public class LegacyDriverMeterTests
    {
        static void AssertUploadedOnce<T>(List<T> rows, Func<T, string> key, params string[] expected) where T : BaseModelProperties
        {
            TestPlatform.WaitFor(() => rows.Count == expected.Length);
            Assert.Equal(expected.OrderBy(x => x), rows.Select(key).OrderBy(x => x));
            Assert.All(rows, r => Assert.Equal(171, r.PatientID));
        }

        [Fact]
        public void OneTouch_PairsCapturesStoresOnceAndUploads()
        {
            var app = MeterSession.Start<OneTouch>("onetouch.json");
            TestPlatform.WatchLists(app);
            int Uploaded() => TestPlatform.Portal.Readings.Count(r => r.Route == "onetouch" && r.SerialNumber == "OTVF0002345");
            var before = Uploaded();
            try
            {
                MeterSession.Pair(app, "OneTouch Verio Flex", "OneTouchVerioFlex");
                MeterSession.Capture(app, "onetouch", 2);
                TestPlatform.WaitFor(() => OneTouchStore.GetAll().All(r => r.IsUploaded) && OneTouchStore.GetAll().Count == 2);
                Thread.Sleep(4000); // the meter comes back with the same records
                AssertUploadedOnce(OneTouchStore.GetAll(), r => r.Glucose + "@" + r.CaptureDateTime + "#" + r.SerialNumber,
                    "105@2024-03-05 08:30:00#OTVF0002345", "98@2024-03-06 07:15:00#OTVF0002345");
                Assert.Equal(before + 2, Uploaded());
                TestPlatform.AssertListsChangedOnTheUiThread();
                TestPlatform.AssertNoGateOverflow();
            }
            finally { MeterSession.End(app); }
        }

        [Fact]
        public void OneTouch_PairedOnThePhoneBesideADeviceWithoutAName_Captures()
        {
            var app = MeterSession.Start<OneTouch>("onetouch.json", json => json.Replace("\"devices\": [", "\"devices\": [ { \"id\": \"SIM-NO-NAME\", \"paired\": true, \"advertise\": false },"));
            try
            {
                MeterSession.Capture(app, "onetouch", 2);
            }
            finally { MeterSession.End(app); }
        }

        [Fact]
        public void OneTouch_DropsAFrameWithABadChecksum_AndKeepsTheMetersTime()
        {
            // Record 4's reply loses its checksum; record 5 is the only reading.
            var app = MeterSession.Start<OneTouch>("onetouch.json", json => json.Replace("00 00 00 00 00 00 03 99 F7", "00 00 00 00 00 00 03 00 00"));
            try
            {
                MeterSession.Capture(app, "onetouch", 1);
                Thread.Sleep(3000);
                Assert.Equal(new[] { "98@2024-03-06 07:15:00" }, OneTouchStore.GetAll().Select(r => r.Glucose + "@" + r.CaptureDateTime));
            }
            finally { MeterSession.End(app); }
        }

        [Fact]
        public void Omron_PairsCapturesStoresOnceAndUploads()
        {
            var app = MeterSession.Start<Omron>("omron.json");
            TestPlatform.WatchLists(app);
            try
            {
                MeterSession.Pair(app, "OMRON BP7450 and BP7250", "OmronBP7450");
                MeterSession.Capture(app, "omron", 2);
                TestPlatform.WaitFor(() => OmronStore.GetAll().All(r => r.IsUploaded));
                AssertUploadedOnce(OmronStore.GetAll(), r => r.Systolic + "/" + r.Diastolic + " " + r.PulseRate + "@" + r.CaptureDateTime,
                    "120/80 70@2024-03-05 08:30:00", "118/76 65@2024-03-06 07:15:00");
                TestPlatform.WaitFor(() => app.Run(() => ((dynamic)Devices.listOfDevices.Single(v => v is BLEDevices.OmronBP7450.DeviceView)).LVViewData.Count == 0));
                TestPlatform.AssertListsChangedOnTheUiThread();
            }
            finally { MeterSession.End(app); }
        }

        [Fact]
        public void Omron_SkipsAShortPacketAndABadDate_AndKeepsTheMonitorsTime()
        {
            // A third packet a byte short, and the first one's month made 13.
            var app = MeterSession.Start<Omron>("omron.json", json => json
                .Replace("\"1E 78 00 50 00 5D 00 E8 07 03 05", "\"1E 78 00 50 00 5D 00 E8 07 0D 05")
                .Replace("\"1E 76 00 4C 00 5A 00 E8 07 03 06 07 0F 00 41 00 01 00 00\"", "\"1E 76 00 4C 00 5A 00 E8 07 03 06 07 0F 00 41 00 01 00 00\", \"1E 6E 00 46 00 55 00 E8 07 03 07 09 00 00 40 00 01 00\""));
            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "OmronBP7450", DeviceType = "Blood Pressure" });
            try
            {
                MeterSession.Capture(app, "omron", 1);
                Thread.Sleep(2000);
                Assert.Equal(new[] { "118/76 65@2024-03-06 07:15:00" }, OmronStore.GetAll().Select(r => r.Systolic + "/" + r.Diastolic + " " + r.PulseRate + "@" + r.CaptureDateTime));
            }
            finally { MeterSession.End(app); }
        }

        [Fact]
        public void OhCare_PairsCapturesStoresOnceAndUploads()
        {
            var app = MeterSession.Start<OhCareLiteIGM_1003F>("ohcare.json");
            try
            {
                MeterSession.Pair(app, "Oh'Care Lite Smart", "OhCareLiteIGM_1003F");
                MeterSession.Capture(app, "OhCareLiteIGM_1003F", 2);
                TestPlatform.WaitFor(() => OhCareLiteIGM_1003FStore.GetAll().All(r => r.IsUploaded));
                AssertUploadedOnce(OhCareLiteIGM_1003FStore.GetAll(), r => r.Glucose + "@" + r.CaptureDateTime,
                    "105@2024-03-05 08:30:00", "98@2024-03-06 07:15:00");
            }
            finally { MeterSession.End(app); }
        }
    }
}
