/*
 * Scans for Bluetooth LE advertisements and connects to the first device whose lowercased name
 * starts with a supported prefix, one attempt at a time. On Connected, the device work runs behind
 * static semaphores that drop a new run while one is active; it reads the serial number,
 * subscribes to notifications and queues commands. RunActions drains that queue in a 500 ms
 * polling loop and is blocked while an item's ACK or data flag is set. A disconnect cancels the
 * running work, stops the loop and, while pairing, stores the paired device type.
 */
using InTheHand.Bluetooth;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Device = Microsoft.Maui.Controls.Device;

namespace RALNEVEX;

public partial class TestPage : ContentPage
{
    private string bleDeviceType = "OneTouchVerioFlex";

    /// <summary>
    /// Non-null while a scan is active. Init subscribes to advertisements only when it is null, and
    /// OnDisappearing clears it so the next appearance subscribes again.
    /// </summary>
    BluetoothLEScan bluetoothScanner;
    bool connecting;

    public bool isPairing = false;

    /// <summary>
    /// CancellationTokenSource used by SemaphoreRejectTasksUntilMainCompleteHandler
    /// </summary>
    private CancellationTokenSource semaphoreCancellationTokenSource;

    /// <summary>
    /// Commands waiting for RunActions. Access goes through a lock on the queue object, and
    /// RunActions swaps in a fresh queue when it stops.
    /// </summary>
    public Queue<QueueActionItem> actionQueue = new Queue<QueueActionItem>();

    public GattCharacteristic commandWriter;
    GattCharacteristic notifyWriter;

    public bool waitingForData = false;
    public bool waitingForACK = false;
    public bool stopActions = false;

    public class QueueActionItem
    {
        public Action action { get; set; }
        public string description { get; set; }
        public bool waitForACK { get; set; }
        public bool waitForData { get; set; }
    }

    public TestPage()
	{
        this.BindingContext = this;
		InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Scanning starts on a thread-pool thread so the page does not wait on Bluetooth.
        Task.Run(() => Init());
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The event is static, so a page left behind would keep connecting to devices.
        Bluetooth.AdvertisementReceived -= Bluetooth_AdvertisementReceived;
        bluetoothScanner?.Stop();
        bluetoothScanner = null;
    }


    public async Task Init()
    {
        bool availability = false;
        while (!availability)
        {
            availability = await Bluetooth.GetAvailabilityAsync();
            await Task.Delay(500);
        }

        
        if (bluetoothScanner == null)
        {
            Bluetooth.AdvertisementReceived += Bluetooth_AdvertisementReceived;
            bluetoothScanner = await Bluetooth.RequestLEScanAsync();

        }
    }

    private void Bluetooth_AdvertisementReceived(object sender, BluetoothAdvertisingEvent e)
    {

        // The prefix check runs on the lowercased name, so 'ONETOUCH 1234' matches. A match is
        // ignored while connecting is already true.
        if (e.Device != null && !string.IsNullOrEmpty(e.Device.Name) && SupportedPrefixes().Any(y => e.Device.Name.ToLower().StartsWith(y)))
        {
            if (!connecting)
            {
                connecting = true;
                ConnectBLE(e.Device);
            }


        }
    }

    async Task ConnectBLE(BluetoothDevice device)
    {
        connecting = true;
        // Subscribed before ConnectAsync so the Connected state change that starts the device work
        // is not missed.
        device.ConnectionChanged += BleDevice_ConnectionChanged;
        try
        {
            await device.Gatt.ConnectAsync();
        }
        catch (Exception ex)
        {
            // A failed attempt clears connecting, so a later advertisement can connect.
            connecting = false;
            VSAppCenter.TrackError(ex, new Dictionary<string, string>());
        }
    }

    public string deviceSerialNumber { get; internal set; }

    private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
    {
        connecting = false;
        // Ends the RunActions loop at its next pass, so the next connection runs the only one.
        stopActions = true;
        if (isPairing)
        {
            // check if we are actually paired now
            bool isSuccess = false;
            // On iOS a disconnect during pairing counts as success without a check. On Android the
            // device id must appear in the paired list, and any other platform records nothing.
            if (Device.RuntimePlatform == Device.iOS)
            {
                isSuccess = true;
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                var paired = await Bluetooth.GetPairedDevicesAsync();
                if (paired != null && paired.Count > 0 && paired.Any(x => x.Id == bleDeviceId))
                {
                    isSuccess = true;
                }
            }

            // Keeps one stored record per device type: a record is saved only when none exists yet
            // for bleDeviceType.
            if (isSuccess && !RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
            {
                var paired = new DataModels.Models.BLEPairedDevice();
                paired.bleDeviceType = bleDeviceType;

                RALNEVEX.Dal.BLEPairedDeviceStore.SaveChanges(paired);
            }
        }
    }


    private void BleDevice_ConnectionChanged(object sender, EventArgs e)
    {
        var conArgs = e as BluetoothDevice.ConnectionChangedEventArgs;
        switch (conArgs.NewState)
        {
            case BluetoothDevice.ConnectionStates.Connected:
                var bleDevice = sender as BluetoothDevice;

               
                // Runs DoIt through the gate below, so a Connected event that arrives while an
                // earlier run holds semaphoreMain is dropped, not queued.
                SemaphoreRejectTasksUntilMainCompleteHandler(() => DoIt(bleDevice));
               

                break;
            case BluetoothDevice.ConnectionStates.Disconnected:
                try
                {
                    // Cancelling completes the racing TaskCompletionSource, so the gated run stops
                    // waiting and releases semaphoreMain. Cancel can throw once the using block
                    // has disposed the source, and the empty catch absorbs that.
                    semaphoreCancellationTokenSource?.Cancel();
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    PerformAdditionalDisconnectTasks(conArgs.BLEDeviceId);

                    

                }
                break;
            case BluetoothDevice.ConnectionStates.Connecting:
                connecting = true;
                break;
            case BluetoothDevice.ConnectionStates.Disconnecting:
                break;
            default:
                break;
        }
      
    }

    private static bool continueAfterSafeWait = true;
    private static readonly SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
    /// <summary>
    /// Held for the whole gated run, so a count of 0 means a run is in progress. These semaphores
    /// are static, so the gate is shared by every TestPage instance.
    /// </summary>
    private static readonly SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);

