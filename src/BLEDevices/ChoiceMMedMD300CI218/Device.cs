/*
 * Drives a Bluetooth LE pulse oximeter that lists md300 as its supported prefix. StartListening
 * waits for Bluetooth, then hands the device to Listener. ConnectBLE hooks connection events and
 * opens GATT. On connection, DoIt reads the serial number and writes the current time. Unless
 * pairing or assigning, it then subscribes to measurement notifications and writes a request to
 * the control characteristic. Each notification is decoded into a SpotSPo2 and added to the
 * DeviceView, and LoadStore replays stored pending readings into the same view. A disconnect
 * cancels any semaphore-guarded task, resets the connection flags and updates the status,
 * recording a paired device when pairing.
 */
using InTheHand.Bluetooth;
using static RALNEVEX.Dal;
using RALNEVEX.DataModels.Models;
using SYRETIX;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace RALNEVEX.BLEDevices.ChoiceMMedMD300CI218;

[ExcludeFromCodeCoverage]
public class Device : BLEDevice
{
    private DeviceView deviceView;

    /// <summary>
    /// Static, so shared by every Device instance. It is set true when a guarded task starts and
    /// false when that task's token is cancelled, and SafeWait returns it.
    /// </summary>
    private static bool continueAfterSafeWait = true;
    /// <summary>
    /// Starts with no permits and a maximum of one, so SafeWait blocks until something calls
    /// Release.
    /// </summary>
    private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
    /// <summary>
    /// Held while one guarded task runs. A count of zero tells the handler to drop a new task
    /// rather than queue it.
    /// </summary>
    private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Gate that makes checking semaphoreMain and taking it one step, so two callers cannot both
    /// see it free.
    /// </summary>
    private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Replaced for each guarded task and disposed when it ends. The Disconnected handler cancels
    /// whichever instance this field currently references.
    /// </summary>
    private CancellationTokenSource? semaphoreCancellationTokenSource;
    bool Connecting = false;
    public bool isPairing = false;

    public override string BLEDeviceType()
    {
        return bleDeviceType;
    }
    /// <summary>
    /// Returned by BLEDeviceType and also used as the key for paired-device lookups and new paired
    /// records.
    /// </summary>
    string bleDeviceType = "ChoiceMMedMD300CI218";


    public Device(DeviceView deviceView) : base(deviceView)
    {
        this.deviceView = deviceView;
    }

    /// <summary>
    /// Set true once measurement notifications are subscribed, and reset on disconnect.
    /// </summary>
    bool didit = false;

    public override List<string> SupportedPrefixes()
    {
        return new List<string> { "md300" };
    }
    /// <summary>
    /// Pending readings are added with the second argument true, while live readings from
    /// CharacteristicValueChanged pass false.
    /// </summary>
    public async Task LoadStore()
    {
        var storedReadings = ChoiceMMedMD300CI218Store.GetAllPendingUploads();
        foreach (var reading in storedReadings)
        {
            deviceView.AddCapturedViewData(
            new DeviceView.ViewData
            {
                CaptureDateTime = reading.CaptureDateTime,
                SPo2 = reading.SPo2,
                Pulse = reading.Pulse,
                SerialNumber = reading.SerialNumber,
                PatientID = reading.PatientID,

            }, true);
        }
    }
    /// <summary>
    /// True once any paired record of this device type exists, whatever its serial number.
    /// </summary>
    public override async Task<bool> IsAnyPaired()
    {
        return BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
    }

    public override async Task StartListening()
    {

        bool availability = false;
        // Polls every 500 ms with no limit until Bluetooth reports available, re-showing the
        // blinking status each round.
        while (!availability)
        {
            viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
            availability = await Bluetooth.GetAvailabilityAsync();
            await Task.Delay(500);
        }
        viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
        Listener.TryAddDevice(this);
    }

    public void StopListening()
    {
    }

    private async Task<bool> SafeWait()
    {
        // Blocks until released, then reports whether the guarded task was cancelled in the
        // meantime.
        await semaphoreSafeWait.WaitAsync();
        return continueAfterSafeWait;
    }







