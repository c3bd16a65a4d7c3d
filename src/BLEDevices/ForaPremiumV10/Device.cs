/*
 * Reads glucose records from a Bluetooth LE meter and hands them to a DeviceView. StartListening
 * waits for Bluetooth and registers the device with the listener, and ConnectBLE subscribes to
 * connection changes. Each Connected event starts one session through a gate that drops it if
 * another session is still running. A session subscribes to one characteristic and asks for the
 * serial number; unless pairing or assigning, it then asks for the record count and, for each
 * record, a glucose value followed by its timestamp. Every command is written and then awaited on
 * a shared semaphore that the notification handler releases once per matching reply, and a
 * disconnect cancels the session's token so that pending waits end.
 */
using RALNEVEX.DataModels.Models;
using InTheHand.Bluetooth;
using static RALNEVEX.BLEDevices.ForaPremiumV10.Device;

namespace RALNEVEX.BLEDevices.ForaPremiumV10
{
    public class Device : BLEDevice
    {
        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }
        /// <summary>
        /// This value is also the key for the paired-device store in IsAnyPaired and
        /// PerformAdditionalDisconnectTasks.
        /// </summary>
        string bleDeviceType = "ForaPremiumV10";

        DeviceView deviceView;

        /// <summary>
        /// This stays -1 until the 0x2b count reply arrives; at -1 or 0 the read loop in GetGlucose
        /// runs no iterations.
        /// </summary>
        int dataCount = -1;

        /// <summary>
        /// The reading is built across two replies: the 0x26 handler replaces it with a new object
        /// holding the glucose value, and the 0x25 handler adds time, serial and patient before
        /// passing it on. The two commands must stay in that order for each index.
        /// </summary>
        DeviceView.ViewData intermediateReading = new DeviceView.ViewData();

        GattCharacteristic characteristic1524;

