/*
 * Drives one model of Bluetooth LE weight scale and turns its readings into rows on a DeviceView.
 * StartListening registers the device with Listener, and ConnectBLE hooks connection events before
 * opening GATT. On "Connected", DoIt runs through a static gate that lets only one such run
 * proceed at a time. DoIt reads the serial number and writes the current clock to the scale.
 * Unless pairing or assigning, it then subscribes to weight notifications, which
 * CharacteristicValueChanged decodes and adds to the view. On "Disconnected", the gate's token is
 * cancelled and status and pairing records are updated.
 */
using InTheHand.Bluetooth;
using RALNEVEX.BLEDevices;
using static RALNEVEX.Dal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using RALNEVEX;
using RALNEVEX.DataModels.Models;
using SYRETIX;

namespace RALNEVEX.BLEDevices.BraviFen51_102
{
   public class Device : BLEDevice
   {
        private DeviceView deviceView;
        /// <summary>
        /// Token of the gated run currently in progress; the Disconnected branch cancels it to end
        /// the gate's wait early.
        /// </summary>
        private CancellationTokenSource semaphoreCancellationTokenSource;
        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }
        private string bleDeviceType = "BraviFen51_102";
        /// <summary>
        /// Static and shared by every Device instance; the cancellation callback sets it false, and
        /// SafeWait returns it.
        /// </summary>
        static bool continueAfterSafeWait = true;
        /// <summary>
        /// Starts at zero with a maximum of one, so a WaitAsync on it blocks until a Release
        /// happens.
        /// </summary>
        static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
        /// <summary>
        /// The gate itself: only one DoIt run may hold it at a time, across all instances because
        /// it is static.
        /// </summary>
        static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the check of semaphoreMain.CurrentCount and the entry that follows, so two
        /// callers cannot both see a count of one.
        /// </summary>
        static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);
        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.deviceView = deviceView;
        }
        public override List<string> SupportedPrefixes()
        {
            return new List<string> { "51-102" }; // These are supported BLE device name prefixes
        }
        /// <summary>
        /// Reloads readings still waiting for upload from BraviFen51_102Store into the view,
        /// passing true as the second argument; live readings in CharacteristicValueChanged pass
        /// false.
        /// </summary>
        public async Task LoadStore()
        {
            var toadd = BraviFen51_102Store.GetAllPendingUploads();
            foreach (var item in toadd)
            {
                deviceView.AddCapturedViewData(new DeviceView.ViewData { CaptureDateTime = item.CaptureDateTime, Weight=item.Weight, isLBS=item.isLBS,SerialNumber=item.SerialNumber,PatientID=item.PatientID }, true);
            }
        }
        public override async Task<bool> IsAnyPaired()
        {
            return BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType); // in this case this device type should exist in BLEPairedDeviceStore
        }
        /// <summary>
        /// Polls adapter availability every 500 ms, showing CheckingBluetooth, until it reports
        /// available. Only then does it switch to Searching and hand this device to Listener.
        /// </summary>
        public async override Task StartListening()
        {
            bool Available = false;
            while (!Available)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                Available = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }
            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            Listener.TryAddDevice(this);
        }
        public void StopListening()
        {
        }

        /// <summary>
        /// Blocks until semaphoreSafeWait is released, then reports whether the current gated run
        /// was cancelled (false) or not (true).
        /// </summary>
        async Task<bool> SafeWait()
        {
            await semaphoreSafeWait.WaitAsync(); // should allways equal zero
            return continueAfterSafeWait;
        }
        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            UiLogger.Log("connecting " + bleDevice.Name.ToLower());
            // The handler is attached before ConnectAsync, so the "Connected" state change that
            // starts DoIt is not missed.
            bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
            await bleDevice.Gatt.ConnectAsync();
        }
        private void BleDevice_ConnectionChanged(object sender, EventArgs e)
        {
            var args = e as BluetoothDevice.ConnectionChangedEventArgs;
            switch (args.NewState)
            {
                case "Connected":
                    var bleDevice = sender as BluetoothDevice;
                    // The handler is not awaited; the event returns at once while the gated DoIt
                    // run continues on its own.
                    SemaphoreRejectTasksUntilMainCompleteHandler(() => DoIt(bleDevice));
                    break;
                case "Connecting":
                    Connecting = true;
                    break;
                case "Disconnected":
                    // If the gated run has already finished, its token source has been disposed by
                    // the using block, and Cancel can throw. The catch absorbs that, and finally
                    // still runs the disconnect bookkeeping.
                    try
                    {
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
        /// Order matters: the serial number is read first so decoded weights can carry it, and the
        /// clock is set before notifications start. In pairing or assigning mode the connection
        /// stops after the clock write and no weights are collected.
        /// </summary>
        async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                await AssociateSerialNumber(bleDevice);
                await SetDateTime(bleDevice);
                if (!isAssigning && !isPairing)
                {
                    await GetWeight(bleDevice);
                }
            }
        }
        /// <summary>
        /// Runs aTask only if no other gated run is active; a call that finds the gate busy is
        /// dropped, not queued. For example, a second "Connected" event arriving while DoIt still
        /// runs logs a rejection and returns.
        /// </summary>
        async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
        {
            UiLogger.Log("Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " is requesting");
            await semaphoreRejectTasksUntilComplete.WaitAsync();

            if (semaphoreMain.CurrentCount != 0)
            {
                try
                {
                    UiLogger.Log("Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " is trying to enter");
                    await semaphoreMain.WaitAsync();
                    // Released only after semaphoreMain is held, so the next caller's CurrentCount
                    // check already sees zero.
                    semaphoreRejectTasksUntilComplete.Release();
                    continueAfterSafeWait = true;

                    UiLogger.Log("Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " has entered");
                    using (semaphoreCancellationTokenSource = new CancellationTokenSource())
                    {
                        var completionSource = new TaskCompletionSource<object>();
                        // Cancellation completes completionSource and flags continueAfterSafeWait
                        // false. WhenAny then returns, and the finally block frees the gate even
                        // if aTask is still running, since aTask is not given the token.
                        semaphoreCancellationTokenSource.Token.Register(() =>
                        {
                            completionSource.TrySetCanceled();
                            continueAfterSafeWait = false;

                        });
                        await Task.WhenAny(aTask(), completionSource.Task);
                    }
                    UiLogger.Log("Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " has completed");
                    return;
                }
                finally
                {
                    semaphoreMain.Release();
                    UiLogger.Log("semaphore main released");
                }
            }
            else
            {
                UiLogger.Log("ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " being rejected for processing");
                semaphoreRejectTasksUntilComplete.Release();
            }
        }
        private bool didit;
        private bool Connecting;


        public string deviceSerialNumber { get; internal set; }

        /// <summary>
        /// Reads the Device Information service's serial number string as UTF-8. The first
        /// successful read also stores a "Weight Scale" record for this device type if none exists.
        /// Any failure is tracked and logged rather than thrown, so DoIt carries on with
        /// SetDateTime, and deviceSerialNumber keeps whatever value it had before.
        /// </summary>
        async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try {
                var service = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                var characteristic = await service.GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
                byte[] value = await characteristic.ReadValueAsync();
                deviceSerialNumber = Encoding.UTF8.GetString(value, 0, value.Length);
                if (!BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                 {
                    var saveme = new BLEPairedDevice()
                    {
                        bleDeviceType = bleDeviceType,
                        DeviceType = "Weight Scale"
                    };
                    BLEPairedDeviceStore.SaveChanges(saveme);
                }
                viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + deviceSerialNumber, false);
                UiLogger.Log("device serial number: " + deviceSerialNumber);
            }
            catch(Exception ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string> {});
                UiLogger.Log("device serial number: error " + ex.Message);
            }
        }
        public bool isAssigning { get; set; }
        /// <summary>
        /// Sets the flag that makes DoIt skip GetWeight, then starts listening without awaiting it.
        /// </summary>
        public async override Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            isAssigning = true;
            StartListening();
        }
        public bool isPairing;
        public async override Task StartPairing()
        {
            isPairing = true;
            StartListening();
        }

        /// <summary>
        /// The handler is attached before StartNotificationsAsync so the first notification after
        /// enabling is delivered to it.
        /// </summary>
        async Task GetWeight(BluetoothDevice device)
        {
            UiLogger.Log("GetWeight");
            Guid WeightService = new Guid("0000181D-0000-1000-8000-00805f9b34fb");
            Guid WeightCharacteristic = new Guid("00002A9D-0000-1000-8000-00805f9b34fb");
            var service = await device.Gatt.GetPrimaryServiceAsync(WeightService);
            GattCharacteristic characteristic = await service.GetCharacteristicAsync(WeightCharacteristic);
            UiLogger.Log("setting CharacteristicValueChanged");
            characteristic.CharacteristicValueChanged += CharacteristicValueChanged;
            didit = true;
            await characteristic.StartNotificationsAsync();
            UiLogger.Log("StartedNotificationsAsync");
        }
        async Task SetDateTime(BluetoothDevice device)
        {
            Guid TimeService = new Guid("00001805-0000-1000-8000-00805f9b34fb");
            Guid TimeCharacteristic = new Guid("00002a2b-0000-1000-8000-00805f9b34fb");
            var service = await device.Gatt.GetPrimaryServiceAsync(TimeService);
            var characteristic = await service.GetCharacteristicAsync(TimeCharacteristic);
            // DateTime.Now is local time, so the scale's clock is set to the phone's local time
            // zone.
            await characteristic.WriteValueWithResponseAsync(EncodeDateTime(DateTime.Now));
        }
        public class WeightMeasurment
        {
            public DateTime CapturedDateTime { get; set; }

            public double Weight { get; set; }

            public bool isLBS { get; set; }
            
            public string SerialNumber { get; set; }
            
            public int PatientID { get; set; }

        }

        /// <summary>
        /// Expects at least 10 bytes: byte 0 is flags, bytes 1–2 are the weight, and bytes 3–9 are
        /// the timestamp. Shorter or null input, or an impossible date, yields null, which the
        /// caller drops.
        /// </summary>
        WeightMeasurment DecodeWeight(byte[] data)
        {
            UiLogger.Log("Decoding weight data");
            if (data == null || data.Length < 10)
            {
                UiLogger.Log("Weight data too short: " + (data == null ? 0 : data.Length).ToString());
                return null;
            }
            byte[] mass_byte = new byte[1];//lb or KG int
            byte[] weight_byte = new byte[4]; // 2 byte weight
            byte[] DateTime_byte = new byte[7]; //datetime

            for (int i = 0; i < 1; i++)
                mass_byte[i] = data[i];//flags byte

            // The two weight bytes are padded with zeros to four, so ToInt32 reads them as an
            // unsigned 16-bit value that is never negative.
            for (int i = 0; i < 4; i++)
                if (i < 2) { weight_byte[i] = data[i + 1]; }
                else { weight_byte[i] = 0x00; }
            for (int i = 0; i < 7; i++)
                DateTime_byte[i] = data[i + 3];

            if (!IsValidDateTime(DateTime_byte))
            {
                UiLogger.Log("Weight data has an invalid date");
                return null;
            }

            BitArray b1 = new BitArray(mass_byte);
            // Weight is in hundredths. For example, bytes 0x10 0x27 give 0x2710 = 10000, so the
            // weight is 100.00 (on a little-endian host).
            double weight1 = (BitConverter.ToInt32(weight_byte)) * 0.01;
            DateTime tempdatetime = DecodeDateTime(DateTime_byte);
            WeightMeasurment wm = new WeightMeasurment();
            wm.CapturedDateTime = tempdatetime;
            wm.Weight = weight1;
            // Index 0 of a BitArray is the least significant bit of the flags byte; when set, the
            // weight is in pounds.
            wm.isLBS = b1[0];
            wm.SerialNumber = deviceSerialNumber;
            wm.PatientID = PatientID;
            UiLogger.Log("Done Decoding weight data");
            return wm;

        }

        /// <summary>
        /// Same layout as IsValidDateTime checks: year little-endian in two bytes, then month, day,
        /// hour, minute, second. The DateTime constructor would throw on bad values, so this is
        /// called only after validation.
        /// </summary>
        DateTime DecodeDateTime(byte[] data)
        {
            int nYear = BitConverter.ToInt32(new byte[4] { data[0], data[1], 0, 0 });
            int nMonth = data[2];
            int nDay = data[3];
            int nHour = data[4];
            int nMin = data[5];
            int nSec = data[6];
            return new DateTime(nYear, nMonth, nDay, nHour, nMin, nSec);
        }
        /// <summary>
        /// Mirrors the DateTime constructor's range rules so DecodeDateTime cannot throw. For
        /// example, day 31 with month 4 fails because DaysInMonth returns 30.
        /// </summary>
        private static bool IsValidDateTime(byte[] data)
        {
            int nYear = BitConverter.ToInt32(new byte[4] { data[0], data[1], 0, 0 });
            int nMonth = data[2];
            if (nYear < 1 || nYear > 9999 || nMonth < 1 || nMonth > 12)
                return false;
            int nDay = data[3];
            return nDay >= 1 && nDay <= DateTime.DaysInMonth(nYear, nMonth)
                && data[4] < 24 && data[5] < 60 && data[6] < 60;
        }
        /// <summary>
        /// Produces the 10-byte layout written to the time characteristic. Bytes 0–1 are the low
        /// two bytes of the year on a little-endian host, bytes 2–6 are month through second, and
        /// bytes 7–9 are zero; bytes 8 and 9 are zero because new arrays start zeroed.
        /// </summary>
        private byte[] EncodeDateTime(DateTime dt)
        {
            byte[] DateTime_byte = new byte[10];
            byte[] temp1 = new byte[4];

            temp1 = BitConverter.GetBytes(dt.Year);

            DateTime_byte[0] = temp1[0];
            DateTime_byte[1] = temp1[1];
            DateTime_byte[2] = (byte)dt.Month;
            DateTime_byte[3] = (byte)dt.Day;
            DateTime_byte[4] = (byte)dt.Hour;
            DateTime_byte[5] = (byte)dt.Minute;
            DateTime_byte[6] = (byte)dt.Second;
            DateTime_byte[7] = 0;

            return DateTime_byte;
        }
        /// <summary>
        /// Runs once per notification. A packet that fails to decode is ignored without any status
        /// change.
        /// </summary>
        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            Console.WriteLine("Recieving BraviFen51_102 Reponse");
            WeightMeasurment wm = DecodeWeight(e.Value);
            if (wm == null)
            {
                return;
            }
            // The capture time is stored as text formatted with
            // MainPageOriginal.DateTimeDisplayFormat, not as a DateTime.
            deviceView.AddCapturedViewData(new DeviceView.ViewData { Weight = wm.Weight, isLBS = wm.isLBS, CaptureDateTime = wm.CapturedDateTime.ToString(MainPageOriginal.DateTimeDisplayFormat), SerialNumber = wm.SerialNumber, PatientID = wm.PatientID }, false);
            Console.WriteLine("Reponse BraviFen51_102 Parsed");
            UiLogger.Log("Recieved Reponse: " + wm.Weight.ToString() + " " + wm.CapturedDateTime.ToString());
        }

        /// <summary>
        /// Runs after every disconnect, called without being awaited. In pairing mode it makes sure
        /// the device-type record exists before reporting PairSuccess, so pairing succeeds even if
        /// the serial read failed. Otherwise the status returns to Searching.
        /// </summary>
        private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
        {
            didit = false;
            Connecting = false;
            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);
            if (isPairing)
            {
                if (BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType)) { }
                else
                {
                    var saveme = new BLEPairedDevice()
                    {
                        bleDeviceType = bleDeviceType,
                        DeviceType = "Weight Scale"
                    };
                    BLEPairedDeviceStore.SaveChanges(saveme);
                }
                viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
            }

            else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            }
            UiLogger.Log("Performed Additional Disconnect Tasks");
        }
    }
}
