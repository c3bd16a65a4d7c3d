using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;

namespace RALNEVEX.Tests
{
    public class DataStoreTests
    {
        public DataStoreTests() => TestPlatform.Init();

        static string Serial() => "SN-" + Guid.NewGuid().ToString("N");

        [Fact]
        public void SaveChanges_InsertsNewRowThenReplacesItById()
        {
            var serial = Serial();
            var reading = new ForaPremiumV10 { SerialNumber = serial, CaptureDateTime = "2024-03-05 08:30:00", Glucose = 105 };
            ForaPremiumV10Store.SaveChanges(reading);
            Assert.NotEqual(0, reading.Id);

            reading.IsUploaded = true;
            ForaPremiumV10Store.SaveChanges(reading);

            var rows = ForaPremiumV10Store.GetAll().Where(r => r.SerialNumber == serial).ToList();
            Assert.Single(rows);
            Assert.True(rows[0].IsUploaded);
            Assert.Equal(105, rows[0].Glucose);
        }

        [Fact]
        public void GetAllPendingUploads_ReturnsOnlyRowsNotUploaded()
        {
            var serial = Serial();
            TrueMetrixAirStore.SaveChanges(new TrueMetrixAir { SerialNumber = serial, CaptureDateTime = "2024-03-05 08:30:00", Glucose = 105 });
            TrueMetrixAirStore.SaveChanges(new TrueMetrixAir { SerialNumber = serial, CaptureDateTime = "2024-03-06 07:15:00", Glucose = 98, IsUploaded = true });

            var pending = TrueMetrixAirStore.GetAllPendingUploads().Where(r => r.SerialNumber == serial).ToList();
            Assert.Single(pending);
            Assert.Equal(105, pending[0].Glucose);
        }