    private async Task<bool> SafeWait()
    {
        await semaphoreSafeWait.WaitAsync();
        return continueAfterSafeWait;
    }

    private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
    {
        await semaphoreRejectTasksUntilComplete.WaitAsync();
        // The reject semaphore makes checking and taking semaphoreMain a single step. A caller
        // that finds it taken releases the gate in the else branch, and its task never runs.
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

                    // Task.WhenAny ends when the task finishes or when a disconnect cancels. If
                    // cancellation wins, the gate stops waiting, but the started task is not
                    // stopped.
                    await Task.WhenAny(aTask(), completionSource.Task);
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

    public List<string> SupportedPrefixes()
    {
        return new List<string>
            {
                "onetouch"
            };
    }

    public bool isAssigning { get; set; } = false;

    private async Task DoIt(BluetoothDevice bleDevice)
    {
        if (bleDevice.Gatt.IsConnected)
        {
            await AssociateSerialNumber(bleDevice);

            // only do this if we are registering the device, not just sending data here
            if (isAssigning == false)
            {
                var serv = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
                if (serv != null)
                {
                    notifyWriter = await serv.GetCharacteristicAsync(new Guid("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));
                    try
                    {
                        // Removing the handler before adding it keeps a single subscription when
                        // DoIt runs again on the same characteristic.
                        notifyWriter.CharacteristicValueChanged -= CharacteristicValueChanged;
                    }
                    catch (Exception ex)
                    {

                    }
                    notifyWriter.CharacteristicValueChanged += CharacteristicValueChanged;
                    await notifyWriter.StartNotificationsAsync();

                    commandWriter = await serv.GetCharacteristicAsync(new Guid("af9df7a2-e595-11e3-96b4-0002a5d5c51b"));

                    if (!isPairing)
                    {
                        actionQueue.Clear();
                        // Started without await, so the loop keeps running in the background while
                        // the commands below are queued, and it ends only when stopActions is set
                        // on disconnect.
                        RunActions();

                        // The first command sets only the ACK flag; the next three set both ACK
                        // and data, so each one holds back the queue after it runs.
                        await AddToQueue(async () => { await commandWriter.WriteValueWithResponseAsync(VerioHelper.getAckCMD()); }, "VerioHelper.getAckCMD()", true, false);
                        await AddToQueue(async () => { await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTimeCMD()); }, "VerioHelper.getTimeCMD()", true, true); ;
                            await AddToQueue(async () => { await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTcounterCMD()); }, "VerioHelper.getTcounterCMD()", true, true); ;
                        await AddToQueue(async () => { await commandWriter.WriteValueWithResponseAsync(VerioHelper.getRcounterCMD()); }, "VerioHelper.getRcounterCMD()", true, true); ;
                    }

                }

            }
        }
    }

    private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
    {
        System.Console.WriteLine("Recieving Verio Reponse");

        System.Console.WriteLine("Reponse Verio Parsed");
    }

    private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
    {
        try
        {
            // Reads the standard Device Information service (0x180A) Serial Number String
            // characteristic (0x2A25) as UTF-8. A failure is reported to VSAppCenter and leaves
            // deviceSerialNumber unchanged.
            var infoService = await bleDevice.Gatt.GetPrimaryServiceAsync(BluetoothUuid.FromShortId(0x180A));
            var modelInfo = await infoService.GetCharacteristicAsync(BluetoothUuid.FromShortId(0x2A25));
            var serialBytes = await modelInfo.ReadValueAsync();
            deviceSerialNumber = Encoding.UTF8.GetString(serialBytes);
        }
        catch (Exception ex)
        {
            VSAppCenter.TrackError(ex, new Dictionary<string, string>());
        }
    }

    /// <summary>
    /// Only enqueues under the queue lock; the action runs later, when RunActions dequeues it.
    /// Async lambdas passed in become async void Actions.
    /// </summary>
    public async Task AddToQueue(Action action, string description, bool waitForACK, bool waitForData)
    {
        var newItem = new QueueActionItem()
        {
            action = action,
            description = description,
            waitForACK = waitForACK,
            waitForData = waitForData
        };

        lock (actionQueue)
        {
            actionQueue.Enqueue(newItem);
        }
        return;
    }

    public async Task RunActions()
    {
        stopActions = false;
        while (!stopActions)
        {
            // Dequeues only when neither flag is set, then copies both flags from the item. An
            // item with either flag set blocks further items until both flags are false again.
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
                    // The action starts on the thread pool without being awaited; for an async
                    // lambda, the write may still be running when the loop continues.
                    var task = new Task(item.action);
                    task.Start();
                }
            }
            await Task.Delay(500);
        }

        // On stop, both flags are reset and the queue is replaced, so the next RunActions starts
        // empty and unblocked.
        lock (actionQueue)
        {
            waitingForData = false;
            waitingForACK = false;
            actionQueue = new Queue<QueueActionItem>();
        }
    }
}
