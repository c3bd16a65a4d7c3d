/*
 * Drives one kind of Bluetooth LE blood-pressure cuff: it waits for Bluetooth to be available,
 * hands itself to a shared listener and, once a GATT connection reports "Connected", runs one pass
 * at a time of reading the serial number, setting the cuff's clock and subscribing to
 * blood-pressure measurements. Connection events can repeat, so static semaphores admit one pass
 * and turn away others that arrive meanwhile. A disconnect cancels the running pass's wait, frees
 * the gate and resets the per-connection flags. Each decoded measurement, and each pending stored
 * upload, is pushed into the DeviceView.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using static RALNEVEX.BLEDevices.StatusHandler;
using System.Collections.Generic;
using System.Threading;
using RALNEVEX;
using SYRETIX;
using Microsoft.Maui.ApplicationModel;

namespace RALNEVEX.BLEDevices.BraviFen51_1490
{
    public class Device : BLEDevice
    {
        /// <summary>
        /// Set to true whenever a pass enters the main semaphore and to false by the cancellation
        /// callback on disconnect; SafeWait returns it so a paused step can tell whether the
        /// connection survived. It is static, so every Device instance shares it.
        /// </summary>
        private static bool continueAfterSafeWait = true;
        //this is used to trigger the paused that is part of the pair and connect process
        private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);


        //this is used to hold the tasks during the wait, and allow only specific tasks to run when they are trigger
        private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);

        //this is used to reject tasks that are trying to run while a Task is processing
        //this is needed because sometimes the listening triggers events mulitple times,
        //and this causes the logic to have tasks be started at the same time,
        //which doesn't work for this, so this will reject tasks that are trying to enter during active processing on another task
        //however, tasks can enter as soon as the process is completed
        private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);

        private DeviceView deviceView;

        /// <summary>
        /// Replaced on each admitted pass and disposed when that pass ends; the Disconnected
        /// handler cancels whatever source this field last held.
        /// </summary>
        private CancellationTokenSource semaphoreCancellationTokenSource;

        /// <summary>
        /// Set when the platform reports "Connecting" and cleared on disconnect, so ConnectBLE does
        /// not start a second connect while one is in progress.
        /// </summary>
        private bool Connecting = false;

        /// <summary>
        /// Guards the measurement subscription so the handler is attached only once per connection;
        /// PerformAdditionalDisconnectTasks clears it so the next connection subscribes again.
        /// </summary>
        private bool didit = false;

        /// <summary>
        /// When true, a connection only reads the serial number and sets the time, and a later
        /// disconnect is reported as a successful pairing.
        /// </summary>
        public bool isPairing = false;

        public Device(DeviceView deviceView)
        : base(deviceView)
        {
            this.deviceView = deviceView;
        }

        /// <summary>
        /// Advertised-name prefixes used to recognise this cuff; there is exactly one.
        /// </summary>
        public override List<string> SupportedPrefixes()
        {
            return new List<string>()
            {
                "51-1490-bt"
            };
        }

        /// <summary>
        /// Replays every pending upload from the local store into the view, each flagged as coming
        /// from storage rather than from a live reading.
        /// </summary>
        public async Task LoadStore()
        {
            var results = BraviFen51_1490Store.GetAllPendingUploads();

            foreach (var item in results)
            {
                deviceView.AddCapturedViewData(
                new DeviceView.ViewData()
                {
                    CaptureDateTime = item.CaptureDateTime,
                    Diastolic = item.Diastolic,
                    Systolic = item.Systolic,
                    PulseRate = item.PulseRate,
                    UserId = item.UserId,
                    SerialNumber = item.SerialNumber,
                    PatientID = item.PatientID,

                    //This sets the record as being from storage
                }, true);
            }
        }

        public override async Task<bool> IsAnyPaired()
        {
            return BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
        }


        private string bleDeviceType = "BraviFen51_1490";
        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }

        /// <summary>
        /// Polls Bluetooth availability every 500 ms until the adapter reports available, showing
        /// the checking status on each round, and only then registers this device with the shared
        /// listener.
        /// </summary>
        public override async Task StartListening()
        {
            var availability = false;

            while (availability == false)
            {
                viewPage.ChangeStatus(Strings.CheckingBluetooth, true);
                availability = await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }

            viewPage.ChangeStatus(Strings.Searching, true);
            // From here the listener is expected to call ConnectBLE when a matching device is
            // found.
            Listener.TryAddDevice(this);
        }

        public void StopListening()
        {
        }

        /// <summary>
        /// semaphoreSafeWait starts with count 0, so this blocks until something releases it, then
        /// reports whether the pass was cancelled meanwhile.
        /// </summary>
        private async Task<bool> SafeWait()
        {
            await semaphoreSafeWait.WaitAsync();
            return continueAfterSafeWait;
        }

        /// <summary>
        /// Serialises connection passes. The reject semaphore makes the check-then-enter on
        /// semaphoreMain atomic: a caller that finds main already taken (CurrentCount 0) gives the
        /// gate back and returns without running its task. For example, two "Connected" events in a
        /// row let the first run DoIt, while the second is dropped rather than queued.
        /// </summary>
        private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
        {
            //try to enter into semaphoreRejectTasksUntilComplete
            UiLogger.Log("Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " is requesting", true);
            // Only one caller at a time can be inspecting semaphoreMain.
            await semaphoreRejectTasksUntilComplete.WaitAsync();

            //if it hasn't completed, this will attempt to enter main
            if (semaphoreMain.CurrentCount != 0)
            {
                // The finally releases semaphoreMain even if the task or the cancellation path
                // throws, so a later connection is not locked out.
                try
                {
                    UiLogger.Log("Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " is trying to enter", true);
                    await semaphoreMain.WaitAsync();


                    //allow future Task entry into this handler while running
                    semaphoreRejectTasksUntilComplete.Release();

                    // Reset for this pass, since a previous disconnect may have left it false.
                    continueAfterSafeWait = true;

                    UiLogger.Log("Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " has entered", true);

                    // Once a disconnect cancels the token, WhenAny finishes through
                    // completionSource even if the device task is stuck awaiting GATT, so main is
                    // released without waiting for it.
                    using (semaphoreCancellationTokenSource = new CancellationTokenSource())
                    {
                        //this makes an empty Task that is triggered to complete on Cancelattion Request,
                        //this prevents WhenAny from blocking later in the code
                        var completionSource = new TaskCompletionSource<object>();

                        semaphoreCancellationTokenSource.Token.Register(() =>
                        {
                            completionSource.TrySetCanceled();
                            // Marks the pass as abandoned for anything waiting in SafeWait.
                            continueAfterSafeWait = false;
                        });

                        //WhenAny waits for either task to finish, and gets rid of the others
                        await Task.WhenAny(aTask.Invoke(), completionSource.Task);
                    }

                    UiLogger.Log("Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " has completed", true);
                }
                finally
                {
                    //return out of semaphoreMain
                    semaphoreMain.Release();

                    UiLogger.Log("semaphore main released", true);
                }
                //all done
            }
            else
            {
                // The reject gate is released here too, otherwise every later connection would
                // block at the first WaitAsync.
                UiLogger.Log("ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " being rejected for processing", true);
                //else we just reject this task and try to enter again after it is successful
                semaphoreRejectTasksUntilComplete.Release();
            }


        }

        /// <summary>
        /// Subscribes to connection changes before connecting, so the "Connected" transition that
        /// starts DoIt is not missed.
        /// </summary>
        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            if (!bleDevice.Gatt.IsConnected && !Connecting)
            {
                bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
                await bleDevice.Gatt.ConnectAsync();
            }
        }

        /// <summary>
        /// Maps connection-state strings to actions: "Connected" starts a serialised pass,
        /// "Connecting" sets the in-progress flag, and "Disconnected" cancels the current pass and
        /// resets state.
        /// </summary>
        private void BleDevice_ConnectionChanged(object sender, EventArgs e)
        {
            BluetoothDevice bleDevice = null;
            var args = (e as BluetoothDevice.ConnectionChangedEventArgs);
            switch (args.NewState)
            {
                case "Connected":
                    bleDevice = sender as BluetoothDevice;
                    // Not awaited: the event handler returns at once and the pass runs on its own,
                    // gated by the semaphores.
                    SemaphoreRejectTasksUntilMainCompleteHandler(() => DoIt(bleDevice));
                    break;
                case "Connecting":
                    Connecting = true;
                    break;
                case "Disconnecting":
                    break;

                case "Disconnected":
                    try
                    {
                        // The source may already be disposed by the using block of a finished
                        // pass, and Cancel then throws ObjectDisposedException, which the empty
                        // catch absorbs so the disconnect clean-up in finally still runs.
                        semaphoreCancellationTokenSource?.Cancel();
                    }
                    catch (Exception)
                    { }
                    finally
                    {
                        PerformAdditionalDisconnectTasks(args.BLEDeviceId);
                    }
                    break;

            }
        }

        /// <summary>
        /// Order matters: the serial number is read first so later records and the status line
        /// carry it, then the clock is set, and measurements are requested only during normal use,
        /// not while pairing or assigning.
        /// </summary>
        private async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                await AssociateSerialNumber(bleDevice);
                await SetDateTime(bleDevice);
                if (!isAssigning && !isPairing)
                    await GetBP(bleDevice);
            }
        }

        public string deviceSerialNumber { get; internal set; }

        /// <summary>
        /// Reads the standard Device Information service (0x180A) Serial Number String
        /// characteristic (0x2A25) as UTF-8 text. Failures are reported and logged but not
        /// rethrown, so DoIt still goes on to set the time.
        /// </summary>
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                var readService = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                var readCharacteristic = await readService.GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
                var readBytes = await readCharacteristic.ReadValueAsync();
                deviceSerialNumber = Encoding.UTF8.GetString(readBytes, 0, readBytes.Length);

                // Records one paired entry per device type; if one already exists, nothing is
                // added.
                if (!BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                {
                    var newBLEPairedItem = new BLEPairedDevice();
                    newBLEPairedItem.bleDeviceType = bleDeviceType;
                    newBLEPairedItem.DeviceType = "Blood Pressure";
                    BLEPairedDeviceStore.SaveChanges(newBLEPairedItem);
                    BLEPairedDeviceStore.GetAll();
                }

                viewPage.ChangeStatus(Strings.Connected.Value + ": " + deviceSerialNumber, false);

                UiLogger.Log("device serial number: " + deviceSerialNumber, true);
            }
            catch (Exception E)
            {
                VSAppCenter.TrackError(E, new Dictionary<string, string>());

                UiLogger.Log("device serial number: error " + E.Message, true);
            }
        }

        public bool isAssigning { get; set; } = false;
        /// <summary>
        /// Sets the assigning flag so the next connection stops after the serial number and time,
        /// then starts listening without awaiting it.
        /// </summary>
        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            isAssigning = true;
            StartListening();
        }

        /// <summary>
        /// Resets per-connection state so the next connection connects again and resubscribes to
        /// measurements. The Disconnected status is shown first, then replaced by either a pairing
        /// result or a return to searching.
        /// </summary>
        private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
        {
            didit = false;
            Connecting = false;
            viewPage.ChangeStatus(Strings.Disconnected, false);

            // In pairing mode a disconnect completes pairing, saving the paired entry if the
            // connect pass did not already do so.
            if (isPairing)
            {
                if (!BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                {
                    var newBLEPairedItem = new BLEPairedDevice();
                    newBLEPairedItem.bleDeviceType = bleDeviceType;
                    newBLEPairedItem.DeviceType = "Blood Pressure";
                    BLEPairedDeviceStore.SaveChanges(newBLEPairedItem);
                }

                viewPage.ChangeStatus(Strings.PairSuccess, false);
            }
            else
                viewPage.ChangeStatus(Strings.Searching, true);
        }

        /// <summary>
        /// Writes the phone's local time to the standard Current Time service (0x1805)
        /// characteristic 0x2A2B. Exceptions are not caught here, so a failure ends DoIt before
        /// GetBP.
        /// </summary>
        private async Task SetDateTime(BluetoothDevice device)
        {
            Guid CurrentTimeService = new Guid("00001805-0000-1000-8000-00805f9b34fb"); //UUID 0x1805
            Guid TimeCharacteristic = new Guid("00002a2b-0000-1000-8000-00805f9b34fb");

            var CurrentTimeService_service = await device.Gatt.GetPrimaryServiceAsync(CurrentTimeService);
            var CurrentTimeService_characteristic = await CurrentTimeService_service.GetCharacteristicAsync(TimeCharacteristic);
            byte[] d = EncodeDateTime(DateTime.Now);

            await CurrentTimeService_characteristic.WriteValueWithResponseAsync(d);
        }

        /// <summary>
        /// Builds the 10-byte Current Time value. Bytes 0–1 hold the year low byte first, on a
        /// little-endian host, and bytes 2–6 hold month, day, hour, minute and second; for example,
        /// 15 March at 14:05:09 gives bytes 2–6 of 3, 15, 14, 5, 9. Bytes 7–9 stay zero, and byte 7
        /// is the day-of-week field, where zero means unknown.
        /// </summary>
        private byte[] EncodeDateTime(DateTime dt)
        {
            byte[] data = new byte[10];
            byte[] year = new byte[4];

            year = BitConverter.GetBytes(dt.Year);
            data[0] = year[0];
            data[1] = year[1];
            data[2] = (byte)dt.Month;
            data[3] = (byte)dt.Day;
            data[4] = (byte)dt.Hour;
            data[5] = (byte)dt.Minute;
            data[6] = (byte)dt.Second;
            data[7] = 0;

            return data;
        }

        /// <summary>
        /// Looks up the standard Blood Pressure service (0x1810) and its Measurement characteristic
        /// (0x2A35), attaches the value handler once per connection, then enables notifications so
        /// the cuff pushes readings.
        /// </summary>
        private async Task GetBP(BluetoothDevice device)
        {
            UiLogger.Log("GetBP", true);

            Guid BloodPressureService = new Guid("00001810-0000-1000-8000-00805f9b34fb"); //UUID 0x1810
            Guid BloodPressureMeasurementCharacteristic = new Guid("00002a35-0000-1000-8000-00805f9b34fb");

            var service = await device.Gatt.GetPrimaryServiceAsync(BloodPressureService);
            var characteristic = await service.GetCharacteristicAsync(BloodPressureMeasurementCharacteristic);

            if (!didit)
            {
                UiLogger.Log("setting CharacteristicValueChanged", true);
                characteristic.CharacteristicValueChanged += CharacteristicValueChanged;
                didit = true;
            }

            // Enabled on every pass, even when the handler was already attached.
            await characteristic.StartNotificationsAsync();
            UiLogger.Log("StartedNotificationsAsync", true);
        }

        /// <summary>
        /// Expects at least 7 bytes: a two-byte year, low byte first, then month, day, hour, minute
        /// and second. A zero or out-of-range field makes the DateTime constructor throw
        /// ArgumentOutOfRangeException, which DecodeBP catches.
        /// </summary>
        private DateTime DecodeDateTime(byte[] data)
        {
            byte[] temp = new byte[4] { data[0], data[1], 0, 0 };
            int year = BitConverter.ToInt32(temp, 0);
            int month = data[2];
            int day = data[3];
            int hour = data[4];
            int minute = data[5];
            int seconds = data[6];
            DateTime dt = new DateTime(year, month, day, hour, minute, seconds);
            return dt;
        }

        /// <summary>
        /// One decoded reading, copied into the view's data record by CharacteristicValueChanged.
        /// </summary>
        public class BP
        {
            public DateTime CapturedDateTime { get; set; }
            public int Systolic { get; set; }
            public int Diastolic { get; set; }
            public int PulseRate { get; set; }
            public int UserId { get; set; }
            public string SerialNumber { get; set; }
            public int PatientID { get; set; }
        }

        //Now read the measurement result:
        //https://www.bluetooth.com/specifications/specs/characteristic-viewer-2/
        //www.bluetooth.com/xml-viewer/?src=https://www.bluetooth.com/wp-content/uploads/Sitecore-Media-Library/Gatt/Xml/Characteristics/org.bluetooth.characteristic.blood_pressure_measurement.xml
        private BP DecodeBP(byte[] data)
        {
            UiLogger.Log("Decoding BP data", true);
            var d = data;
            // Index 16 is the last byte read, so fewer than 17 bytes would go out of range; such
            // packets are logged and dropped.
            if (d == null || d.Length < 17)
            {
                UiLogger.Log("BP data too short: " + (d == null ? 0 : d.Length), true);
                return null;
            }
            byte[] convert;
            //systolic = [d[1], d[2]];
            convert = new byte[4] { d[1], d[2], 0x00, 0x00 };
            // Two bytes padded to four and read as an Int32, low byte first on a little-endian
            // host; d[1] = 0x78 and d[2] = 0x00 gives 120.
            var systolic = BitConverter.ToInt32(convert, 0);

            //diastolic = [d[3], d[4]]
            convert = new byte[4] { d[3], d[4], 0x00, 0x00 };
            var diastolic = BitConverter.ToInt32(convert, 0);

            //timestamp = [d[7], d[8], d[9], d[10], d[11], d[12], d[13]]
            var timestamp = new byte[7] { d[7], d[8], d[9], d[10], d[11], d[12], d[13] };
            // A packet with an impossible date is dropped rather than stored with a wrong capture
            // time.
            DateTime capturedDateTime;
            try
            {
                capturedDateTime = DecodeDateTime(timestamp);
            }
            catch (ArgumentOutOfRangeException)
            {
                UiLogger.Log("BP data has an invalid timestamp", true);
                return null;
            }

            //pulse_rate = [d[14], d[15]]
            convert = new byte[4] { d[14], d[15], 0x00, 0x00 };
            // Read the same way as systolic; d[14] = 0x48 and d[15] = 0x00 gives 72.
            var pulseRate = BitConverter.ToInt32(convert, 0);

            //UserID = [d[16]]
            convert = new byte[4] { d[16], 0x00, 0x00, 0x00 };
            // A single byte, so the result is always between 0 and 255.
            var userId = BitConverter.ToInt32(convert, 0);


            BP bp = new BP();
            bp.CapturedDateTime = capturedDateTime;
            bp.Systolic = systolic;
            bp.Diastolic = diastolic;
            bp.PulseRate = pulseRate;
            bp.UserId = userId;
            // Taken from the last serial number read on connect; if that read failed, it is
            // whatever value the property already held.
            bp.SerialNumber = deviceSerialNumber;
            bp.PatientID = PatientID;

            UiLogger.Log("Done Decoding weight data", true);

            return bp;
        }

        /// <summary>
        /// Runs once for each measurement notification. Invalid packets are ignored, and each valid
        /// reading is added to the view as live data, flag false, with its capture time formatted
        /// for display.
        /// </summary>
        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            Console.WriteLine("Recieving BraviFen51_1490 Reponse");
            var bp = DecodeBP(e.Value);
            if (bp == null)
                return;

            Console.WriteLine(bp.Systolic + "/" + bp.Diastolic + " " + bp.PulseRate + " " + bp.CapturedDateTime);
            deviceView.AddCapturedViewData(
                new DeviceView.ViewData()
                {
                    Systolic = bp.Systolic,
                    Diastolic = bp.Diastolic,
                    UserId = bp.UserId,
                    PulseRate = bp.PulseRate,
                    CaptureDateTime = bp.CapturedDateTime.ToString(MainPageOriginal.DateTimeDisplayFormat),
                    SerialNumber = bp.SerialNumber,
                    PatientID = bp.PatientID
                }, false);

            Console.WriteLine("Reponse BraviFen51_1490 Parsed");
            UiLogger.Log("Recieved Reponse: " + bp.Systolic + "/" + bp.Diastolic + " " + bp.PulseRate + " " + bp.CapturedDateTime, true);
        }

        /// <summary>
        /// Sets the pairing flag so the next connection only reads the serial number and sets the
        /// time, and a disconnect reports success; listening starts without being awaited.
        /// </summary>
        public override async Task StartPairing()
        {
            isPairing = true;
            StartListening();
        }

    }
}
