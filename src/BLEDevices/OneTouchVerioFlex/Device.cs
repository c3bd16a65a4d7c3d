/*
 * Runs a Bluetooth LE session with a glucose meter and turns its notifications into readings for
 * the view. When a Connected event arrives, DoIt runs behind two static semaphores, and any
 * session that arrives while one is already active is dropped. DoIt reads the serial number,
 * subscribes to one service characteristic and queues four command writes to another. RunActions
 * sends these writes one at a time and holds back the next while the waitingForACK or
 * waitingForData flag is set. On disconnect, the session is cancelled, the static VerioHelper
 * record counters are reset, and in pairing mode a paired-device record is saved.
 */
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RALNEVEX.BLEDevices.OneTouchVerioFlex
{
    /*
     OneTouch Verio
     * 
     */
    public class Device : BLEDevice
    {
        private DeviceView deviceView;
        /// <summary>
        /// Set when the link reports Connecting and cleared in disconnect cleanup; while true,
        /// ConnectBLE does not start another connection.
        /// </summary>
        private bool Connecting = false;
        /// <summary>
        /// A new source is made for each session, and a Disconnected event cancels it so the
        /// session wait ends.
        /// </summary>
        private CancellationTokenSource semaphoreCancellationTokenSource; //member level

        public GattCharacteristic commandWriter;
        /// <summary>
        /// Despite the name, this characteristic is only subscribed to for notifications; it is
        /// never written.
        /// </summary>
        private GattCharacteristic notifyWriter;

        /// <summary>
        /// Set by StartPairing. When true, DoIt queues no commands and disconnect cleanup decides
        /// whether pairing succeeded.
        /// </summary>
        public bool isPairing = false;
        
        /// <summary>
        /// RunActions raises these flags from each dequeued item and dequeues nothing more while
        /// either is true; they are public so other code can lower them.
        /// </summary>
        public bool waitingForData = false;
        public bool waitingForACK = false;

        public override string BLEDeviceType()
        {
            // This fixed name is the key for this device type in BLEPairedDeviceStore.
            return bleDeviceType;
        }
        private string bleDeviceType = "OneTouchVerioFlex";
        public bool stopActions = false;

        /// <summary>
        /// Guarded by locking the queue object. RunActions replaces it with a new empty queue when
        /// its loop ends.
        /// </summary>
        public Queue<QueueActionItem> actionQueue = new Queue<QueueActionItem>();


        /// <summary>
        /// One queued command step: its two flags tell RunActions which waits to raise before the
        /// action starts.
        /// </summary>
        public class QueueActionItem
        {
            public Action action { get; set; }
            public string description { get; set; }
            public bool waitForACK { get; set; }
            public bool waitForData { get; set; }
        }


        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.deviceView = deviceView;
        }

        public override List<string> SupportedPrefixes()
        {
            // Compared against the lowercased device name with StartsWith, so any name beginning
            // with this prefix in any case matches.
            return new List<string>() { "onetouch" };
        }


        /// <summary>
        /// Replays stored pending uploads into the view with the flag true, whereas live readings
        /// are added with false.
        /// </summary>
        public async Task LoadStore()
        {
            var StoredData = RALNEVEX.Dal.OneTouchStore.GetAllPendingUploads();
            foreach (var item in StoredData)
            {
                deviceView.AddCapturedViewData(new VerioHelper.GlucoseReadingRx()
                {
                    mgdl = item.Glucose,
                    CaptureDateTime = item.CaptureDateTime,
                    SerialNumber = item.SerialNumber,
                    PatientID = item.PatientID
                }, true);
            }
        }

        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            // Skipped when already connected or mid-connection. The handler is attached before
            // ConnectAsync so the Connected event is not missed.
            if (!bleDevice.Gatt.IsConnected && !Connecting)
            {
                bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
                await bleDevice.Gatt.ConnectAsync();
            }
        }
        private static bool continueAfterSafeWait = true;
        /// <summary>
        /// Starts at count 0 with a maximum of 1, so SafeWait blocks until something releases it;
        /// its result then tells whether the session was cancelled meanwhile.
        /// </summary>
        private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);

        private async Task<bool> SafeWait()
        {
            await semaphoreSafeWait.WaitAsync();
            return continueAfterSafeWait;
        }

        /// <summary>
        /// Both semaphores are static, so they are shared by every Device instance: semaphoreMain
        /// allows one session at a time, and the other makes its check-and-take atomic.
        /// </summary>
        private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
        private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);

        private void BleDevice_ConnectionChanged(object sender, EventArgs e)
        {
            BluetoothDevice bleDevice = null;
            var args = e as BluetoothDevice.ConnectionChangedEventArgs;

            switch (args.NewState)
            {
                case "Connecting":
                    Connecting = true;
                    break;
                case "Connected":
                    bleDevice = sender as BluetoothDevice;
                    // Not awaited, so the event handler returns at once while the session runs.
                    SemaphoreRejectTasksUntilMainCompleteHandler(() => DoIt(bleDevice));
                    break;
                case "Disconnecting":
                    break;
                case "Disconnected":
                    try
                    {
                        // Cancel runs the callback registered in the session handler. Exceptions
                        // are swallowed, including those from a source already disposed after its
                        // session ended, so cleanup in finally still runs.
                        semaphoreCancellationTokenSource?.Cancel();
                    }
                    catch (Exception ex) { }
                    finally
                    {
                        // Not awaited; cleanup runs on its own.
                        PerformAdditionalDisconnectTasks(args.BLEDeviceId);
                    }
                    break;
            }
        }

        /// <summary>
        /// If semaphoreMain is already taken, the task is dropped, not queued. Example: two
        /// Connected events in a row; the first takes semaphoreMain, the second sees CurrentCount
        /// 0, releases the outer gate and returns without running DoIt.
        /// </summary>
        private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
        {
            await semaphoreRejectTasksUntilComplete.WaitAsync();
            if (semaphoreMain.CurrentCount == 0)
            {
                // resource blocked
                semaphoreRejectTasksUntilComplete.Release();
            }
            else
            {
                try
                {
                    await semaphoreMain.WaitAsync();
                    // The outer gate is released only after semaphoreMain is held, so the next
                    // caller is sure to see count 0.
                    semaphoreRejectTasksUntilComplete.Release();

                    continueAfterSafeWait = true;
                    // The using block disposes the source when the session ends, but the field
                    // still points to it.
                    using (this.semaphoreCancellationTokenSource = new CancellationTokenSource())
                    {
                        var completionSource = new TaskCompletionSource<object>();
                        // Cancelling the source completes the TaskCompletionSource as cancelled
                        // and makes SafeWait return false.
                        semaphoreCancellationTokenSource.Token.Register(() =>
                        {
                            completionSource.TrySetCanceled();
                            continueAfterSafeWait = false;
                        });

                        var myTask = aTask.Invoke();
                        // Returns when DoIt finishes or the link drops, without throwing for the
                        // cancelled task; after a drop, myTask may still be running when
                        // semaphoreMain is released.
                        await Task.WhenAny(myTask, completionSource.Task);
                    }
                }
                finally
                {
                    semaphoreMain.Release();
                }
            }
        }

        public string deviceSerialNumber { get; internal set; }

        /// <summary>
        /// Checks the local store first and the OS paired list only if nothing is stored there; any
        /// exception from the OS query gives false.
        /// </summary>
        public override async Task <bool> IsAnyPaired()
        {
            bool isFound = false;
            if (RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
            {
                isFound = true;
            }
            else
            {
                try
                {
                    var Devices = await InTheHand.Bluetooth.Bluetooth.GetPairedDevicesAsync();
                    // The null-conditional with == true makes devices without a name count as no
                    // match.
                    if (Devices.Where(x => SupportedPrefixes().Any(y => x.Name?.ToLower().StartsWith(y) == true)).FirstOrDefault() != null)
                    {
                        isFound = true;
                    }
                    else
                    {
                        isFound = false;
                    }
                }
                catch (Exception ex)
                {
                    isFound = false;
                }
            }

            return isFound;
        }
        private async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                // Runs first because the serial number is needed when parsing notifications; in
                // assign mode, nothing more is done after it.
                await AssociateSerialNumber(bleDevice);

                if (!this.isAssigning)
                {
                    var serv = await bleDevice.Gatt.GetPrimaryServiceAsync(Guid.Parse("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
                    if (serv != null)
                    {
                        notifyWriter = await serv.GetCharacteristicAsync(Guid.Parse("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));

                        // The handler is attached before notifications start, so the first
                        // notification is not lost.
                        notifyWriter.CharacteristicValueChanged += CharacteristicValueChanged;
                        await notifyWriter.StartNotificationsAsync();

                        commandWriter = await serv.GetCharacteristicAsync(Guid.Parse("af9df7a2-e595-11e3-96b4-0002a5d5c51b"));


                        if (!isPairing)
                        {
                            // Drops items left over from an earlier session.
                            actionQueue.Clear();

                            // Each async lambda becomes an Action, so its write runs
                            // fire-and-forget; RunActions learns of progress only through the
                            // flags. The first item waits for an ACK only, and the next three wait
                            // for an ACK and data.
                            await AddToQueue(new Action(async () =>
                            {
                                await commandWriter.WriteValueWithResponseAsync(VerioHelper.getAckCMD());
                            }), "VerioHelper.getAckCMD()", true, false);

                            await AddToQueue(new Action(async () =>
                            {
                                await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTimeCMD());
                            }), "VerioHelper.getTimeCMD()", true, true);

                            await AddToQueue(new Action(async () =>
                            {
                                await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTcounterCMD());
                            }), "VerioHelper.getTcounterCMD()", true, true);

                            await AddToQueue(new Action(async () =>
                            {
                                await commandWriter.WriteValueWithResponseAsync(VerioHelper.getRcounterCMD());
                            }), "VerioHelper.getRcounterCMD()", true, true);

                            // Not awaited; the polling loop keeps running until stopActions is
                            // set.
                            RunActions();
                        }
                    }
                }
            }
        }

        public bool isAssigning { get; set; }


        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            // Makes DoIt stop after reading the serial number. The list overload of ConnectBLE
            // called next is not awaited.
            this.isAssigning = true;
            ConnectBLE(new List<BluetoothDevice>() { bleDevice });
        }
        public override async Task StartListening()
        {
            bool isBluetoothReady = false;
            // Polls Bluetooth availability every 500 ms until it reports true, then registers this
            // device with Listener.
            while (isBluetoothReady == false)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                isBluetoothReady = await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync();

                await Task.Delay(500);
            }
            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            Listener.TryAddDevice(this);
        }

        /// <summary>
        /// Asynchronous event handler: a null result or a reading with mgdl of 0 or less is
        /// dropped; otherwise the current PatientID is stamped on it before it goes to the view.
        /// </summary>
        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            Console.WriteLine("Recieving Verio Reponse");

            var glucoseRead = await VerioHelper.parseMessage(e.Value, this, deviceSerialNumber);
            if (glucoseRead != null)
            {
                if (glucoseRead.mgdl > 0)
                {
                    glucoseRead.PatientID = this.PatientID;
                    deviceView.AddCapturedViewData(glucoseRead, false);
                }
            }
            Console.WriteLine("Reponse Verio Parsed");
        }

        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                // Uses the standard Device Information service and its Serial Number String
                // characteristic, decoded as UTF-8.
                var dis_service = await bleDevice.Gatt.GetPrimaryServiceAsync(Guid.Parse("0000180A-0000-1000-8000-00805F9B34FB"));
                var serial_number_device = await dis_service.GetCharacteristicAsync(Guid.Parse("00002A25-0000-1000-8000-00805F9B34FB"));
                var result = await serial_number_device.ReadValueAsync();

                this.deviceSerialNumber = Encoding.UTF8.GetString(result);

                viewPage.ChangeStatus($"{StatusHandler.Strings.Connected.Value}: {this.deviceSerialNumber}", false);

            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so deviceSerialNumber keeps its previous
                // value.
                RALNEVEX.VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
        }

        private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
        {
            Connecting = false;

            try
            {
                // Wrapped in try because notifyWriter is still null if the link dropped before
                // DoIt set it.
                notifyWriter.CharacteristicValueChanged -= CharacteristicValueChanged;
            }
            catch (Exception) { }

            notifyWriter = null;
            commandWriter = null;

            // These VerioHelper counters are static, so they are reset here to keep the next
            // session from inheriting this one's record positions.
            VerioHelper.last_request_record = 0;
            VerioHelper.last_received_record = 0;
            VerioHelper.highest_record_number = -1;
            VerioHelper.number_of_records = -1;

            // RunActions sees stopActions after its current one-second delay; the loop below
            // clears both flags in a single pass.
            stopActions = true;
            while (waitingForACK || waitingForData)
            {
                waitingForData = false;
                waitingForACK = false;
            }



            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);

            if (isPairing)
            {
                bool isSuccess = false;


                // On iOS, success is assumed without a check; on Android, the device id must be in
                // the OS paired list; any other platform reports failure.
                if (Microsoft.Maui.Controls.Device.RuntimePlatform == "iOS")
                {
                    isSuccess = true;
                }
                else if (Microsoft.Maui.Controls.Device.RuntimePlatform == "Android")
                {
                    var connectedDevices = await Bluetooth.GetPairedDevicesAsync();
                    if (connectedDevices != null && connectedDevices.Count > 0)
                    {
                        if (connectedDevices.Any(x => x.Id == bleDeviceId))
                        {
                            isSuccess = true;
                        }
                    }
                }

                if (isSuccess)
                {
                    // Saves only one record for each device type, so pairing again adds no
                    // duplicate.
                    if (RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType) == false)
                    {
                        BLEPairedDevice device = new BLEPairedDevice()
                        {
                            bleDeviceType = this.bleDeviceType,
                            DeviceType = "Glucose Meter"
                        };
                        RALNEVEX.Dal.BLEPairedDeviceStore.SaveChanges(device);
                    }
                    viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
                }
                else
                {
                    viewPage.ChangeStatus(StatusHandler.Strings.SomethingWrong, false);
                }
            }
            else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            }
        }

        /// <summary>
        /// Waits for Bluetooth, opens the system device picker with every device listed, and starts
        /// pairing only if the chosen name matches a supported prefix.
        /// </summary>
        public override async Task StartPairing()
        {
            bool isBluetoothReady = false;
            while (isBluetoothReady == false)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                isBluetoothReady = await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync();

                await Task.Delay(500);
            }
            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);

            var options = new RequestDeviceOptions
            {
                AcceptAllDevices = true
            };
            var bleDevice = await Bluetooth.RequestDeviceAsync(options);
            if (bleDevice != null)
            {
                if (SupportedPrefixes().Any(y => bleDevice.Name.ToLower().StartsWith(y)))
                {
                    this.isPairing = true;
                    Listener.TryAddDevice(this);
                }
                else
                {
                    viewPage.ChangeStatus(StatusHandler.Strings.WrongDeviceSelected, false);
                }
            }
        }

        /// <summary>
        /// Only enqueues under the lock; the method has no await and finishes synchronously.
        /// </summary>
        public async Task AddToQueue(Action action, string description, bool waitForACK, bool waitForData)
        {
            QueueActionItem item = new QueueActionItem() { action = action, description = description, waitForACK = waitForACK, waitForData = waitForData };
            lock (actionQueue)
            {
                actionQueue.Enqueue(item);
            }
        }

        /// <summary>
        /// Once per second, if neither flag is raised, dequeues one item, raises its flags and
        /// starts its action on the thread pool. Example: after DoIt, the ACK item raises
        /// waitingForACK, and the time command is sent only once that flag is cleared, at least one
        /// second later.
        /// </summary>
        public async Task RunActions()
        {
            stopActions = false;
            while (stopActions == false)
            {
                if (!waitingForData && !waitingForACK)
                {
                    QueueActionItem item = null;
                    lock (actionQueue)
                    {
                        if (actionQueue.Count > 0)
                        {
                            item = actionQueue.Dequeue();

                            waitingForData = item.waitForData;
                            waitingForACK = item.waitForACK;

                        }
                    }
                    if (item != null)
                    {
                        Task runTask = new Task(item.action);
                        runTask.Start();
                    }
                }
                await Task.Delay(1000);
            }

            // Runs once stopActions is set: the flags are cleared and the queue is replaced with
            // an empty one.
            lock (actionQueue)
            {
                waitingForData = false;
                waitingForACK = false;
                actionQueue = new Queue<QueueActionItem>();
            }
        }
    }
}
