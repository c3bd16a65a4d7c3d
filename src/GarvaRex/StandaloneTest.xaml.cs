/*
 * Listens for Bluetooth LE advertisements while the page is shown, connects to devices whose name
 * begins with ts4 in any case, and on each connection reads the standard serial number string and
 * subscribes to notifications from a custom characteristic. Connection state changes drive the
 * work. Connecting sets a flag that blocks further connect attempts. Connected runs the reading
 * through a gate that lets only one run at a time and drops overlapping ones. Disconnected cancels
 * the wait on that run and clears pending data. Twenty-byte notifications carry a queued time
 * stamp, five-byte ones a temperature paired with the oldest stamp, and each pair becomes a row
 * saved and listed unless its time is already there.
 */
using static RALNEVEX.Dal;
using RALNEVEX.DataModels.Models;
using RALNEVEX.BLEDevices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.Collections.ObjectModel;
using InTheHand.Bluetooth;

namespace RALNEVEX.GarvaRex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class StandaloneTest : ContentPage
{
    BluetoothLEScan bluetoothScanner;
    /// <summary>
    /// Shared by every page instance; set true when a gated run starts and false when its token is
    /// cancelled, which is what SafeWait reports.
    /// </summary>
    private static bool continueAfterSafeWait = true;
    /// <summary>
    /// Starts at zero with a maximum of one, so SafeWait blocks until something releases it.
    /// </summary>
    private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
    /// <summary>
    /// Held for the whole of a gated run; a count of zero is how the gate tells that a run is in
    /// progress.
    /// </summary>
    private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards the check-and-take on semaphoreMain so two Connected events cannot both see it free.
    /// </summary>
    private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Refers to the token source of the current or last gated run; the Disconnected case cancels
    /// it.
    /// </summary>
    private CancellationTokenSource semaphoreCancellationTokenSource;
    /// <summary>
    /// Set when a device reports Connecting and cleared only in PerformAdditionalDisconnectTasks.
    /// </summary>
    private bool Connecting;

