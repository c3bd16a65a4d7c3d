using InTheHand.Bluetooth;

namespace RALNEVEX
{
    /// <summary>
    /// Connects to a paired blood-pressure monitor, sets its clock, subscribes to measurement
    /// notifications and forwards each reading to the main page; restarts discovery after every
    /// disconnect.
    /// </summary>
    public class OMRONBLE
    {
        public string deviceSerialNumber { get; internal set; }
        public MainPageOriginal mainPage { get; set; }
        /// <summary>
        /// Stops a second ConnectBLE run from starting while one is in progress; StartPair clears
        /// it so its connection always goes ahead.
        /// </summary>
        bool isConnecting = false;

        /// <summary>
        /// Matched case-insensitively against the start of the device name; the first paired match
        /// is used.
        /// </summary>
        List<string> supportedPrefixes = new List<string>() { "blesmart", "bp7450" };

        public OMRONBLE(MainPageOriginal mainPage)
        {
            this.mainPage = mainPage;
        }

        public async Task StartOMRON()
        {
            bool isAvailable = false;

            // Polls every 500 ms until the adapter reports available, with no limit.
            while (!isAvailable)
            {
                mainPage.ChangeOmronStatus(mainPage.StatusFlasherStrings[1]);
                isAvailable = await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }

            mainPage.ChangeOmronStatus(mainPage.StatusFlasherStrings[0]);

            var paired = await InTheHand.Bluetooth.Bluetooth.GetPairedDevicesAsync();

            var bleDevice  = paired.Where(x => supportedPrefixes.Any(y => x.Name?.ToLower().StartsWith(y) == true)).FirstOrDefault();
            if (bleDevice  != null)
            {
                mainPage.omronPairVisible = false;

                await ConnectBLE(bleDevice);
            }
            else
            {
                mainPage.omronPairVisible = true;
                mainPage.ChangeOmronStatus("Device not paired. Tap pair button above to pair.");
            }
        }

        public async void StartPair()
        {

            var options = new RequestDeviceOptions()
            {
                AcceptAllDevices = true,

            };

            var bleDevice = await InTheHand.Bluetooth.Bluetooth.RequestDeviceAsync(options);

            if (bleDevice != null)
            {
                if (supportedPrefixes.Any(y => bleDevice.Name.ToLower().StartsWith(y)))
                {
                    isConnecting = false;
                    mainPage.omronPairVisible = false;
                    await ConnectBLE(bleDevice);
                }
                else
                {
                    mainPage.ChangeOmronStatus("Wrong device selected!");
                    await Task.Delay(3000);   
                    // After a wrong pick, falls back to searching paired devices again after 3 s.
                    StartOMRON();
                }
            }
        }

        async void Omron_CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            System.Console.WriteLine("Recieving Omron Reponse");

            // The decode is shared with the OmronBP7450 Device: 19-byte notifications only.
            var reading = BLEDevices.OmronBP7450.Device.DecodeMeasurement(e.Value);
            if (reading != null)
            {
                mainPage.AddCapturedOMRONValue(new MainPageOriginal.OMRONValues()
                {
                    Systolic = reading.Systolic,
                    Diastolic = reading.Diastolic,
                    MeanArterialPressure = reading.MeanArterialPressure,

                    PulseRate = reading.PulseRate,
                    CaptureDateTime = reading.CaptureDateTime,
                    SerialNumber = deviceSerialNumber

                }, false);
            }
            System.Console.WriteLine("Reponse Omron Parsed");
        }

        private async Task ConnectBLE(BluetoothDevice device)
        {
            if (!isConnecting)
            {
                isConnecting = true;
                if (device != null)
                {
                    // Removing before adding keeps a single handler however often the device
                    // reconnects.
                    device.GattServerDisconnected -= Omron_GattServerDisconnected;
                    device.GattServerDisconnected += Omron_GattServerDisconnected;


                    // Retries until connected, with no delay or attempt limit.
                    while (!device.Gatt.IsConnected)
				    {
                        await device.Gatt.ConnectAsync();
                    }

                    // Runs before StartMeasurementNotifications so readings carry this device's serial; on
                    // failure the previous value is kept.
                    await AssociateSerialNumber(device);

                    await WriteCurrentTime(device);

                    await StartBatteryLevelNotifications(device);

                    await StartMeasurementNotifications(device);
                }
                isConnecting = false;
            }
        }