        [Fact]
        public void HasItemWithDate_FollowsEachModelsDuplicateRule()
        {
            var serial = Serial();
            const string time = "2024-03-05 08:30:00";

            // Glucose meters: time, glucose and serial.
            OneTouchStore.SaveChanges(new OneTouch { SerialNumber = serial, CaptureDateTime = time, Glucose = 105 });
            Assert.True(OneTouchStore.HasItemWithDate(new OneTouch { SerialNumber = serial, CaptureDateTime = time, Glucose = 105 }));
            Assert.False(OneTouchStore.HasItemWithDate(new OneTouch { SerialNumber = serial, CaptureDateTime = time, Glucose = 98 }));
            Assert.False(OneTouchStore.HasItemWithDate(new OneTouch { SerialNumber = Serial(), CaptureDateTime = time, Glucose = 105 }));
            Assert.False(OneTouchStore.HasItemWithDate(new OneTouch { SerialNumber = serial, CaptureDateTime = "2024-03-05 08:30:01", Glucose = 105 }));

            // Omron: the pulse is not part of the rule.
            OmronStore.SaveChanges(new Omron { SerialNumber = serial, CaptureDateTime = time, Systolic = 120, Diastolic = 80, PulseRate = 70 });
            Assert.True(OmronStore.HasItemWithDate(new Omron { SerialNumber = serial, CaptureDateTime = time, Systolic = 120, Diastolic = 80, PulseRate = 71 }));
            Assert.False(OmronStore.HasItemWithDate(new Omron { SerialNumber = serial, CaptureDateTime = time, Systolic = 120, Diastolic = 81, PulseRate = 70 }));

            // 51-1490: the pulse and the monitor's user are.
            BraviFen51_1490Store.SaveChanges(new BraviFen51_1490 { SerialNumber = serial, CaptureDateTime = time, Systolic = 120, Diastolic = 80, PulseRate = 70, UserId = 1 });
            Assert.True(BraviFen51_1490Store.HasItemWithDate(new BraviFen51_1490 { SerialNumber = serial, CaptureDateTime = time, Systolic = 120, Diastolic = 80, PulseRate = 70, UserId = 1 }));
            Assert.False(BraviFen51_1490Store.HasItemWithDate(new BraviFen51_1490 { SerialNumber = serial, CaptureDateTime = time, Systolic = 120, Diastolic = 80, PulseRate = 71, UserId = 1 }));
            Assert.False(BraviFen51_1490Store.HasItemWithDate(new BraviFen51_1490 { SerialNumber = serial, CaptureDateTime = time, Systolic = 120, Diastolic = 80, PulseRate = 70, UserId = 2 }));

            // Thermometer: value, source and unit.
            BraviFenTS42BStore.SaveChanges(new BraviFenTS42B(2024, 3, 5, 8, 30, false, true) { SerialNumber = serial, Value = 36.6 });
            Assert.True(BraviFenTS42BStore.HasItemWithDate(new BraviFenTS42B(2024, 3, 5, 8, 30, false, true) { SerialNumber = serial, Value = 36.6 }));
            Assert.False(BraviFenTS42BStore.HasItemWithDate(new BraviFenTS42B(2024, 3, 5, 8, 30, true, true) { SerialNumber = serial, Value = 36.6 }));
            Assert.False(BraviFenTS42BStore.HasItemWithDate(new BraviFenTS42B(2024, 3, 5, 8, 30, false, false) { SerialNumber = serial, Value = 36.6 }));

            // Scale: the weight; pulse oximeter: SpO2 and pulse.
            BraviFen51_102Store.SaveChanges(new BraviFen51_102 { SerialNumber = serial, CaptureDateTime = time, Weight = 70.5 });
            Assert.True(BraviFen51_102Store.HasItemWithDate(new BraviFen51_102 { SerialNumber = serial, CaptureDateTime = time, Weight = 70.5 }));
            Assert.False(BraviFen51_102Store.HasItemWithDate(new BraviFen51_102 { SerialNumber = serial, CaptureDateTime = time, Weight = 70.6 }));
            ChoiceMMedMD300CI218Store.SaveChanges(new ChoiceMMedMD300CI218 { SerialNumber = serial, CaptureDateTime = time, SPo2 = 97, Pulse = 70 });
            Assert.True(ChoiceMMedMD300CI218Store.HasItemWithDate(new ChoiceMMedMD300CI218 { SerialNumber = serial, CaptureDateTime = time, SPo2 = 97, Pulse = 70 }));
            Assert.False(ChoiceMMedMD300CI218Store.HasItemWithDate(new ChoiceMMedMD300CI218 { SerialNumber = serial, CaptureDateTime = time, SPo2 = 97, Pulse = 71 }));
        }

        [Fact]
        public void GetSettings_GivesTheFirstRowOrNullWhenEmpty()
        {
            lock (dbLock) Conn.DeleteAll<Settings>();
            Assert.Null(SettingsStore.GetSettings());

            SettingsStore.SaveChanges(new Settings { SOEURL = "http://127.0.0.1:1/" });
            SettingsStore.SaveChanges(new Settings { SOEURL = "http://127.0.0.1:2/" });
            Assert.Equal("http://127.0.0.1:1/", SettingsStore.GetSettings().SOEURL);
            lock (dbLock) Conn.DeleteAll<Settings>();
        }

        [Fact]
        public void HasItemWithBLEDeviceType_MatchesTheExactType()
        {
            lock (dbLock) Conn.DeleteAll<BLEPairedDevice>();
            BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "ForaPremiumV10", DeviceType = "Glucose Meter" });

            Assert.True(BLEPairedDeviceStore.HasItemWithBLEDeviceType("ForaPremiumV10"));
            Assert.False(BLEPairedDeviceStore.HasItemWithBLEDeviceType("forapremiumv10"));
            Assert.False(BLEPairedDeviceStore.HasItemWithBLEDeviceType("TrueMetrixAir"));
            lock (dbLock) Conn.DeleteAll<BLEPairedDevice>();
        }
    }
}
