/*
 * Glucose meter screen that wraps a Device object, switches between a pairing layout and a
 * connected layout, lists captured readings, stores new readings locally and uploads pending ones
 * in a background loop. Init creates the Device with this view as its owner; the view mode then
 * either shows the pair prompt or, if a device is already paired, starts listening, loads the
 * store and starts uploading. Readings enter the list through AddCapturedViewData and leave it
 * through RemoveCapturedValue once the server accepts them. Both list methods run on the main
 * thread under one shared lock. Dispose stops the device, ends the upload loop and drops the
 * status handler and device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using static RALNEVEX.RestAPI.CRACRequest;

namespace RALNEVEX.BLEDevices.ReliOnPremierBLU;

public partial class DeviceView : ContentView, IBLEDevice
{
    /// <summary>
    /// Created in Init and set to null by Dispose, so the members that forward to it need Init to
    /// have run and Dispose not to have run yet.
    /// </summary>
    Device device;
    private ObservableCollection<ViewData> _LVViewData;
    private StatusHandler _statusHandler { get; set; }
    /// <summary>
    /// The setter raises a property change so bindings follow a replaced handler, including the
    /// null assigned in Dispose.
    /// </summary>
    public StatusHandler statusHandler
    {
        get { return _statusHandler; }
        set
        {
            _statusHandler = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// One list row per reading; dGlucose formats the value for display, so a Glucose of 105 shows
    /// as "105 mg/dl".
    /// </summary>
    public class ViewData
    {
        public byte[] RawData { get; set; }
        public int Glucose { get; set; }
        public string CaptureDateTime { get; set; }
        public string SerialNumber { get; set; }
        public string dGlucose
        {
            get { return Glucose.ToString() + " mg/dl"; }
        }
        public int PatientID { get; set; }
    }

    /// <summary>
    /// statusHandler and BindingContext are set before InitializeComponent so bindings resolve.
    /// Init is not awaited, so the constructor can return before view mode setup finishes.
    /// </summary>
    public DeviceView(BLEDevice.ViewMode viewMode)
    {
        statusHandler = new();
        BindingContext = this;

        InitializeComponent();

        Init(viewMode);
    }
    public async Task Init(BLEDevice.ViewMode viewMode)
    {
        BindingContext = this;
        device = new Device(this);
        SwitchViewMode(viewMode);
    }

    public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
    {
        switch (viewMode)
        {
            case BLEDevice.ViewMode.Connecting:
                await InitConnectViewMode();
                break;
            case BLEDevice.ViewMode.Pairing:
                await InitPairingViewMode();
                break;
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
        // Listening, store loading and uploading start only when a paired device exists; otherwise
        // the view shows neither frame.
        IsConnectFrameVisible = await device.IsAnyPaired();
        if (IsConnectFrameVisible == true)
        {
            device.StartListening();
            device.LoadStore();
            StartUploadProcess();
        }
    }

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
        set
        {
            _LVViewData = value;
        }
    }

    object LVViewDataLock = new object();

    /// <summary>
    /// A reading already in the list with the same CaptureDateTime string is ignored. Otherwise it
    /// is saved if the store has no item with that date. The row is shown if it was newly saved or
    /// isInitialLoad is true. For example, a live reading with isInitialLoad false whose date is
    /// already stored is not shown.
    /// </summary>
    public void AddCapturedViewData(ViewData x, bool isInitialLoad)
    {
        // Posted to the main thread because the collection is bound to the UI. The lock also keeps
        // this from interleaving with RemoveCapturedValue.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lock (LVViewDataLock)
            {
                if (LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime) == false)
                {
                    var shouldProceed = isInitialLoad;

                    var model = new RALNEVEX.DataModels.Models.ReliOnPremierBLU
                    {
                        Glucose = x.Glucose,
                        CaptureDateTime = x.CaptureDateTime,
                        SerialNumber = x.SerialNumber,
                        RawData = x.RawData,
                        PatientID = x.PatientID,
                    };

                    if (ReliOnPremierBLUStore.HasItemWithDate(model) == false)
                    {
                        ReliOnPremierBLUStore.SaveChanges(model);
                        shouldProceed = true;
                    }

                    if (shouldProceed)
                    {
                        LVViewData.Add(x);
                        OnPropertyChanged(nameof(LVViewData));
                    }
                }
            }
        });
    }

    private bool _IsConnectFrameVisible { get; set; }
    public bool IsConnectFrameVisible
    {
        get { return _IsConnectFrameVisible; }
        set
        {
            _IsConnectFrameVisible = value;
            OnPropertyChanged();
        }
    }

    private bool _IsPairFrameVisible { get; set; }
    public bool IsPairFrameVisible
    {
        get { return _IsPairFrameVisible; }
        set
        {
            _IsPairFrameVisible = value;
            OnPropertyChanged();
        }
    }

    public List<string> SupportedPrefixes() { return device.SupportedPrefixes(); }

    public Task ConnectBLE(InTheHand.Bluetooth.BluetoothDevice bleDevice)
    {
        return Task.CompletedTask;
    }

    public async Task ChangeStatus(string status, bool shouldBlink)
    {
        statusHandler.Status = status;
        statusHandler.ShouldBlink = shouldBlink;
    }
    public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
    {
        // Forwards the string value of the predefined status to the overload above.
        ChangeStatus(status.Value, shouldBlink);
    }

    bool stopUploadProcess;

    /// <summary>
    /// Setting stopUploadProcess does not end the loop at once. The loop sees it only after its
    /// current pass and 3 second delay, and then clears monitorForUploadTask.
    /// </summary>
    public async Task Dispose()
    {
        device.CancelConnectTask();
        device.StopListening();
        stopUploadProcess = true;

        statusHandler.Dispose();
        statusHandler = null;

        device = null;
    }

    public virtual Task StartPairing()
    {
        return Task.CompletedTask;
    }

    private void PairTapped(object sender, EventArgs e)
    {
        device.StartPairing();
    }

    public async Task StartListeningForSerialNumber(InTheHand.Bluetooth.BluetoothDevice bleDevice)
    {
        device.StartListeningForSerialNumber(bleDevice);
    }

    public string GetSerialNumber()
    {
        return device.deviceSerialNumber;
    }

    /// <summary>
    /// A row is removed only if both CaptureDateTime and Glucose match, and only the first such row
    /// is removed.
    /// </summary>
    public void RemoveCapturedValue(RALNEVEX.DataModels.Models.ReliOnPremierBLU y)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lock (LVViewDataLock)
            {
                var resultViewData = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Glucose == y.Glucose).FirstOrDefault();

                if (resultViewData != null)
                {
                    LVViewData.Remove(resultViewData);
                    OnPropertyChanged(nameof(LVViewData));
                }
            }
        });
    }

    /// <summary>
    /// Every 3 seconds, each pending upload is submitted. A success marks the item uploaded, saves
    /// it and removes its row. A null or failed response leaves the item pending for the next pass.
    /// An exception ends the current pass, is tracked, and the loop continues.
    /// </summary>
    private async Task MonitorForUploadTask()
    {
        while (stopUploadProcess == false)
        {
            try
            {
                List<DataModels.Models.ReliOnPremierBLU> objects = ReliOnPremierBLUStore.GetAllPendingUploads();

                foreach (DataModels.Models.ReliOnPremierBLU item in objects)
                {
                    ReliOnPremierBLURequest request = new ReliOnPremierBLURequest
                    {
                        CaptureDateTime = item.CaptureDateTime,
                        Glucose = item.Glucose,
                        SerialNumber = item.SerialNumber,
                        RawData = item.RawData,
                        PatientID = item.PatientID,
                        DeviceType = "Glucose Meter"
                    };

                    RestAPI.CRACResponse.ReliOnPremierBLUResponse response = await CRACMethods.SubmitReliOnPremierBLU(request, Security.SOEURL);

                    if (response != null)
                    {
                        if (response.IsSuccess == true)
                        {
                            item.IsUploaded = true;
                            ReliOnPremierBLUStore.SaveChanges(item);
                            RemoveCapturedValue(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }

            await Task.Delay(3000);
        }
        // Clearing the field lets a later StartUploadProcess start a new loop.
        monitorForUploadTask = null;
    }

    Task monitorForUploadTask;

    public async Task StartUploadProcess()
    {
        // The null check keeps a second loop from starting while one is running. The loop runs on
        // the thread pool.
        if (monitorForUploadTask == null)
        {
            monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
        }
    }

    public string BLEDeviceType() { return device.BLEDeviceType(); }

    public void SetPatientID(int patientID)
    {
        // Forwards the patient id to the device.
        device.PatientID = patientID;
    }
}