    //Semaphore
    private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
    {
        // Taking the gate first means the count check and the acquisition of semaphoreMain cannot
        // interleave with another caller.
        await semaphoreRejectTasksUntilComplete.WaitAsync();

        // A busy main semaphore means a guarded task is running, so this aTask is discarded
        // without running.
        if (semaphoreMain.CurrentCount == 0)
        {
            semaphoreRejectTasksUntilComplete.Release();
        }
        else
        {
            try
            {
                await semaphoreMain.WaitAsync();
                // The gate is released only after main is held, so later callers see a count of
                // zero and drop out.
                semaphoreRejectTasksUntilComplete.Release();
                continueAfterSafeWait = true;
                using (semaphoreCancellationTokenSource = new CancellationTokenSource())
                {
                    var completionSource = new TaskCompletionSource<object>();
                    // A disconnect cancels the token, which completes the other task in WhenAny
                    // and sets continueAfterSafeWait false. The wait therefore ends even if aTask
                    // never finishes.
                    semaphoreCancellationTokenSource.Token.Register(() =>
                    {
                        completionSource.TrySetCanceled();
                        continueAfterSafeWait = false;
                    });

                    // If cancellation wins, only the wait stops; aTask keeps running, and the
                    // finally block releases semaphoreMain either way.
                    await Task.WhenAny(aTask(), completionSource.Task);
                }
            }
            finally
            {
                semaphoreMain.Release();
            }
        }
    }


    public override async Task ConnectBLE(BluetoothDevice bleDevice)
    {
        UiLogger.Log("connecting " + bleDevice.Name.ToLower());

        // Subscribed before connecting so the Connected state change is not missed.
        bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;

        await bleDevice.Gatt.ConnectAsync();
    }

    private void BleDevice_ConnectionChanged(object? sender, EventArgs e)
    {
        BluetoothDevice device = null;
        var ce = e as BluetoothDevice.ConnectionChangedEventArgs;
        switch (ce.NewState)
        {
            case "Connected":
                device = sender as BluetoothDevice;
                // DoIt is started without awaiting, so this handler returns while the GATT work
                // continues.
                DoIt(device);
                break;
            case "Connecting":
                Connecting = true;
                break;
            case "Disconnected":
                try
                {
                    // The source may already be disposed by the using block in the semaphore
                    // handler, so Cancel can throw ObjectDisposedException. Any exception is
                    // swallowed so the cleanup in finally still runs.
                    semaphoreCancellationTokenSource?.Cancel();
                }
                catch (Exception)
                {
                }
                finally
                {
                    PerformAdditionalDisconnectTasks(ce.BLEDeviceId, sender);
                }
                break;
            case "Disconnecting":
                break;
        }
    }

    private async Task DoIt(BluetoothDevice bleDevice)
    {
        if (bleDevice.Gatt.IsConnected)
        {
            // The serial number is read first because DecodeSPo2 stamps each reading with
            // deviceSerialNumber, and the clock is set before readings are requested. When pairing
            // or assigning, only these two steps run.
            await AssociateSerialNumber(bleDevice);
            await SetDateTime(bleDevice);
            if (!isAssigning && !isPairing)
                await GetSpotSPo2(bleDevice);
        }
    }

    public string deviceSerialNumber { get; internal set; }
    private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
    {
        try
        {
            // Standard Device Information service and its serial number characteristic.
            var DeviceInformationService = await bleDevice.Gatt.GetPrimaryServiceAsync(Guid.Parse("0000180A-0000-1000-8000-00805F9B34FB"));
            var SerialNumberChar = await DeviceInformationService.GetCharacteristicAsync(Guid.Parse("00002A25-0000-1000-8000-00805F9B34FB"));
            byte[] data = await SerialNumberChar.ReadValueAsync();
            deviceSerialNumber = Encoding.UTF8.GetString(data, 0, data.Length);
            // One record is kept per device type, not per serial number.
            if (!BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
            {
                BLEPairedDevice bd = new BLEPairedDevice()
                {
                    bleDeviceType = bleDeviceType,
                    DeviceType = "Pulse Oximeter"
                };
                BLEPairedDeviceStore.SaveChanges(bd);
            }
            viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + deviceSerialNumber, shouldBlink: false);
            UiLogger.Log("device serial number: " + deviceSerialNumber);
        }
        catch (Exception e)
        {
            // A failure is reported with empty properties and logged. deviceSerialNumber keeps its
            // earlier value, and DoIt still goes on to SetDateTime.
            VSAppCenter.TrackError(e, new Dictionary<string, string>());
            UiLogger.Log("device serial number: error " + e.Message);
        }
    }
    public bool isAssigning { get; set; } = false;
    public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
    {
        // Set before listening so that DoIt, on connect, skips requesting readings.
        isAssigning = true;
        StartListening();
    }

