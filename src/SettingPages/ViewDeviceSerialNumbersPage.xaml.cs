/*
 * While shown, the page matches the app's device views against Bluetooth-paired devices and stored
 * pairing records. It starts each matched device listening, then polls every 700 ms until each one
 * reports a serial number. Each new serial number is sent in a device request for the current user
 * and added to a bound list that holds each serial number once. Status text and blinking go
 * through statusHandler. OnAppearing creates the cancellation source that OnDisappearing cancels
 * to stop the polling loop.
 */
using InTheHand.Bluetooth;
using RALNEVEX.BLEDevices;
using static RALNEVEX.Dal;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.RestAPI.CRACRequest;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RALNEVEX.SettingPages;

public partial class ViewDeviceSerialNumbersPage : ContentPage, INotifyPropertyChanged
{
    public class ViewData
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// One polling entry per matched device; pairedDevice is null for entries that come from the
    /// store, and an empty serialNumber means the entry is still pending.
    /// </summary>
    public class PairInfo
    {
        public BluetoothDevice pairedDevice { get; set; }
        public IBLEDevice device { get; set; }
        public string serialNumber { get; set; }
        public bool startedListening { get; set; }
    }

    private bool _showActivityIndicator;
    public ViewDeviceSerialNumbersPage()
	{
        statusHandler = new BLEDevices.StatusHandler();
		InitializeComponent();
    }

    public event PropertyChangedEventHandler PropertyChanged;

	protected void RaisePropertyChangedEvent(string propertyName)
	{
		var handler = PropertyChanged;
		if (handler != null)
			handler(this, new PropertyChangedEventArgs(propertyName));
	}

    public bool ShowActivityIndicator
    {
        get => _showActivityIndicator;
        set
        {
            _showActivityIndicator = value;
            RaisePropertyChangedEvent(nameof(ShowActivityIndicator));
        }
    }
    /// <summary>
    /// Both properties are set synchronously, so the returned task is already complete.
    /// </summary>
    public async Task ChangeStatus(string status, bool shouldBlink)
    {
        statusHandler.Status = status;
        statusHandler.ShouldBlink = shouldBlink;
    }

    public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
    {
        // Not awaited, but the other overload contains no await, so it finishes before this
        // returns.
        ChangeStatus(status.Value, shouldBlink);
    }

    private BLEDevices.StatusHandler _statusHandler { get; set; }
    public BLEDevices.StatusHandler statusHandler
    {
        get { return (_statusHandler); }
        set
        {
            _statusHandler = value;
            OnPropertyChanged("statusHandler");
        }
    }

    List<PairInfo> pairInfos;
    CancellationTokenSource listening;
    protected override async void OnAppearing()
    {
        // The page binds to its own properties, such as the indicator, the list and the status
        // handler.
        BindingContext = this;
        base.OnAppearing();
        listening = new CancellationTokenSource();
        try
        {
            // Awaited on the UI thread, where the list and the indicator are bound; the page has
            // already appeared.
            await StartListeningForSerialNumbers(listening.Token);
        }
        catch (Exception ex)
        {
            // The error is tracked with no extra properties, the spinner is hidden, and the
            // exception message becomes the status.
            VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            ShowActivityIndicator = false;
            await ChangeStatus(ex.Message, false);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Polling stops with the page; the next appearance starts it again.
        listening.Cancel();
    }

    private ObservableCollection<ViewData> _LVViewData;
    public ObservableCollection<ViewData> LVViewData
    {
        get
        {
            // Created on first read, so the getter stays non-null unless the setter assigns null;
            // the setter raises no change event.
            if (_LVViewData == null)
            {
                _LVViewData = new ObservableCollection<ViewData>();
            }
            return _LVViewData;
        }
        set { _LVViewData = value; }
    }

    public void AddViewData(ViewData x)
    {
        // Rows are keyed by serial number: two devices reporting the same serial number give one
        // row.
        if(!LVViewData.Any(y => y.SerialNumber == x.SerialNumber))
        {
            LVViewData.Add(x);
            this.OnPropertyChanged(nameof(LVViewData));
        }
    }

    public async Task StartListeningForSerialNumbers(CancellationToken token)
    {
        await ChangeStatus(StatusHandler.Strings.Initializing, false);


        List<IBLEDevice> devices = new List<IBLEDevice>{};

        foreach (ContentView d in Devices.listOfDevices)
        {
            devices.Add(d as IBLEDevice);
        }

        var pairedDevices = await Bluetooth.GetPairedDevicesAsync();

        
        List<BLEPairedDevice> blePairedDevices = BLEPairedDeviceStore.GetAll();




        pairInfos = new List<PairInfo>();

        // Cross join of paired devices with device views. A pair is kept when the lowercased
        // paired name starts with any supported prefix; for example, "Abc-1" matches the prefix
        // "abc". A null Name yields null, not true, so it is dropped.
        pairInfos = pairedDevices.SelectMany(pd => devices, (pd, d) 
            => new { pd, d })
            .Where(x => x.d.SupportedPrefixes().Any(sd => x.pd.Name?.ToLower().StartsWith(sd) == true))
            .Select(x => new PairInfo { pairedDevice = x.pd, device = x.d, startedListening = false }).ToList();

        // Adds every device view whose type has a stored pairing record. The same view can also
        // have an entry from the join above.
        pairInfos.AddRange(devices.Where(d => blePairedDevices.Any(x => x.bleDeviceType == d.BLEDeviceType()))
            .Select(d => new PairInfo { pairedDevice = null, device = d, startedListening = false }).ToList());

        if(pairInfos.Count > 0)
        {
            await ChangeStatus(StatusHandler.Strings.Searching, true);

            // Keeps polling while the page is shown and any entry lacks a serial number, so it
            // finishes only after every matched device has reported one.
            while (!token.IsCancellationRequested && pairInfos.Any(x => String.IsNullOrEmpty(x.serialNumber)))
            {
                foreach (PairInfo p in pairInfos)
                {
                    // startedListening ensures each entry starts listening only once across
                    // passes.
                    if (!p.startedListening)
                    {
                        p.device.StartListeningForSerialNumber(p.pairedDevice);
                        p.startedListening = true;
                    }
                    if (String.IsNullOrEmpty(p.serialNumber))
                    {
                        // Null or empty leaves the entry pending, so it is polled again on the
                        // next pass.
                        p.serialNumber = p.device.GetSerialNumber();
                        if(!string.IsNullOrEmpty(p.serialNumber))
                        {
                            ShowActivityIndicator = true;
                            // Store entries have no paired device, so they are shown by device
                            // type.
                            var v = new ViewData { SerialNumber = p.serialNumber, Name = p.pairedDevice == null ? p.device.BLEDeviceType(): p.pairedDevice.Name  };

                            // Awaited before the row is added; if the request throws, the loop
                            // ends and OnAppearing's catch reports it.
                            await CRACMethods.DeviceRequest(new RALNEVEX.RestAPI.CRACRequest.DeviceRequest { SerialNumber = v.SerialNumber }, Security.CurrentUser);
                            AddViewData(v);
                            ShowActivityIndicator = false;
                        }
                    }
                }
                // Pauses 700 ms between polling passes.
                await Task.Delay(700);
            }

            await ChangeStatus("All serial numbers captured", false);

        }
        else
        {
            await ChangeStatus(StatusHandler.Strings.NoPairedDevices.Value, false);
        }
    }
}