    public StandaloneTest()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Not awaited, so the page finishes appearing while the scan is still being requested.
        Init();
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
        // A scanner kept from an earlier appearance means the handler is already attached;
        // OnDisappearing nulls it so the next appearance subscribes again.
        if (bluetoothScanner == null)
        {

            Bluetooth.AdvertisementReceived += Bluetooth_AdvertisementReceived;
            // Scan for all service types
            bluetoothScanner = await InTheHand.Bluetooth.Bluetooth.RequestLEScanAsync();
        }
    }

    private void Bluetooth_AdvertisementReceived(object sender, BluetoothAdvertisingEvent e)
    {
        // ToLower makes the prefix match ignore case, so TS4 and Ts4 names both connect;
        // advertisements with no name are skipped.
        if (e.Device != null && !string.IsNullOrEmpty(e.Device.Name) && e.Device.Name.ToLower().StartsWith("ts4"))
        {
            // Not awaited; the handler returns at once and connection results come back through
            // BleDevice_ConnectionChanged.
            ConnectBLE(e.Device);
        }
    }

    public async Task ConnectBLE(BluetoothDevice bleDevice)
    {
        // Connecting is cleared only by the disconnect, so repeated advertisements add no second
        // connect or handler.
        if (!bleDevice.Gatt.IsConnected && !Connecting)
        {
            bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
            await bleDevice.Gatt.ConnectAsync();
        }
    }

    private void BleDevice_ConnectionChanged(object sender, EventArgs e)
    {
        BluetoothDevice bleDevice = null;
        BluetoothDevice.ConnectionChangedEventArgs args = e as BluetoothDevice.ConnectionChangedEventArgs;
        // The state arrives as a string, so any value other than these four matches no case and is
        // ignored.
        switch (args.NewState)
        {
            case "Connected":
                bleDevice = sender as BluetoothDevice;
                // If a run for an earlier connection is still in the gate, this request is
                // dropped, so a device connecting meanwhile gets no serial read or subscription.
                SemaphoreRejectTasksUntilMainCompleteHandler(() =>
                {
                    return DoIt(bleDevice);
                });
                break;
            case "Connecting":
                Connecting = true;
                break;
            case "Disconnected":
                try
                {
                    // Ends the wait in the gate so semaphoreMain is released even if DoIt is stuck
                    // on the lost connection; DoIt itself keeps running.
                    semaphoreCancellationTokenSource?.Cancel();
                }
                catch (Exception ex)
                {
                    // Do nothing.  Exception generates if we are so fast, the device never received a connection status.  Not an issue.
                }
                finally
                {
                    // In finally so the Connecting flag is cleared even when Cancel throws; the
                    // call is not awaited.
                    PerformAdditionalDisconnectTasks(args.BLEDeviceId);
                }
                break;
            case "Disconnecting":
                break;
        }
    }

    private async Task<bool> SafeWait()
    {
        // Returns only after semaphoreSafeWait is released, and gives false if the current gated
        // run was cancelled in the meantime.
        await semaphoreSafeWait.WaitAsync();
        return continueAfterSafeWait;
    }

    private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
    {
        await semaphoreRejectTasksUntilComplete.WaitAsync();
        // A count of zero means a run holds semaphoreMain, so this request is dropped rather than
        // queued, and only the gate below is released.
        if (semaphoreMain.CurrentCount == 0)
        {
            // do nothing, running
        }
        else
        {
            try
            {
                await semaphoreMain.WaitAsync(); // wait for main to be complete
                // Released as soon as semaphoreMain is held, so later requests can check and be
                // turned away instead of waiting behind the whole run.
                semaphoreRejectTasksUntilComplete.Release();
                continueAfterSafeWait = true;

                using (semaphoreCancellationTokenSource = new CancellationTokenSource())
                {
                    var completionSource = new TaskCompletionSource<object>();
                    // Cancellation completes completionSource as canceled and clears
                    // continueAfterSafeWait, which lets WhenAny return before the device task
                    // ends.
                    semaphoreCancellationTokenSource.Token.Register(() =>
                    {
                        completionSource.TrySetCanceled();
                        continueAfterSafeWait = false;
                    });

                    // WhenAny does not throw for a faulted or cancelled task, so an error in DoIt
                    // still lets the finally release semaphoreMain.
                    await Task.WhenAny(aTask(), completionSource.Task);
                    // Returning skips the gate release at the end, which was already done above.
                    return;
                }
            }
            finally
            {
                semaphoreMain.Release();
            }
        }
        // Reached only when the request was dropped.
        semaphoreRejectTasksUntilComplete.Release();
    }

    private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
    {
        Connecting = false;
        // A time stamp whose temperature did not come in this session is not paired with the next
        // session's temperature.
        thermometerMeasurements.Clear();
    }

    private async Task DoIt(BluetoothDevice bleDevice)
    {
        if (bleDevice.Gatt.IsConnected)
        {
            // The serial is read first so deviceSerialNumber is set before any notification from
            // the subscription is stamped with it.
            await AssociateSerialNumber(bleDevice);

            await SendGetTemperature(bleDevice); 
        }
    }

    public string deviceSerialNumber { get; internal set; }

    private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
    {
        try
        {
            // 0x180A is the standard Device Information service and 0x2A25 its Serial Number
            // String characteristic; the bytes are decoded as UTF-8.
            byte[] bytes = await (
                await (
                await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"))
                ).GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"))
                ).ReadValueAsync();
            // Convert the bytes to a string
            deviceSerialNumber = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }
        catch (Exception e)
        {
            // On any failure deviceSerialNumber keeps whatever an earlier read left in it.
            VSAppCenter.TrackError(e, new Dictionary<String, String>());
        }
    }

    private async Task SendGetTemperature(BluetoothDevice device)
    {
        Guid CustomSubscriptionService = new Guid("0000FFB0-0000-1000-8000-00805f9b34fb");
        Guid CustomSubscriptionCharacteristic = new Guid("0000FFB2-0000-1000-8000-00805f9b34fb");
        var service = await device.Gatt.GetPrimaryServiceAsync(CustomSubscriptionService);
        GattCharacteristic characteristic = await service.GetCharacteristicAsync(CustomSubscriptionCharacteristic);
        // Removing before adding keeps the handler from being attached twice to the same
        // characteristic, and each device or reconnect with a new characteristic gets it.
        characteristic.CharacteristicValueChanged -= CharacteristicValueChanged;
        characteristic.CharacteristicValueChanged += CharacteristicValueChanged;
        didit = true;
        // Values arrive through CharacteristicValueChanged after this call; nothing is requested
        // from the device here.
        await characteristic.StartNotificationsAsync();
    }

    static String ByteArrayToString(byte[] byteArray)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < byteArray.Length; i++)
        {
            // One line per byte, used for the console log of each notification.
            sb.AppendLine($"e.Value[{i}] = {byteArray[i]}");
        }
        return sb.ToString();
    }

    ConcurrentBag<BLEDevice> Devices = new ConcurrentBag<BLEDevice>();
    object LVViewDataLock = new object();

    /// <summary>
    /// Time stamps wait here in arrival order until a temperature packet takes the oldest one.
    /// </summary>
    ConcurrentQueue<BraviFenTS42B> thermometerMeasurements = new ConcurrentQueue<BraviFenTS42B>();

    bool didit = false;
    private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
    {
        Console.WriteLine("Recieving BraviFenTS42B Reponse on ThreadID: " + Thread.CurrentThread.ManagedThreadId);
        Console.WriteLine(ByteArrayToString(e.Value));

        switch (e.Value.Length)
        {
            case 5:
                // Bytes 2 and 3 are read as a big-endian count of tenths: 0x01 and 0x6D give
                // "016D", then 365, then 36.5.
                double value = System.Convert.ToInt32(BitConverter.ToString(new byte[] { e.Value[2], e.Value[3] }).Replace("-", ""), 16) / 10.0;
                // A zero reading takes no time stamp from the queue, so that stamp pairs with the
                // next temperature instead.
                if (value > 0)
                {
                    // With no queued time stamp the temperature is dropped.
                    if (thermometerMeasurements.TryDequeue(out var pendingMeasurement))
                    {
                        pendingMeasurement.Value = value;
                        pendingMeasurement.SerialNumber = deviceSerialNumber;
                        // Every committed reading gets patient ID 171.
                        pendingMeasurement.PatientID = 171;
                        CommitMeasurement(pendingMeasurement);
                    }
                }
                break;
            case 20:
                //Build a TS42B memory structure
                int year = e.Value[3] + 2000;
                // Bytes 7, 8, 12 and 13 hold month, day, hour and minute, and byte 3 the years
                // after 2000; byte 17 equal to 1 and byte 18 equal to 2 set the two flags.
                byte month = e.Value[7];
                byte day = e.Value[8];
                byte hour = e.Value[12];
                byte minute = e.Value[13];
                bool isStandaloneMode = e.Value[17] == 1;
                bool isMemoryDataUploaded = e.Value[18] == 2;
                BraviFenTS42B ts4MeasurementSet = new BraviFenTS42B();
                try
                {
                    ts4MeasurementSet = new BraviFenTS42B(year, month, day, hour, minute, isStandaloneMode, isMemoryDataUploaded);
                    ts4MeasurementSet.SerialNumber = deviceSerialNumber;
                    thermometerMeasurements.Enqueue(ts4MeasurementSet);
                    break;
                }
                catch (Exception ex)
                {
                    // If the constructor throws, the packet is dropped and nothing is queued, so
                    // the next temperature pairs with an older stamp or none.
                    break;
                }
            default:
                break;
        }
        Console.WriteLine("Reponse BraviFenTS42B Parsed");
    }

    private void CommitMeasurement(BraviFenTS42B x)
    {
        // Passing false means the row is shown only if it is newly saved to the store.
        AddCapturedViewData(new ViewData()
        {
            CaptureDateTime = x.CaptureDateTime,
            Temperature = x.Value,
            Source = x.Source,
            Unit = x.Unit,
            SerialNumber = x.SerialNumber,
            PatientID = x.PatientID
        }, false);
    }

    public class ViewData
    {

        public Double Temperature { get; set; }
        public BraviFenTS42B.MeasurementSource Source { get; set; }
        public BraviFenTS42B.MeasurementUnit Unit { get; set; }
        public String dTemperature
        {
            get
            {
                // Uses the current culture's number format; 36.5 in Celsius shows as 36.5°C, and
                // any unit other than Fahrenheit gets °C.
                return Temperature.ToString() + (Unit == BraviFenTS42B.MeasurementUnit.Fahrenheit ? "°F" : "°C");
            }
        }
        public string CaptureDateTime { get; set; }
        public string SerialNumber { get; set; }
        public int PatientID { get; set; }
    }
    ObservableCollection<ViewData> _LVViewData;
    public ObservableCollection<ViewData> LVViewData
    {
        get
        {
            // Created on first read, so callers get an empty list rather than null unless the
            // setter stores null.
            if (_LVViewData == null)
                _LVViewData = new ObservableCollection<ViewData>();
            return _LVViewData;
        }
        set
        {
            _LVViewData = value;
        }
    }

    public void AddCapturedViewData(ViewData x, bool isInitialLoad)
    {
        // Makes the list check, store check and add one step, so two callers cannot both pass the
        // checks for the same capture time.
        lock (LVViewDataLock)
        {
            //Merge records on the same time.
            if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
            {
                // Initial loads show the row even when the store already has it; live readings are
                // shown only when saved here, so a store duplicate is neither saved nor listed.
                bool doUpdateUI = isInitialLoad;
                BraviFenTS42B itemToCompareForDuplictes = new BraviFenTS42B()
                {
                    Value = x.Temperature,
                    Source = x.Source,
                    Unit = x.Unit,
                    CaptureDateTime = x.CaptureDateTime,
                    SerialNumber = x.SerialNumber,
                    PatientID = x.PatientID,
                };
                if (BraviFenTS42BStore.HasItemWithDate(itemToCompareForDuplictes))
                {
                    //skip the data
                    //not enqueuing if already there.
                }
                else
                {
                    BraviFenTS42BStore.SaveChanges(itemToCompareForDuplictes);
                    doUpdateUI = true;
                }
                if (doUpdateUI)
                {
                    LVViewData.Add(x);
                    // The collection raises its own change events; this also signals that the
                    // property itself changed.
                    OnPropertyChanged("LVViewData");
                }
            }

        }

    }

}
