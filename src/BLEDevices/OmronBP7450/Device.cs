using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.BLEDevices.StatusHandler;

namespace RALNEVEX.BLEDevices.OmronBP7450
{
    /// <summary>
    /// The OMRONBLE.cs conversation on the BLEDevice pattern: reads the System ID as serial, sets
    /// the clock, then subscribes to blood-pressure measurements unless pairing or assigning.
    /// </summary>
    public class Device : BLEDevice
    {
        private string bleDeviceType = "OmronBP7450";

        private DeviceView deviceView;

        private bool Connecting = false;

        public bool isPairing = false;

        public bool isAssigning { get; set; } = false;

        public string deviceSerialNumber { get; private set; }

        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.deviceView = deviceView;
        }

        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }

        public override List<string> SupportedPrefixes()
        {
            return new List<string>() { "blesmart", "bp7450" };
        }

        public async Task LoadStore()
        {
            foreach (var item in Dal.OmronStore.GetAllPendingUploads())
            {
                deviceView.AddCapturedViewData(new DeviceView.ViewData()
                {
                    Systolic = item.Systolic,
                    Diastolic = item.Diastolic,
                    PulseRate = item.PulseRate,
                    MeanArterialPressure = item.MeanArterialPressure,
                    CaptureDateTime = item.CaptureDateTime,
                    SerialNumber = item.SerialNumber,
                    ErroredDate = item.ErroredDate,
                    PatientID = item.PatientID
                }, true);
            }
        }

        public override async Task<bool> IsAnyPaired()
        {
            return Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
        }

        public override async Task StartListening()
        {
            var availability = false;
            // Polls every 500 ms until Bluetooth is available, with no limit.
            while (!availability)
            {
                viewPage.ChangeStatus(Strings.CheckingBluetooth, true);
                availability = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }

            viewPage.ChangeStatus(Strings.Searching, true);
            Listener.TryAddDevice(this);
        }

        public override async Task StartPairing()
        {
            isPairing = true;
            StartListening();
        }

        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            isAssigning = true;
            StartListening();
        }

        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            if (!bleDevice.Gatt.IsConnected && !Connecting)
            {
                bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
                await bleDevice.Gatt.ConnectAsync();
            }
        }

        private void BleDevice_ConnectionChanged(object sender, EventArgs e)
        {
            var args = e as BluetoothDevice.ConnectionChangedEventArgs;
            switch (args.NewState)
            {
                case BluetoothConnectionState.Connected:
                    // Not awaited: the session runs in the background.
                    DoIt(sender as BluetoothDevice);
                    break;
                case BluetoothConnectionState.Connecting:
                    Connecting = true;
                    break;
                case BluetoothConnectionState.Disconnected:
                    PerformAdditionalDisconnectTasks();
                    break;
            }
        }

        private async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                await AssociateSerialNumber(bleDevice);
                await WriteCurrentTime(bleDevice);
                await StartBatteryLevelNotifications(bleDevice);
                if (!isAssigning && !isPairing)
                    await StartMeasurementNotifications(bleDevice);
            }
        }

        /// <summary>
        /// Reads System ID (0x2A23) and keeps it as hyphenated hex, e.g. "00-11-22-FF".
        /// </summary>
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                var service = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                var characteristic = await service.GetCharacteristicAsync(new Guid("00002A23-0000-1000-8000-00805F9B34FB"));
                deviceSerialNumber = BitConverter.ToString(await characteristic.ReadValueAsync());
                viewPage.ChangeStatus(Strings.Connected.Value + ": " + deviceSerialNumber, false);
            }
            catch (Exception e)
            {
                VSAppCenter.TrackError(e, new Dictionary<string, string>());
            }
        }

        /// <summary>
        /// Writes the phone's local time to Current Time (0x2A2B), then enables its notifications.
        /// </summary>
        private async Task WriteCurrentTime(BluetoothDevice device)
        {
            var service = (await device.Gatt.GetPrimaryServicesAsync(new Guid("00001805-0000-1000-8000-00805f9b34fb"))).First();
            var characteristic = await service.GetCharacteristicAsync(new Guid("00002a2b-0000-1000-8000-00805f9b34fb"));

            DateTime now = DateTime.Now;
            byte[] bytes = new byte[10];
            bytes[0] = (byte)now.Year;
            bytes[1] = (byte)(now.Year >> 8 & 255);
            bytes[2] = (byte)now.Month;
            bytes[3] = (byte)now.Day;
            bytes[4] = (byte)now.Hour;
            bytes[5] = (byte)now.Minute;
            bytes[6] = (byte)now.Second;
            bytes[7] = (byte)(((int)(now.DayOfWeek + 5) % 7) + 1);
            bytes[8] = (byte)((now.Millisecond * 256) / 1000);
            bytes[9] = 1;
            await characteristic.WriteValueWithResponseAsync(bytes);
            await characteristic.StartNotificationsAsync();
        }

        /// <summary>
        /// Only enables Battery Level (0x2A19) notifications; nothing handles them.
        /// </summary>
        private async Task StartBatteryLevelNotifications(BluetoothDevice device)
        {
            var service = (await device.Gatt.GetPrimaryServicesAsync(new Guid("0000180f-0000-1000-8000-00805f9b34fb"))).First();
            var characteristic = await service.GetCharacteristicAsync(new Guid("00002a19-0000-1000-8000-00805f9b34fb"));
            await characteristic.StartNotificationsAsync();
        }

        /// <summary>
        /// Subscribes to Blood Pressure Measurement (0x2A35); the device then sends its stored readings.
        /// </summary>
        private async Task StartMeasurementNotifications(BluetoothDevice device)
        {
            var service = (await device.Gatt.GetPrimaryServicesAsync(new Guid("00001810-0000-1000-8000-00805f9b34fb"))).First();
            var characteristic = await service.GetCharacteristicAsync(new Guid("00002a35-0000-1000-8000-00805f9b34fb"));
            characteristic.CharacteristicValueChanged -= CharacteristicValueChanged;
            characteristic.CharacteristicValueChanged += CharacteristicValueChanged;
            await characteristic.StartNotificationsAsync();
        }

        /// <summary>
        /// A packet with an impossible date is dropped; the session goes on with the next one.
        /// </summary>
        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            DeviceView.ViewData reading;
            try
            {
                reading = DecodeMeasurement(e.Value);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                return;
            }
            if (reading != null)
            {
                reading.SerialNumber = deviceSerialNumber;
                reading.PatientID = PatientID;
                deviceView.AddCapturedViewData(reading, false);
            }
        }

        /// <summary>
        /// Decodes a 19-byte Blood Pressure Measurement (flags 0x1E, mmHg); other lengths give null.
        /// Each value is one byte (0..255); an invalid date throws. Also used by OMRONBLE.cs.
        /// </summary>
        public static DeviceView.ViewData DecodeMeasurement(byte[] value)
        {
            if (value.Length != 19)
                return null;

            // Bytes 7..8 give the year, low byte first.
            var time = new DateTime(BitConverter.ToInt16(value, 7), value[9], value[10], value[11], value[12], value[13], DateTimeKind.Local);
            return new DeviceView.ViewData()
            {
                Systolic = value[1],
                Diastolic = value[3],
                MeanArterialPressure = value[5],
                PulseRate = value[14],
                CaptureDateTime = time.ToString(MainPageOriginal.DateTimeDisplayFormat)
            };
        }

        private async Task PerformAdditionalDisconnectTasks()
        {
            Connecting = false;
            viewPage.ChangeStatus(Strings.Disconnected, false);
            if (isPairing)
            {
                // One paired record per device type; pairing again only shows success.
                if (!Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                {
                    Dal.BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice() { bleDeviceType = bleDeviceType, DeviceType = "Blood Pressure" });
                }
                viewPage.ChangeStatus(Strings.PairSuccess, false);
            }
            else
            {
                viewPage.ChangeStatus(Strings.Searching, true);
            }
        }
    }
}