        /// <summary>
        /// Reads System ID (0x2A23) from the Device Information service and stores it as hyphenated
        /// hex, e.g. {0x12, 0xAB} becomes "12-AB".
        /// </summary>
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                var service = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                var characteristic = await service.GetCharacteristicAsync(new Guid("00002A23-0000-1000-8000-00805F9B34FB"));

                var val = await characteristic.ReadValueAsync();
                //hex version
                deviceSerialNumber = BitConverter.ToString(val);
                mainPage.ChangeOmronStatus("Connected: " + deviceSerialNumber);
            }
            catch (Exception e)
            {
                VSAppCenter.TrackError(e, new Dictionary<string, string>());
            }
        }

        /// <summary>
        /// Writes the phone's local time to the Current Time characteristic (0x2A2B), then enables
        /// its notifications.
        /// </summary>
        private async Task WriteCurrentTime(BluetoothDevice device)
        {
            var service = (await device.Gatt.GetPrimaryServicesAsync(new Guid("00001805-0000-1000-8000-00805f9b34fb"))).First();
            if (service != null)
            {
                var chara = await service.GetCharacteristicAsync(new Guid("00002a2b-0000-1000-8000-00805f9b34fb"));

                byte[] bytes = new byte[10];
                DateTime now = DateTime.Now;
                int year = now.Year;
                // Year is split little-endian: low byte here, high byte next.
                bytes[0] = (byte)(year);
                bytes[1] = (byte)(year >> 8 & 255);
                bytes[2] = (byte)now.Month;
                bytes[3] = (byte)now.Day;
                bytes[4] = (byte)now.Hour;
                bytes[5] = (byte)now.Minute;
                bytes[6] = (byte)now.Second;
                bytes[7] = (byte)(((int)(now.DayOfWeek + 5) % 7) + 1);
                // Fractions of a second in 1/256 units: 500 ms gives 128, 999 ms gives 255.
                bytes[8] = (byte)((now.Millisecond * 256) / 1000);
                bytes[9] = 1;
                await chara.WriteValueWithResponseAsync(bytes);
                await chara.StartNotificationsAsync();
            }
        }


        /// <summary>
        /// Only enables Battery Level (0x2A19) notifications; no handler is attached here.
        /// </summary>
        private async Task StartBatteryLevelNotifications(BluetoothDevice device)
        {
            var service = (await device.Gatt.GetPrimaryServicesAsync(new Guid("0000180f-0000-1000-8000-00805f9b34fb"))).First();
            if (service != null)
            {
                var chara = await service.GetCharacteristicAsync(new Guid("00002a19-0000-1000-8000-00805f9b34fb"));
                await chara.StartNotificationsAsync();
            }
        }

        /// <summary>
        /// Subscribes to Blood Pressure Measurement (0x2A35); the handler is attached before
        /// notifications start so none are missed.
        /// </summary>
        private async Task StartMeasurementNotifications(BluetoothDevice device)
        {
            var service = (await device.Gatt.GetPrimaryServicesAsync(new Guid("00001810-0000-1000-8000-00805f9b34fb"))).First();
            if (service != null)
            {
                var chara = await service.GetCharacteristicAsync(new Guid("00002a35-0000-1000-8000-00805f9b34fb"));
                    chara.CharacteristicValueChanged -= Omron_CharacteristicValueChanged;

                    chara.CharacteristicValueChanged += Omron_CharacteristicValueChanged;

                await chara.StartNotificationsAsync();
            }

        }
        /// <summary>
        /// Detaches only the disconnect handler, then restarts discovery, which reattaches it
        /// through ConnectBLE.
        /// </summary>
        private async void Omron_GattServerDisconnected(object sender, EventArgs e)
        {
            mainPage.ChangeOmronStatus("Disconnected");

            try
            { 
                BluetoothDevice omronDevice = sender as BluetoothDevice;
                if (omronDevice != null)
                {
                    omronDevice.GattServerDisconnected -= Omron_GattServerDisconnected;
                }

            }
            catch (Exception ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }

            StartOMRON();
        }

    }
}