    private async Task PerformAdditionalDisconnectTasks(string bleDeviceId, object sender)
    {
        // Flags are reset so the next connection starts from a clean state.
        didit = false;
        Connecting = false;
        viewPage.ChangeStatus(StatusHandler.Strings.Disconnected);
        // In pairing mode, success is shown at disconnect, after a paired record is saved if none
        // exists yet.
        if (isPairing)
        {
            if (!BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
            {
                BLEPairedDevice bd = new BLEPairedDevice()
                {
                    bleDeviceType = bleDeviceType,
                    DeviceType = "Pulse Oximeter"
                };
                BLEPairedDeviceStore.SaveChanges(bd);
            }

            viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess);
        }
        else
        {
            viewPage.ChangeStatus(StatusHandler.Strings.Searching, shouldBlink: true);
        }
        UiLogger.Log("Performed Additional Disconnect Tasks");
    }

    private DateTime DecodeDateTime(byte[] data)
    {
        // The two year bytes are padded to four for BitConverter, which uses machine byte order.
        // On little-endian hardware, 0xE8, 0x07 gives 2024. An invalid field, such as month 0,
        // makes the DateTime constructor throw ArgumentOutOfRangeException, which
        // CharacteristicValueChanged catches.
        int year = BitConverter.ToInt32(new byte[] { data[0], data[1], 0, 0 }, 0);
        int month = data[2];
        int day = data[3];
        int hour = data[4];
        int Minute = data[5];
        int Second = data[6];
        return new DateTime(year, month, day, hour, Minute, Second);
    }

