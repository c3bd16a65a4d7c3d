/*
 * Displays glucose readings from a paired meter and uploads them to a server in the background.
 * The constructor picks a pairing or a connecting mode. In connecting mode with a paired meter,
 * the wrapped Device starts listening and loads stored readings, and a pool-thread loop starts
 * polling the local store for pending uploads. Readings reach the view through
 * AddCapturedViewData, which saves unseen ones and lists them in LVViewData; the upload loop takes
 * each reading off the list once the server accepts it. Dispose stops listening and ends that
 * loop.
 */
using System.Collections.ObjectModel;
using InTheHand.Bluetooth;
using Microsoft.Maui.Controls;
using RALNEVEX.BLEDevices.TrueMetrixAir;
using RALNEVEX.DataModels.Models;

namespace RALNEVEX.BLEDevices.TrueMetrixAir;

public partial class DeviceView : ContentView, IBLEDevice
{
    private Device device;
    private ObservableCollection<ViewData> _LVViewData;
    /// <summary>
    /// The upload loop checks this before each pass; once Dispose sets it, the loop exits after its
    /// current pass and delay.
    /// </summary>
    private bool stopUploadProcess = false;
    /// <summary>
    /// Holds the running upload loop so StartUploadProcess does not start a second one; the loop
    /// sets it back to null when it exits.
    /// </summary>
    private Task monitorForUploadTask;
    StatusHandler _statusHandler { get; set; }
    public StatusHandler statusHandler
    {
        get => _statusHandler;
        set { _statusHandler = value; OnPropertyChanged(nameof(statusHandler)); }
    }

    /// <summary>
    /// This lock guards LVViewData, which is changed both by incoming readings and by the upload
    /// loop running on a pool thread; both post their changes to the UI thread.
    /// </summary>
    private object LVViewDataLock = new object();

    /// <summary>
    /// BindingContext is set before InitializeComponent so the XAML bindings resolve against this
    /// view as they are created.
    /// </summary>
    public DeviceView(BLEDevice.ViewMode viewMode)
    {
        statusHandler = new StatusHandler();
        BindingContext = this;
        InitializeComponent();

        Init(viewMode);
    }

    #region Async methods

    public async Task Init(BLEDevice.ViewMode viewMode)
    {
        BindingContext = this;
        device = new(this);

        SwitchViewMode(viewMode);
    }

    public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
    {
        switch (viewMode)
        {
            case BLEDevice.ViewMode.Connecting:
                await InitConnectViewMode(); break;
            case BLEDevice.ViewMode.Pairing:
                await InitPairingViewMode(); break;
        }
    }
    public async Task InitPairingViewMode()
    {
        IsConnectFrameVisible = false;
        IsPairFrameVisible = true;
        ChangeStatus(StatusHandler.Strings.ClickToPair, false);
    }
    public async Task InitConnectViewMode()
    {
        device.isAssigning = false;
        device.isPairing = false;
        IsPairFrameVisible = false;
        // The connect frame is shown only when some meter is already paired, and only then do
        // listening, store loading and uploading begin.
        IsConnectFrameVisible = await device.IsAnyPaired();
        if (IsConnectFrameVisible)
        {
            device.StartListening();
            device.LoadStore();
            StartUploadProcess();
        }
    }

