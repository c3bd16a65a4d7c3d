using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;

namespace RALNEVEX.BLEDevices.OhCareLiteIGM_1003F
{
    /// <summary>
    /// The Fora Premium V10 conversation (TaiDoc 8-byte frames on 1523/1524): serial number, record
    /// count, then each record's glucose and timestamp, one reply per command.
    /// </summary>
    public class Device : BLEDevice
    {
        string bleDeviceType = "OhCareLiteIGM_1003F";

        DeviceView deviceView;

        int dataCount = -1;

        DeviceView.ViewData intermediateReading = new DeviceView.ViewData();

        GattCharacteristic characteristic1524;

        static bool continueAfterSafeWait = true;
        static SemaphoreSlim semaphoreSafeWait = new(0, 1);
        static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);

        CancellationTokenSource semaphoreCancellationTokenSource;

        bool Connecting = false;

        public bool isAssigning { get; set; } = false;

        public bool isPairing = false;

        public string deviceSerialNumber { get; private set; }
        byte[] firstSNHalf;

        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.deviceView = deviceView;
        }

        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }

        /// <summary>
        /// The model name OhCareLite IGM-1003F, lower case.
        /// </summary>
        public override List<string> SupportedPrefixes()
        {
            return new List<string>() { "ohcarelite igm-1003f" };
        }

        public async Task LoadStore()
        {
            foreach (var record in Dal.OhCareLiteIGM_1003FStore.GetAllPendingUploads())
            {
                deviceView.AddCapturedViewData(new DeviceView.ViewData { CaptureDateTime = record.CaptureDateTime, Glucose = record.Glucose, SerialNumber = record.SerialNumber, PatientID = record.PatientID }, true);
            }
        }

        public override async Task<bool> IsAnyPaired()
        {
            return Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
        }

        public override async Task StartListening()
        {
            var bluetoothAvailable = false;
            // Polls every 500 ms until Bluetooth is available, with no limit.
            while (!bluetoothAvailable)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                bluetoothAvailable = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }

            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            Listener.TryAddDevice(this);
        }

        public void StopListening()
        {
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

        /// <summary>
        /// Waits for the reply that releases semaphoreSafeWait; false once a disconnect cancelled
        /// the session.
        /// </summary>
        private async Task<bool> SafeWait(CancellationToken token)
        {
            try
            {
                await semaphoreSafeWait.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            return continueAfterSafeWait;
        }

        /// <summary>
        /// Runs one session at a time; a Connected event while one runs is dropped. A disconnect
        /// cancels the session's token, which ends the wait and every SafeWait.
        /// </summary>
        private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<CancellationToken, Task> aTask)
        {
            if (!await semaphoreMain.WaitAsync(0))
                return;
            try
            {
                continueAfterSafeWait = true;
                using (semaphoreCancellationTokenSource = new CancellationTokenSource())
                {
                    var token = semaphoreCancellationTokenSource.Token;
                    var completionSource = new TaskCompletionSource<object>();
                    token.Register(() =>
                    {
                        completionSource.TrySetCanceled();
                        continueAfterSafeWait = false;
                    });
                    await Task.WhenAny(aTask.Invoke(token), completionSource.Task);
                }
            }
            finally
            {
                semaphoreMain.Release();
            }
        }

        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            // Connecting is cleared only by the disconnect.
            if (!bleDevice.Gatt.IsConnected && !Connecting)
            {
                bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
                await bleDevice.Gatt.ConnectAsync();
            }
        }

        private void BleDevice_ConnectionChanged(object sender, EventArgs e)
        {
            var connectionEvent = e as BluetoothDevice.ConnectionChangedEventArgs;
            switch (connectionEvent.NewState)
            {
                case BluetoothConnectionState.Connected:
                    var device = sender as BluetoothDevice;
                    // Not awaited: the session runs in the background.
                    SemaphoreRejectTasksUntilMainCompleteHandler(token => DoIt(device, token));
                    break;
                case BluetoothConnectionState.Connecting:
                    Connecting = true;
                    break;
                case BluetoothConnectionState.Disconnected:
                    try
                    {
                        // Throws if the session has already ended and disposed the source.
                        semaphoreCancellationTokenSource?.Cancel();
                    }
                    catch (Exception) { }
                    finally
                    {
                        PerformAdditionalDisconnectTasks();
                    }
                    break;
            }
        }

        private async Task DoIt(BluetoothDevice bleDevice, CancellationToken token)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                await AssociateSerialNumber(bleDevice, token);
                // Pairing and assigning only identify the meter.
                if (!isAssigning && !isPairing)
                {
                    await GetGlucose(token);
                }
            }
        }

        private async Task AssociateSerialNumber(BluetoothDevice bleDevice, CancellationToken token)
        {
            var service = await bleDevice.Gatt.GetPrimaryServiceAsync(Guid.Parse("00001523-1212-efde-1523-785feabcd123"));

            // A handler from the previous connection is removed so replies aren't handled twice.
            if (characteristic1524 != null)
            {
                characteristic1524.CharacteristicValueChanged -= CharacteristicValueChanged;
            }
            characteristic1524 = await service.GetCharacteristicAsync(Guid.Parse("00001524-1212-efde-1523-785feabcd123"));
            characteristic1524.CharacteristicValueChanged += CharacteristicValueChanged;
            await characteristic1524.StartNotificationsAsync();

            // Both halves are asked for before waiting; only the 0x27 reply releases SafeWait.
            firstSNHalf = null;
            await characteristic1524.WriteValueWithResponseAsync(new byte[] { 0x51, 0x28, 0x00, 0x00, 0x00, 0x00, 0xa3, 0x1C });
            await characteristic1524.WriteValueWithResponseAsync(new byte[] { 0x51, 0x27, 0x00, 0x00, 0x00, 0x00, 0xa3, 0x1B });

            if (await SafeWait(token))
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + deviceSerialNumber, false);
            }
        }

        private async Task GetGlucose(CancellationToken token)
        {
            dataCount = -1;
            await characteristic1524.WriteValueWithResponseAsync(new byte[] { 0x51, 0x2b, 0x00, 0x00, 0x00, 0x00, 0xa3, 0x1f });
            var doContinue = await SafeWait(token);
            // Each record is its value (0x26) then its timestamp (0x25); the checksum byte tracks
            // the index, so at most 230 records can be asked for.
            for (var i = 0; doContinue && i < dataCount; i++)
            {
                var checksum = 0x1a + i;
                await characteristic1524.WriteValueWithResponseAsync(new byte[] { 0x51, 0x26, Convert.ToByte(i), 0x00, 0x00, 0x00, 0xa3, Convert.ToByte(checksum) });
                doContinue = await SafeWait(token);
                if (doContinue)
                {
                    await characteristic1524.WriteValueWithResponseAsync(new byte[] { 0x51, 0x25, Convert.ToByte(i), 0x00, 0x00, 0x00, 0xa3, Convert.ToByte(checksum - 1) });
                    doContinue = await SafeWait(token);
                }
            }
        }

        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            if (e.Value.Length != 8)
                return;

            switch (e.Value[1])
            {
                case 0x28:
                    firstSNHalf = e.Value;
                    break;

                case 0x27:
                    // Bytes 2-5 of each half, reversed, as upper-case hex: first half leads.
                    var serial = firstSNHalf.Skip(2).Take(4).Reverse().Concat(e.Value.Skip(2).Take(4).Reverse()).ToArray();
                    deviceSerialNumber = BitConverter.ToString(serial).Replace("-", "");
                    semaphoreSafeWait.Release();
                    break;

                case 0x2b:
                    dataCount = BitConverter.ToInt16(e.Value, 2);
                    semaphoreSafeWait.Release();
                    break;

                case 0x26:
                    // A new object per record: the one handed to the view must not change.
                    intermediateReading = new DeviceView.ViewData { Glucose = BitConverter.ToInt16(e.Value, 2) };
                    semaphoreSafeWait.Release();
                    break;

                case 0x25:
                    intermediateReading.CaptureDateTime = DecodeDateTime(e.Value).ToString(MainPageOriginal.DateTimeDisplayFormat);
                    intermediateReading.SerialNumber = deviceSerialNumber;
                    intermediateReading.PatientID = PatientID;
                    deviceView.AddCapturedViewData(intermediateReading, false);
                    semaphoreSafeWait.Release();
                    break;
            }
        }

        /// <summary>
        /// Date word W = b3:b2 (year-2000 in bits 15-9, month 8-5, day 4-0); b5 hour, b4 minute,
        /// seconds 0.
        /// </summary>
        private DateTime DecodeDateTime(byte[] data)
        {
            int w = data[3] << 8 | data[2];
            return new DateTime(2000 + (w >> 9), (w >> 5) & 0xF, w & 0x1F, data[5], data[4], 0);
        }

        private async Task PerformAdditionalDisconnectTasks()
        {
            Connecting = false;
            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);
            if (isPairing)
            {
                // One paired record per device type; pairing again only shows success.
                if (!Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                {
                    Dal.BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = bleDeviceType, DeviceType = "Glucose Meter" });
                }
                viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
            }
            else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            }
        }
    }
}