    byte[] EncodeDateTime(DateTime dt)
    {

        // Layout is year low, year high, month, day, hour, minute, second, then three zero bytes.
        // For example, 2024-03-05 14:30:00 encodes as E8 07 03 05 0E 1E 00 00 00 00 on
        // little-endian hardware.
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

    private async Task SetDateTime(BluetoothDevice device)
    {
        var serviceUuid = new Guid("00001805-0000-1000-8000-00805f9b34fb");
        var TimeCharacteristic = new Guid("00002a2b-0000-1000-8000-00805f9b34fb");
        var service = await device.Gatt.GetPrimaryServiceAsync(serviceUuid);
        var characteristic = await service.GetCharacteristicAsync(TimeCharacteristic);
        // Uses local time, not UTC.
        byte[] TimeData = EncodeDateTime(DateTime.Now);
        await characteristic.WriteValueWithResponseAsync(TimeData);
    }

    private async Task GetSpotSPo2(BluetoothDevice device)
    {
        UiLogger.Log("GetSpotSPo2");
        var serviceUuid = new Guid("00001822-0000-1000-8000-00805f9b34fb");
        var SPo2Characteristic = new Guid("00002A5E-0000-1000-8000-00805f9b34fb");
        var serv = await device.Gatt.GetPrimaryServiceAsync(serviceUuid);
        var readingCharacteristic = await serv.GetCharacteristicAsync(SPo2Characteristic);
        UiLogger.Log("setting CharacteristicValueChanged");
        // The handler is attached and notifications started before the request is written, so the
        // reply cannot arrive unhandled.
        readingCharacteristic.CharacteristicValueChanged += CharacteristicValueChanged;
        didit = true;
        await readingCharacteristic.StartNotificationsAsync();
        UiLogger.Log("StartedNotificationsAsync");
        var TxCharacteristic = new Guid("00002A52-0000-1000-8000-00805f9b34fb");
        var controlCharacteristic = await serv.GetCharacteristicAsync(TxCharacteristic);

        // The two-byte request 1, 1 goes to the control characteristic, and replies come back
        // through CharacteristicValueChanged.
        byte[] getReadingBytes = new byte[2];
        getReadingBytes[0] = 1;
        getReadingBytes[1] = 1;
        await controlCharacteristic.WriteValueWithResponseAsync(getReadingBytes);
        UiLogger.Log("sent command to get sp02");
    }

    /// <summary>
    /// One decoded reading, carrying the device serial number and the patient ID in effect when it
    /// was decoded.
    /// </summary>
    public class SpotSPo2
    {
        public DateTime CapturedDateTime { get; set; }
        public double SPo2 { get; set; }
        public Int32 Pulse { get; set; }
        public String SerialNumber { get; set; }
        public int PatientID { get; set; }
    }

    private SpotSPo2 DecodeSPo2(byte[] data)
    {
        UiLogger.Log("Decoding sp02 data");
        // Byte 0 is skipped, and bytes 1-2 and 3-4 are read as integers. For example, 0x62, 0x00
        // gives SPo2 98 and 0x48, 0x00 gives pulse 72. Bytes 5-11 hold the timestamp, so at least
        // 12 bytes are required.
        byte[] spo2Arr = new byte[4] { data[1], data[2], 0, 0 };
        byte[] PulseArr = new byte[4] { data[3], data[4], 0, 0 };
        byte[] dt = new byte[7] { data[5], data[6], data[7], data[8], data[9], data[10], data[11] };
        Int32 spo2 = BitConverter.ToInt32(spo2Arr, 0);
        Int32 Pulse = BitConverter.ToInt32(PulseArr, 0);
        DateTime dateTime = DecodeDateTime(dt);
        SpotSPo2 sPo2 = new SpotSPo2 { CapturedDateTime = dateTime, SPo2 = spo2, Pulse = Pulse, SerialNumber = deviceSerialNumber, PatientID = this.PatientID };
        Console.WriteLine("DecodeSPo2: " + sPo2.SPo2 + " " + sPo2.Pulse + " " + sPo2.CapturedDateTime.ToString(MainPageOriginal.DateTimeDisplayFormat));
        UiLogger.Log("Done Decoding sp02 data");
        return sPo2;
    }

    private async void CharacteristicValueChanged(object? sender, GattCharacteristicValueChangedEventArgs e)
    {
        Console.WriteLine("Recieving " + "ChoiceMMedMD300CI218" + " Reponse");
        // A shorter value would index past the end of the array in DecodeSPo2.
        if (e.Value == null || e.Value.Length < 12)
        {
            UiLogger.Log("Ignoring sp02 data of unexpected length");
            return;
        }
        SpotSPo2 data;
        // Only ArgumentOutOfRangeException, raised by an invalid timestamp, is caught, and that
        // reading is dropped.
        try
        {
            data = DecodeSPo2(e.Value);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            UiLogger.Log("Ignoring sp02 data with invalid date: " + ex.Message);
            return;
        }
        Console.WriteLine("CharacteristicValueChanged: " + data.SPo2 + " " + data.Pulse + " " + data.CapturedDateTime.ToString());
        // The timestamp is stored in the view as a string in the display format.
        deviceView.AddCapturedViewData(
        new DeviceView.ViewData
        {
            SPo2 = data.SPo2,
            Pulse = data.Pulse,
            CaptureDateTime = data.CapturedDateTime.ToString(MainPageOriginal.DateTimeDisplayFormat),
            SerialNumber = data.SerialNumber,
            PatientID = data.PatientID

        }, false);
        Console.WriteLine("Reponse " + "ChoiceMMedMD300CI218" + " Parsed");
        UiLogger.Log("Recieved Reponse: " + data.SPo2 + " " + data.Pulse + " " + data.CapturedDateTime.ToString());
    }

    public override async Task StartPairing()
    {
        // While set, this makes DoIt skip readings and makes each disconnect record the pairing
        // and show PairSuccess.
        isPairing = true;
        StartListening();
    }

}