        bool clearedForNextReading;

        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.deviceView = deviceView;
        }

        public override List<string> SupportedPrefixes()
        {
            return new List<string>() { "fora premium v10" };
        }

        /// <summary>
        /// These fields are static, so one session gate and one reply semaphore are shared by every
        /// instance of this class. continueAfterSafeWait is set true when a session starts and
        /// false by its cancellation callback. semaphoreSafeWait starts at 0, so SafeWait blocks
        /// until a reply releases it.
        /// </summary>
        static bool continueAfterSafeWait = true;
        static SemaphoreSlim semaphoreSafeWait = new(0, 1);

        /// <summary>
        /// semaphoreMain admits one session at a time, and semaphoreRejectTasksUntilComplete
        /// serialises the check-and-take on it, so two Connected events cannot both see it free.
        /// </summary>
        static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
        static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);



        /// <summary>
        /// A new source is created for each session. Disconnected cancels it, which ends both the
        /// session's WhenAny and any pending SafeWait.
        /// </summary>
        CancellationTokenSource? semaphoreCancellationTokenSource;

        /// <summary>
        /// This is set on the Connecting state and cleared only by
        /// PerformAdditionalDisconnectTasks; ConnectBLE does not start a connect while it is true.
        /// </summary>
        bool Connecting = false;

        public async Task LoadStore()
        {
            var results = RALNEVEX.Dal.ForaPremiumV10Store.GetAllPendingUploads();
            // Each pending upload becomes a view row again and is passed with true, whereas a
            // fresh reading from the meter is passed with false.
            foreach (RALNEVEX.DataModels.Models.ForaPremiumV10 record in results) { deviceView.AddCapturedViewData(new DeviceView.ViewData { CaptureDateTime = record.CaptureDateTime, Glucose = record.Glucose, SerialNumber = record.SerialNumber, PatientID = record.PatientID }, true); }
        }
        public override async Task<bool> IsAnyPaired()
        {
            return RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
        }

        public override async Task StartListening()
        {
            var bluetoothAvailable = false;
            // This polls every 500 ms with no limit, so the method does not return while Bluetooth
            // stays unavailable.
            while (!bluetoothAvailable)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                bluetoothAvailable = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }

            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            RALNEVEX.Listener.TryAddDevice(this);
        }

        public void StopListening()
        {
        }

        /// <summary>
        /// Blocks until a notification handler releases semaphoreSafeWait. Its maximum count is 1,
        /// so each command must get exactly one matching reply before the next one is written. The
        /// result reports whether the session was cancelled by a disconnect, which also ends a wait
        /// still pending, so a reply of the next session is not taken by this one.
        /// </summary>
        private async Task<bool> SafeWait()
        {
            try
            {
                await semaphoreSafeWait.WaitAsync(semaphoreCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            return continueAfterSafeWait;
        }
        /// <summary>
        /// Runs aTask as a session, or drops it if one is already running. When semaphoreMain is
        /// taken, the task is discarded rather than queued. Otherwise the outer gate is released as
        /// soon as the session owns semaphoreMain, so later callers are turned away instead of
        /// blocked. The session ends when aTask finishes or the token is cancelled, whichever comes
        /// first, and finally releases semaphoreMain either way.
        /// </summary>
        private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
        {
            await semaphoreRejectTasksUntilComplete.WaitAsync();

            if (semaphoreMain.CurrentCount != 0)
            {
                try
                {
                    await semaphoreMain.WaitAsync();

                    semaphoreRejectTasksUntilComplete.Release();
                    continueAfterSafeWait = true;
                    using (semaphoreCancellationTokenSource = new CancellationTokenSource())
                    {
                        var completionSource = new TaskCompletionSource<object>();
                        semaphoreCancellationTokenSource.Token.Register(() =>
                        {
                            completionSource.TrySetCanceled();
                            continueAfterSafeWait = false;
                        });

                        // On cancellation WhenAny returns at once while aTask may still be
                        // running; its SafeWait calls then return false because they use the same
                        // token.
                        await Task.WhenAny(aTask.Invoke(), completionSource.Task);
                    }
                }
                finally
                {
                    semaphoreMain.Release();
                }
            }
            else
            {
                semaphoreRejectTasksUntilComplete.Release();
            }
        }

        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            if (!bleDevice.Gatt.IsConnected && !Connecting)
            {
                
                // Removing before adding keeps a device that reconnects from having the handler
                // subscribed more than once.
                bleDevice.ConnectionChanged -= BleDevice_ConnectionChanged;
                bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
                await bleDevice.Gatt.ConnectAsync();
            }
        }

        private void BleDevice_ConnectionChanged(object? sender, EventArgs e)
        {
           
            InTheHand.Bluetooth.BluetoothDevice device = null;
            var connectionEvent = e as BluetoothDevice.ConnectionChangedEventArgs;
            switch (connectionEvent.NewState)
            {
                case BluetoothConnectionState.Connected:
                        device = sender as InTheHand.Bluetooth.BluetoothDevice;
                        // The returned task is not awaited, so the event handler returns at once
                        // and the session runs on its own.
                        SemaphoreRejectTasksUntilMainCompleteHandler(() => { return DoIt(device); });
                    break;
                case BluetoothConnectionState.Connecting: Connecting = true; break;
                case BluetoothConnectionState.Disconnected:
                    {
                        var id = connectionEvent.BLEDeviceId;
                        try
                        {
                            // Cancelling first sets continueAfterSafeWait false and unblocks any
                            // SafeWait. The empty catch keeps an exception from Cancel from
                            // skipping the disconnect tasks, which run in finally in either case.
                            semaphoreCancellationTokenSource?.Cancel();
                        }
                        catch (Exception) { }
                        finally
                        {
                            PerformAdditionalDisconnectTasks(id);
                        }
                        break;
                    }
                case BluetoothConnectionState.Disconnecting: break;
            }
        }

        /// <summary>
        /// In pairing or assigning mode the session stops after reading the serial number;
        /// otherwise it also downloads every stored record.
        /// </summary>
        private async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {

                await AssociateSerialNumber(bleDevice);
                if (!isAssigning && !isPairing) {

                    await GetGlucose(bleDevice);

                }
            }
        }
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            var servicePrimary = await bleDevice.Gatt.GetPrimaryServiceAsync(Guid.Parse("00001523-1212-efde-1523-785feabcd123"));
            try
            {
                // On the first session characteristic1524 is null, so this line throws and the
                // catch ignores it. Later sessions detach the handler from the previous
                // characteristic, so replies are not handled twice.
                characteristic1524.CharacteristicValueChanged -= CharacteristicValueChanged;
                characteristic1524 = null;
            }
            catch (Exception e)
            {

            }

            characteristic1524 = await servicePrimary.GetCharacteristicAsync(Guid.Parse("00001524-1212-efde-1523-785feabcd123"));
            characteristic1524.CharacteristicValueChanged += CharacteristicValueChanged;
            await characteristic1524.StartNotificationsAsync();

            // The last byte is the low byte of the sum of the others: 0x51+0x28+0xA3 = 0x11C gives
            // 0x1C.
            await characteristic1524.WriteValueWithResponseAsync(new byte[] { 0x51, 0x28, 0x00, 0x00, 0x00, 0x00, 0xa3, 0x1C }); //First half of serial number
            await characteristic1524.WriteValueWithResponseAsync(new byte[] { 0x51, 0x27, 0x00, 0x00, 0x00, 0x00, 0xa3, 0x1B });

            // Only one wait follows the two writes, because only the 0x27 reply releases the
            // semaphore; the 0x28 reply is just stored.
            await SafeWait();

            viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + deviceSerialNumber, false);
        }

        private async Task GetGlucose(BluetoothDevice device)
        {
            // This requests the record count, and its checksum follows the same rule:
            // 0x51+0x2B+0xA3 = 0x11F gives 0x1F.
            byte[] datacmds = new byte[] { 0x51, 0x2b, 0x00, 0x00, 0x00, 0x00, 0xa3, 0x1f };
            //Reset data vars
            dataCount = -1;
            firstSNHalf = null;
            secondSNHalf = null;
            await characteristic1524.WriteValueWithResponseAsync(datacmds);
            var doContinue = await SafeWait();
            if (doContinue)
            {
                for (var i = 0; i < dataCount; i++)
                {
                    // The last byte tracks the index. For the 0x26 command, index 0 gives 0x1A and
                    // index 3 gives 0x1D. The 0x25 command for the same index uses one less, so
                    // index 0 gives 0x19. The checksum is the byte sum, so it wraps past 255;
                    // Convert.ToByte throws once the index goes past 255.
                    var checksum = 0x1a + i;
                    var index = i;
                    var datacmds2 = new byte[] { 0x51, 0x26, Convert.ToByte(index), 0x00, 0x00, 0x00, 0xa3, (byte)checksum };
                    await characteristic1524.WriteValueWithResponseAsync(datacmds2);
                    // A false result skips the timestamp request for this index, but the loop
                    // still goes on to the next index.
                    doContinue = await SafeWait();
                    if (doContinue)
                    {
                        datacmds2 = new byte[] { 0x51, 0x25, Convert.ToByte(index), 0x00, 0x00, 0x00, 0xa3, (byte)(checksum - 1) };
                        await characteristic1524.WriteValueWithResponseAsync(datacmds2);
                        doContinue = await SafeWait();
                    }
                }
            }
        }

        //Need this for out of scope operation

        public bool isAssigning { get; set; } = false;

        /// <summary>
        /// Setting isAssigning makes DoIt stop after the serial number. StartListening is not
        /// awaited, so this returns before Bluetooth is found.
        /// </summary>
        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            this.isAssigning = true;
            StartListening();
        }

        public string deviceSerialNumber { get; internal set; }
        byte[] firstSNHalf;
        byte[] secondSNHalf;
        /// <summary>
        /// Only 8-byte values are handled, and byte 1 echoes the command, which picks the branch.
        /// Every branch except 0x28 releases semaphoreSafeWait once, matching the single SafeWait
        /// that follows each command.
        /// </summary>
        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            //Verify length
            if (e.Value.Length == 8)
            {
                //Serial number first half
                if (e.Value[1] == 0x28)
                {
                    firstSNHalf = e.Value;
                }

                //Serial number second half
                if (e.Value[1] == 0x27)
                {
                    secondSNHalf = e.Value;

                    // Bytes 2 to 5 of each half are reversed and joined, first half first. Halves
                    // with 01 02 03 04 and 05 06 07 08 there give 0403020108070605. firstSNHalf
                    // must already hold the 0x28 reply.
                    var newarray = firstSNHalf.Skip(2).Take(4).Reverse().ToArray().Concat(secondSNHalf.Skip(2).Take(4).Reverse().ToArray()).ToArray();
                    
                    deviceSerialNumber = BitConverter.ToString(newarray).Replace("-", "");
                    

                        semaphoreSafeWait.Release();
                        
                    }

                    //How many data points
                    if (e.Value[1] == 0x2b)
                    {
                    // The two bytes are read in the machine's byte order, so on little-endian
                    // hardware byte 2 is the low byte: 05 00 gives a count of 5.
                    dataCount = BitConverter.ToInt16(new byte[] { e.Value[2], e.Value[3] });
                    semaphoreSafeWait.Release();
                    }

                    //Glucose Value
                    if (e.Value[1] == 0x26)
                    {
                        var value = BitConverter.ToInt16(new byte[] { e.Value[2], e.Value[3] });
                    intermediateReading = new DeviceView.ViewData();
                    intermediateReading.Glucose = value;
                    semaphoreSafeWait.Release();
                    }

                    //Timestamp
                    if (e.Value[1] == 0x25)
                    {
                    //Timestamp
                    var captureTime = DecodeDateTime(e.Value);
                    // The time is stored as text formatted with
                    // MainPageOriginal.DateTimeDisplayFormat.
                    intermediateReading.CaptureDateTime = captureTime.ToString(MainPageOriginal.DateTimeDisplayFormat);
                    intermediateReading.SerialNumber = deviceSerialNumber;
                    intermediateReading.PatientID = PatientID;
                        // A reading reaches the view only once its timestamp is known, so a
                        // glucose reply with no following timestamp is never shown.
                        deviceView.AddCapturedViewData(intermediateReading, false);
                        semaphoreSafeWait.Release();
                    }

                }

            }
        


        /// <summary>
        /// Bytes 2 and 3 are read as one 16-bit value with byte 3 high, through a zero-padded
        /// binary string. The top 7 bits are years after 2000, the next 4 bits the month and the
        /// low 5 bits the day. For example, byte 3 0x0A and byte 2 0xC7 give 0000101 0110 00111,
        /// which is year field 5, month 6 and day 7.
        /// </summary>
        private DateTime DecodeDateTime(byte[] data)
        {
            var yearByte = data.Skip(2).Take(4).ToArray();

            int day;
            int month;
            int year;
            int hour;
            int minute;

            var monthDayB = Convert.ToString(yearByte[0], 2).PadLeft(8, '0');
            var yearMonthDayB = Convert.ToString(yearByte[1], 2).PadLeft(8, '0') + monthDayB;

            var dayBinary = string.Join("", yearMonthDayB.Skip(11).Take(5));
            var monthBinary = string.Join("", yearMonthDayB.Skip(7).Take(4));
            var yearBinary = string.Join("", yearMonthDayB.Skip(0).Take(7));

            day = Convert.ToInt32(dayBinary, 2);
            month = Convert.ToInt32(monthBinary, 2);
            year = 2000 + Convert.ToInt32(yearBinary, 2);

            //Swapped 4 and 5 to match v7
            // Byte 5 is used as the hour and byte 4 as the minute, and seconds are always 0.
            // Values out of range throw in the DateTime constructor.
            hour = data[5];
            minute = data[4];
            return new DateTime(year, month, day, hour, minute, 0);
        }

        /// <summary>
        /// This runs from the Disconnected case without being awaited and contains no awaits
        /// itself. While pairing, it writes a paired-device record only if none exists yet for this
        /// device type, then reports success.
        /// </summary>
        private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
        {
            Connecting = false;
            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);
            if (this.isPairing)
            {
                if (!RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                {
                    var newPairedDeviceRecord = new BLEPairedDevice();
                    newPairedDeviceRecord.bleDeviceType = bleDeviceType;
                    newPairedDeviceRecord.DeviceType = "Glucose Meter";
                    RALNEVEX.Dal.BLEPairedDeviceStore.SaveChanges(newPairedDeviceRecord);
                }
                viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
            }
            else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            }
        }

        /// <summary>
        /// StartPairing sets this, so DoIt skips the record download and a disconnect records the
        /// pairing.
        /// </summary>
        public bool isPairing = false;
        public override async Task StartPairing()
        {
            this.isPairing = true;
            StartListening();
        }
    }
}