    /// <summary>
    /// Created empty on first read, so bindings and callers never see null.
    /// </summary>
    public ObservableCollection<ViewData> LVViewData
    {
        get
        {
            if (_LVViewData == null)
            {
                _LVViewData = new ObservableCollection<ViewData>();
            }
            return _LVViewData;
        }
        set => _LVViewData = value;
    }
    public void AddCapturedViewData(ViewData x, bool isInitialLoad)
    {
        // Both add and remove post to the main thread because the bound collection must change
        // there, whichever thread reported the reading.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lock (LVViewDataLock)
            {
                // Readings are deduplicated by their CaptureDateTime string alone, so a second
                // reading with the same timestamp is dropped even if its glucose differs.
                if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
                {
                    // A reading is listed when isInitialLoad is true, or when it was just saved
                    // because the store had no item with its date. For example, with isInitialLoad
                    // false and the date already stored, nothing is saved or listed.
                    bool ignoreInitialLoadFlag = isInitialLoad;
                    DataModels.Models.TrueMetrixAir c = new DataModels.Models.TrueMetrixAir()
                    {
                        Glucose = x.Glucose,
                        CaptureDateTime = x.CaptureDateTime,
                        SerialNumber = x.SerialNumber,
                        RawData = x.RawData,
                        PatientID = x.PatientID,
                    };
                    if (!Dal.TrueMetrixAirStore.HasItemWithDate(c))
                    {
                        Dal.TrueMetrixAirStore.SaveChanges(c);
                        ignoreInitialLoadFlag = true;
                    }
                    if (ignoreInitialLoadFlag)
                    {
                        LVViewData.Add(x);
                        OnPropertyChanged(nameof(LVViewData));
                    }
                }
            }
        });
    }
    #endregion

    #region Frames visibilty
    bool _IsConnectFrameVisible { get; set; }
    public bool IsConnectFrameVisible
    {
        get => _IsConnectFrameVisible;
        set { _IsConnectFrameVisible = value; OnPropertyChanged(nameof(IsConnectFrameVisible)); }
    }
    bool _IsPairFrameVisible { get; set; }
    public bool IsPairFrameVisible
    {
        get => _IsPairFrameVisible;
        set { _IsPairFrameVisible = value; OnPropertyChanged(nameof(IsPairFrameVisible)); }
    }
    #endregion

    public List<string> SupportedPrefixes() => device.SupportedPrefixes();
    public Task ConnectBLE(BluetoothDevice bleDevice) => throw new NotImplementedException();

    #region StatusHandler
    public async Task ChangeStatus(string status, bool shouldBlink)
    {
        statusHandler.Status = status;
        statusHandler.ShouldBlink = shouldBlink;
    }
    /// <summary>
    /// Forwards the enum's Value text to the string overload.
    /// </summary>
    public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
    {
        ChangeStatus(status.Value, shouldBlink);
    }
    #endregion

    public async Task Dispose()
    {
        device.CancelConnectTask();
        device.StopListening();
        stopUploadProcess = true;

        statusHandler.Dispose();
        statusHandler = null;
        device = null;
    }

    public virtual Task StartPairing() => throw new NotImplementedException();

    private void PairTapped(object sender, EventArgs e)
    {
        device.StartPairing();
    }
    public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
    {
        device.StartListeningForSerialNumber(bleDevice);
    }
    public string GetSerialNumber() => device.deviceSerialNumber;

    /// <summary>
    /// Matches on both capture time and glucose, so a listed reading with the same time but another
    /// value stays.
    /// </summary>
    public void RemoveCapturedValue(DataModels.Models.TrueMetrixAir y)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lock (LVViewDataLock)
            {
                var item = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.Glucose == y.Glucose).FirstOrDefault();
                if (item != null)
                {
                    LVViewData.Remove(item);
                    OnPropertyChanged(nameof(LVViewData));
                }
            }
        });
    }

    async Task MonitorForUploadTask()
    {
        // Each pass reads all pending uploads and submits them one at a time. A failed or null
        // response leaves the item pending, so it is retried on a later pass.
        while (!stopUploadProcess)
        {
            try
            {
                var itemsToUpload = Dal.TrueMetrixAirStore.GetAllPendingUploads();
                foreach (var item in itemsToUpload)
                {
                    RestAPI.CRACRequest.TrueMetrixAirRequest request = new RestAPI.CRACRequest.TrueMetrixAirRequest()
                    {
                        RawData = item.RawData,
                        CaptureDateTime = item.CaptureDateTime,
                        Glucose = item.Glucose,
                        SerialNumber = item.SerialNumber,
                        PatientID = item.PatientID,
                        DeviceType = "Glucose Meter"
                    };

                    var response = await CRACMethods.SubmitTrueMetrixAir(request, Security.SOEURL);
                    if (response != null && response.IsSuccess)
                    {
                        // The item is marked uploaded and saved before it leaves the list, so the
                        // next pass no longer finds it among pending uploads.
                        item.IsUploaded = true;
                        Dal.TrueMetrixAirStore.SaveChanges(item);
                        RemoveCapturedValue(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the current pass, is reported, and the loop carries on after
                // the usual delay instead of stopping.
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
            // Sets the polling interval: one pass at most every three seconds, plus the time the
            // submissions take.
            await Task.Delay(3000);
        }
        monitorForUploadTask = null;
    }

    public async Task StartUploadProcess()
    {
        if (monitorForUploadTask == null)
        {
            // Task.Run puts the loop on a pool thread, so its waits on the server do not hold up
            // the UI thread.
            monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
        }
    }

    public string BLEDeviceType()
    {
        return device.BLEDeviceType();
    }

    public void SetPatientID(int patientID)
    {
        device.PatientID = patientID;
    }

    public class ViewData
    {
        public byte[] RawData { get; set; }
        public int Glucose { get; set; }
        public string CaptureDateTime { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Display text for the reading; a Glucose of 105 shows as "105 mg/dl".
        /// </summary>
        public string dGlucose => Glucose.ToString() + " mg/dl";

        public int PatientID { get; set; }
    }
}
