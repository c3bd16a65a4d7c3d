/*
 * Drives one Bluetooth LE thermometer model. It waits for Bluetooth, registers itself with the
 * listener, and on connection reads the device's serial number, then subscribes to a custom
 * notification characteristic. Notifications come in two frame sizes: a 20-byte timestamp frame,
 * which is queued, and a 5-byte temperature frame, which completes the oldest queued timestamp and
 * is handed to the view. On disconnect it cancels any guarded operation, drops unmatched
 * timestamps and, in pairing mode, records the device type as paired. The isPairing and
 * isAssigning flags stop the temperature subscription once the serial number has been read.
 */
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.BLEDevices.StatusHandler;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace RALNEVEX.BLEDevices.BraviFenTS42B
{
    public class Device : BLEDevice
    {
        string bleDeviceType = "BraviFenTS42B";
        public override string BLEDeviceType()
        {
            return this.bleDeviceType;
        }

        private DeviceView deviceView;
        private CancellationTokenSource semaphoreCancellationTokenSource;
        bool Connecting;
        bool didit;

        GattCharacteristic notifyWriter;
        /// <summary>
        /// First-in, first-out queue of measurements that have a timestamp but no temperature yet;
        /// each 5-byte frame takes the oldest one, so timestamps and temperatures pair up in
        /// arrival order.
        /// </summary>
        private ConcurrentQueue<RALNEVEX.DataModels.Models.BraviFenTS42B> thermometerMeasurements = new ConcurrentQueue<RALNEVEX.DataModels.Models.BraviFenTS42B>();

        public bool isPairing;

        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.deviceView = deviceView;

        }
        public override List<string> SupportedPrefixes()
        {
            return new List<string>() { "ts42b" };
        }

        /// <summary>
        /// These fields are static, so every Device instance shares the same semaphores and the
        /// same continue flag.
        /// </summary>
        private static bool continueAfterSafeWait = true;
        /// <summary>
        /// Starts at count 0 with a maximum of 1, so SafeWait blocks until something releases it
        /// once.
        /// </summary>
        private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
        private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
        private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);

        public async Task LoadStore()
        {
            // load any store things into the view so it's fresh
            var storedData = RALNEVEX.Dal.BraviFenTS42BStore.GetAllPendingUploads();

            foreach (var d in storedData)
            {
                // Stored readings are passed with true, while live readings from CommitMeasurement
                // pass false; that flag is the only difference between the two calls.
                deviceView.AddCapturedViewData(new DeviceView.ViewData() { CaptureDateTime = d.CaptureDateTime, Temperature = d.Value, Source = d.Source, Unit = d.Unit, SerialNumber = d.SerialNumber, PatientID= d.PatientID }, true);
            }
        }


        public async override Task<bool> IsAnyPaired()
        {
            // The check is by device type only, so any saved record of this type counts, whatever
            // its serial number.
            return RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
        }

        public async override Task StartListening()
        {
            bool availability = false;

            // Polls every 500 ms until the adapter reports available, re-showing the checking
            // status on each pass; this loop does not end while Bluetooth stays unavailable.
            while (!availability)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);

                availability = await Bluetooth.GetAvailabilityAsync();
                
                await Task.Delay(500);
            }

            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            
            // Searching is shown before registration, so the status is already set if the listener
            // connects straight away.
            RALNEVEX.Listener.TryAddDevice(this);

        }

        public void StopListening()
        {
            
        }

        /// <summary>
        /// Blocks until the semaphore is released, then returns false if a disconnect cancelled the
        /// guarded block in the meantime, otherwise true.
        /// </summary>
        private async Task<Boolean> SafeWait()
        {
            await semaphoreSafeWait.WaitAsync();

            return continueAfterSafeWait;
        }

        /// <summary>
        /// Runs the given task such that access to the entered bloc of code is safe for all events including cancel.
        /// On cancel, interrupts the task and safely releases the semaphore lock.
        /// </summary>
        /// <param name="aTask">A task.</param>
        private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
        {
            // This outer semaphore makes checking semaphoreMain and then acquiring it one step, so
            // two callers cannot both pass the check.
            await semaphoreRejectTasksUntilComplete.WaitAsync();

            // If the main section is already held, the new task is dropped without running rather
            // than queued behind it.
            if (semaphoreMain.CurrentCount == 0)
            {
                semaphoreRejectTasksUntilComplete.Release();
                return;
            }
            try
            {
                // The outer semaphore is released only after the main one is held, so later
                // callers see CurrentCount 0 and are rejected.
                await semaphoreMain.WaitAsync();
                semaphoreRejectTasksUntilComplete.Release();

                continueAfterSafeWait = true;

                using (semaphoreCancellationTokenSource = new CancellationTokenSource())
                {
                    var completionSource = new TaskCompletionSource<object>();

                    // A disconnect cancels this source; the callback ends the wait below and
                    // clears the continue flag so that SafeWait returns false.
                    semaphoreCancellationTokenSource.Token.Register(() =>
                    {
                        completionSource.TrySetCanceled();
                        continueAfterSafeWait = false;
                        return;
                    });

                    // Returns when either the task finishes or cancellation fires; on cancel the
                    // task is no longer awaited, and semaphoreMain is still released in finally.
                    await Task.WhenAny(aTask(), completionSource.Task).ConfigureAwait(false);
                }
            }
            finally
            {
                semaphoreMain.Release();
            }
        }

        public async override Task ConnectBLE(BluetoothDevice bleDevice)
        {
            SYRETIX.UiLogger.Log("connecting " + bleDevice.Name.ToLower(), true);

            // The handler is attached before ConnectAsync so that the Connected transition raised
            // by this connection reaches it.
            bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
            await bleDevice.Gatt.ConnectAsync();
        }

        private void BleDevice_ConnectionChanged(object sender, EventArgs e)
        {
            BluetoothDevice device = null;
            var args = e as BluetoothDevice.ConnectionChangedEventArgs;
            switch (args.NewState)
            {
                case ConnectionState.Connected:
                    device = sender as BluetoothDevice;
                    // Connected leads to reading the serial number and then, outside pairing or
                    // assigning, subscribing to temperature notifications.
                    DoIt(device);
                    break;
                case ConnectionState.Connecting:
                    Connecting = true;
                    break;
                case ConnectionState.Disconnected:
                    try
                    {
                        // Cancel can throw once the using block has disposed the source, so the
                        // exception is swallowed.
                        semaphoreCancellationTokenSource?.Cancel();
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Runs in finally, so the disconnect cleanup happens even when Cancel
                        // throws.
                        PerformAdditionalDisconnectTasks(args.BLEDeviceId);
                    }
                    break;
                case ConnectionState.Disconnecting:
                    break;
                default:
                    break;
            }
        }

        private async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                await AssociateSerialNumber(bleDevice);

                // The serial number is read in every mode; pairing or assigning only needs that
                // read, so notifications start only in normal use.
                if ((!isAssigning)&&(!isPairing))
                {
                    await GetTemperature(bleDevice);
                }
            }
        }

        public string deviceSerialNumber { get; internal set; }

        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                // service 180A- Device Information, 2A25 Serial Number String
                var service = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                var characteristic = await service.GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
                byte[] result = await characteristic.ReadValueAsync();
                // The characteristic value is decoded as UTF-8 text; if any step throws,
                // deviceSerialNumber keeps its previous value, which is null on first use.
                deviceSerialNumber = Encoding.UTF8.GetString(result, 0, result.Length);

                // Only one paired record is kept per device type, so reconnecting or connecting a
                // second unit of this model adds nothing.
                if (!RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                {
                    var newItem = new BLEPairedDevice() {bleDeviceType=this.bleDeviceType, DeviceType="Temperature" };
                    RALNEVEX.Dal.BLEPairedDeviceStore.SaveChanges(newItem);
                }

                viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": "+ deviceSerialNumber, false);
                SYRETIX.UiLogger.Log("device serial number: " + deviceSerialNumber, true);
            }
            catch (Exception ex)
            {
                RALNEVEX.VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                SYRETIX.UiLogger.Log("device serial number: error " + ex.Message, true);
            }
        }

        public bool isAssigning { get; set; }
        public async override Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            
            isAssigning = true;
            // StartListening is started without being awaited, so this returns before Bluetooth is
            // found.
            StartListening();
        }

        private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
        {
            didit = false;
            Connecting = false;
            // A time stamp whose temperature did not come in this session is not paired with the
            // next session's temperature.
            thermometerMeasurements.Clear();
            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);

            // In pairing mode the disconnect ends the pairing session: the record is saved if it
            // is missing, and success is shown instead of searching again.
            if(isPairing)
            {
                if (!RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                {
                    var newItem = new BLEPairedDevice() { bleDeviceType = this.bleDeviceType, DeviceType = "Temperature" };
                    RALNEVEX.Dal.BLEPairedDeviceStore.SaveChanges(newItem);
                }

                viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
            }
            else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            }

            SYRETIX.UiLogger.Log("Performed Additional Disconnect Tasks", true);
        }

        /// <summary>
        ///  For Future Setting the DateTime if it's not set
        /// </summary>
        private byte[] EncodeDateTime(DateTime dt)
        {
            // Builds a 9-byte frame: two fixed header bytes, year minus 2000 in one byte, then
            // month, day, hour, minute and second.
            byte[] r = new byte[9];
            r[0] = (byte)24;
            r[1] = (byte)0x9;
            byte[] data = new byte[4];
            // Only the low byte of the four-byte integer is kept, so years from 2000 to 2255 fit.
            data = BitConverter.GetBytes(dt.Year - 2000);
            r[2] = data[0];
            r[3] = (byte)dt.Month;
            r[4] = (byte)dt.Day;
            r[5] = (byte)dt.Hour;
            r[6] = (byte)dt.Minute;
            r[7] = (byte)dt.Second;
            // The checksum is the sum of the first eight bytes truncated to a byte, for example 24
            // + 9 = 33 before the date bytes are added, with any total above 255 wrapping.
            r[8] = (byte)(r[0] + r[1] + r[2] + r[3] + r[4] + r[5] + r[6] + r[7]);

            return r;
        }

        private async Task GetTemperature(BluetoothDevice device)
        {
            SYRETIX.UiLogger.Log("GetTemperature", true);

            Guid CustomServiceGuid = new Guid("0000FFB0-0000-1000-8000-00805f9b34fb");
            Guid CustomSubscriptionCharacteristic = new Guid("0000FFB2-0000-1000-8000-00805f9b34fb");
            var service = await device.Gatt.GetPrimaryServiceAsync(CustomServiceGuid);
            var characteristic = await service.GetCharacteristicAsync(CustomSubscriptionCharacteristic);
            
            SYRETIX.UiLogger.Log("setting CharacteristicValueChanged", true);
            // The handler is attached before notifications start, so the first notification is not
            // missed.
            characteristic.CharacteristicValueChanged += CharacteristicValueChanged;

            didit = true;
            await characteristic.StartNotificationsAsync();
            SYRETIX.UiLogger.Log("StartedNotificationsAsync", true);
        }

        private static string ByteArrayToString(byte[] byteArray)
        {
            StringBuilder stringBuilder = new StringBuilder();

            for (int i = 0; i < byteArray.Length; i++)
            {
                // Writes one line per byte in decimal, for example [1, 110] gives "e.Value[0] = 1"
                // and "e.Value[1] = 110".
                stringBuilder.AppendLine($"e.Value[{i}] = {byteArray[i]}");
            }

            return stringBuilder.ToString();
        }

        private async void CharacteristicValueChanged(
            object sender,
            GattCharacteristicValueChangedEventArgs e)
        {

            Console.WriteLine("Recieving BraviFenTS42B Reponse on ThreadID: " + Thread.CurrentThread.ManagedThreadId.ToString());
            Console.WriteLine(ByteArrayToString(e.Value));

            // Frames of any length other than 5 or 20 are only logged.
            switch (e.Value.Length)
            {
                case 5:
                    // we 're expecting this for temperature
                    SYRETIX.UiLogger.Log("CharacteristicValueChanged: Temperature", true);
                    // Bytes 2 and 3 are read as a big-endian number in tenths of a degree: 0x01,
                    // 0x6E gives the hex text "016E", which is 366, or 36.6.
                    double temperature = Convert.ToInt32(
                        BitConverter.ToString(
                            new byte[] { e.Value[2], e.Value[3] })
                        .Replace("-", ""), 16)
                        / 10.0;
                    // only use >0

                    if (temperature > 0)
                    {
                        // The parsed value cannot be negative, so this test skips only a zero
                        // reading.
                        RALNEVEX.DataModels.Models.BraviFenTS42B measurement;

                        // A temperature with no queued timestamp is logged and dropped.
                        var success = thermometerMeasurements.TryDequeue(out measurement);

                        if (!success)
                        {
                            SYRETIX.UiLogger.Log("CharacteristicValueChanged: no datetime to complete temperature reading", true);
                        }
                        else
                        {
                            measurement.Value = temperature;
                            measurement.SerialNumber = deviceSerialNumber;
                            measurement.PatientID = PatientID;

                            CommitMeasurement(measurement);
                            SYRETIX.UiLogger.Log("CharacteristicValueChanged: " + measurement.Value.ToString() + " " + measurement.CaptureDateTime, true);
                        }
                    }
                    else
                    {
                        SYRETIX.UiLogger.Log("CharacteristicValueChanged: Temperature was <0", true);
                    }

                    SYRETIX.UiLogger.Log("CharacteristicValueChanged: Temperature done", true);

                    break;
                case 20:
                    SYRETIX.UiLogger.Log("CharacteristicValueChanged: DateTime", true);
                    // The year is a single byte offset from 2000; month, day, hour and minute are
                    // taken from fixed positions in the 20-byte frame.
                    var year = e.Value[3] + 2000;
                    var month = e.Value[7];
                    var day = e.Value[8];
                    var hour = e.Value[12];
                    var minute = e.Value[13];
                    // A value of 1 at byte 17 means Celsius, so the negated flag is what the
                    // constructor receives.
                    var displayIsCelsius = (e.Value[17] == 1);
                    var isFever = (e.Value[18] == 2);

                    RALNEVEX.DataModels.Models.BraviFenTS42B measure = new RALNEVEX.DataModels.Models.BraviFenTS42B();
                    try
                    {
                        // If the constructor throws, nothing is enqueued, so the next temperature
                        // pairs with an older timestamp or with none.
                        measure = new RALNEVEX.DataModels.Models.BraviFenTS42B(year, month, day, hour, minute, !displayIsCelsius, isFever);
                        measure.SerialNumber = this.deviceSerialNumber;
                        thermometerMeasurements.Enqueue(measure);
                        SYRETIX.UiLogger.Log("CharacteristicValueChanged: DateTime enqued: " + measure.CaptureDateTime, true);
                    }
                    catch (Exception ex) {
                        SYRETIX.UiLogger.Log("CharacteristicValueChanged: Error: " + ex.Message, true);
                    }

                    SYRETIX.UiLogger.Log("CharacteristicValueChanged: DateTime Done", true);

                    break;
            }

            Console.WriteLine("Reponse BraviFenTS42B Parsed");
            SYRETIX.UiLogger.Log("Reponse BraviFenTS42B Parsed", true);
        }

        private void CommitMeasurement(RALNEVEX.DataModels.Models.BraviFenTS42B x)
        {
            // Copies only the fields the view shows; the measurement itself is not saved here.
            this.deviceView.AddCapturedViewData(new DeviceView.ViewData() { CaptureDateTime = x.CaptureDateTime, Temperature = x.Value, Source = x.Source, Unit = x.Unit, SerialNumber = x.SerialNumber, PatientID= x.PatientID }, false);
        }

        public async override Task StartPairing()
        {
            isPairing = true;

            // Like StartListeningForSerialNumber, it sets its flag before listening starts, so
            // DoIt sees it on the first connection.
            StartListening();
        }

    }
}
