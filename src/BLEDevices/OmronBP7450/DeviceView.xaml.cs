/*
 * Hosts the screen for a Bluetooth blood pressure device and keeps its readings until they are
 * uploaded. The constructor sets the binding context, then Init creates the Device helper, passing
 * this view, and switches between pairing and connecting modes. Readings arrive through
 * AddCapturedViewData, which saves new ones to Dal.OmronStore and shows them in LVViewData. A
 * background loop started by StartUploadProcess submits pending store items every three seconds
 * and removes each uploaded one from the list. Dispose stops the loop through a shared flag and
 * releases the device and status handler.
 */
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.RestAPI.CRACRequest;
using static RALNEVEX.RestAPI.CRACResponse;
using System.Collections.ObjectModel;

namespace RALNEVEX.BLEDevices.OmronBP7450;

public partial class DeviceView : ContentView , IBLEDevice
{

    /// <summary>
    /// Created in Init with this view passed in, and cleared by Dispose.
    /// </summary>
    private Device device;

    /// <summary>
    /// One list row. The d-prefixed properties give string forms for binding. CaptureDateTime is
    /// also the key for duplicate checks and, with the pressures, for removal.
    /// </summary>
    public class ViewData
    {
        public int Systolic { get; set; }
        public int Diastolic { get; set; }
        public int PulseRate { get; set; }
        public int MeanArterialPressure { get; set; }
        public string CaptureDateTime { get; set; }
        public string SerialNumber { get; set; }
        public bool ErroredDate { get; set; }
        public int PatientID { get; set; }

        public string dSystolic { get { return Systolic.ToString(); } }
        public string dDiastolic { get { return Diastolic.ToString(); } }
        public string dPulseRate { get { return PulseRate.ToString(); } }
        public string dMeanArterialPressure { get { return MeanArterialPressure.ToString(); } }
        public string dCaptureDateTime { get { return CaptureDateTime; } }
    }

    private StatusHandler _statusHandler { get; set; }
    /// <summary>
    /// Raises a change notification so bindings follow a replaced handler. Dispose sets it to null.
    /// </summary>
    public StatusHandler statusHandler
    {
        get
        {
            return _statusHandler;
        }
        set
        {
            _statusHandler = value;
            OnPropertyChanged("statusHandler");
        }
    }

    /// <summary>
    /// Created on the first get of LVViewData.
    /// </summary>
    private ObservableCollection<ViewData> _LVViewData;

    /// <summary>
    /// Set by Dispose and checked once per loop pass, so the loop ends after the current upload and
    /// delay finish.
    /// </summary>
    private bool stopUploadProcess;

    /// <summary>
    /// Null means no loop is running. StartUploadProcess only starts one when it is null, and the
    /// loop resets it to null on exit so it can start again.
    /// </summary>
    private Task monitorForUploadTask;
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

    
    /// <summary>
    /// Guards LVViewData inside the main-thread callbacks that add and remove rows.
    /// </summary>
    private object LVViewDataLock = new object();

    private bool _IsConnectFrameVisible { get; set; }
    public bool IsConnectFrameVisible
    {
        get
        {
            return _IsConnectFrameVisible;
        }
        set
        {
            _IsConnectFrameVisible = value;
            OnPropertyChanged("IsConnectFrameVisible");
        }
    }

    private bool _IsPairFrameVisible { get; set; }
    public bool IsPairFrameVisible
    {
        get
        {
            return _IsPairFrameVisible;
        }
        set
        {
            _IsPairFrameVisible = value;
            OnPropertyChanged("IsPairFrameVisible");
        }
    }

    public List<string> SupportedPrefixes()
    {
        return device.SupportedPrefixes();
    }

    /// <summary>
    /// The binding context is set before InitializeComponent so XAML bindings resolve against this
    /// view. Init is started without being awaited.
    /// </summary>
    public DeviceView(BLEDevice.ViewMode viewMode) 
    {
        statusHandler = new StatusHandler();
        this.BindingContext = this;
        InitializeComponent();
        Init(viewMode);
    }

    public async Task Init(BLEDevice.ViewMode viewMode)
    {

        this.BindingContext = this;

        // Must exist before SwitchViewMode, because connecting mode reads and starts the device.
        device = new Device(this);
        
        SwitchViewMode(viewMode);
    }

    public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
    {
        // Any other ViewMode value leaves both frames as they are.
        switch(viewMode)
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

        // Shows the connect frame only when a device is already paired. Otherwise neither frame
        // shows, and listening and uploading do not start.
        IsConnectFrameVisible = await device.IsAnyPaired();

        if (IsConnectFrameVisible)
        {
            // Starts listening, then loads stored readings, then starts the upload loop.
            device.StartListening();
            device.LoadStore();
            StartUploadProcess();
        }
            
       
    }

    public Task ConnectBLE(BluetoothDevice bleDevice) => throw new NotSupportedException();

    public virtual Task StartPairing() => throw new NotSupportedException();

    public async Task ChangeStatus(string status, bool shouldBlink)
    {
        statusHandler.Status = status;
        statusHandler.ShouldBlink = shouldBlink;
    }

    public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
    {
        // Forwards the string value of the status to the string overload.
        ChangeStatus(status.Value, shouldBlink);
    }

    /// <summary>
    /// The upload loop is not awaited. It may finish its current pass after the device is cleared.
    /// </summary>
    public async Task Dispose()
    {
        device.CancelConnectTask();

        stopUploadProcess = true;

        statusHandler.Dispose();
        statusHandler = null;

        device = null;
    }

    private void PairTapped(object sender, EventArgs e)
    {
        device.StartPairing();
    }

    public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
    {
        device.StartListeningForSerialNumber(bleDevice);
    }

    public string GetSerialNumber()
    {
        return device.deviceSerialNumber;
    }

    /// <summary>
    /// The work runs on the main thread. For example, a live reading with a new time that the store
    /// does not have yet is saved and shown. A reading the store already has is shown only when
    /// isInitialLoad is true. A time already in the list is ignored.
    /// </summary>
    public void AddCapturedViewData(ViewData x, bool isInitialLoad)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lock (LVViewDataLock)
            {
                if (LVViewData.Any(y => y.dCaptureDateTime == x.dCaptureDateTime))
                    return;

                bool isAdd = isInitialLoad;

                Omron testItem = new Omron() {  Systolic=x.Systolic,
                                                Diastolic = x.Diastolic,
                                                MeanArterialPressure = x.MeanArterialPressure,
                                                PulseRate=x.PulseRate,
                                                CaptureDateTime=x.CaptureDateTime,
                                                SerialNumber=x.SerialNumber,
                                                ErroredDate=x.ErroredDate,
                                                PatientID = x.PatientID};

                // Only readings the store does not already report are saved, which makes the store
                // add idempotent.
                if(!Dal.OmronStore.HasItemWithDate(testItem))
                {
                    Dal.OmronStore.SaveChanges(testItem);

                    isAdd = true;
                }

           
                if (isAdd)
                {
                    LVViewData.Add(x);
                    OnPropertyChanged("LVViewData");
                }
            }
        });
    }

    public void RemoveCapturedValue(Omron y)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lock (LVViewDataLock)
            {
                // Takes the first row whose time, systolic and diastolic values all match, and
                // ignores pulse and mean pressure.
                var itemToRemove = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime
                                                         && x.Systolic == y.Systolic
                                                         && x.Diastolic == y.Diastolic).FirstOrDefault();

                // Just double checking that we've found it. Shouldn't be any case where we don't, but defensive programming yada yada.
                if (itemToRemove != null)
                {
                    LVViewData.Remove(itemToRemove);
                    OnPropertyChanged("LVViewData");
                }

            }
        });
    }

    /// <summary>
    /// Polls the store until stopUploadProcess is set, then clears monitorForUploadTask.
    /// </summary>
    private async Task MonitorForUploadTask()
    {
        while (!stopUploadProcess)
        {
            try
            {
                // Each pass fetches the current pending items again, so a failed item is retried
                // on the next pass.
                List<Omron> pendingItems = Dal.OmronStore.GetAllPendingUploads();

                foreach (Omron x in pendingItems)
                {
                    OmronRequest req = new OmronRequest()
                    {
                        CaptureDateTime = x.CaptureDateTime,
                        Systolic = x.Systolic,
                        Diastolic = x.Diastolic,
                        PulseRate = x.PulseRate,
                        SerialNumber = x.SerialNumber,
                        ErroredDate = x.ErroredDate,
                        PatientID = x.PatientID,
                        DeviceType = "Blood Pressure"
                    };

                    OmronResponse resp = await CRACMethods.SubmitOmron(req,Security.SOEURL);
                    // A null or failed response leaves the item pending and its row visible.
                    if (resp != null && resp.IsSuccess)
                    {
                        x.IsUploaded = true;
                        Dal.OmronStore.SaveChanges(x);
                        // Once uploaded, the reading leaves the list, so the list holds readings
                        // still awaiting upload.
                        RemoveCapturedValue(x);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the rest of this pass. It is logged, and the pass runs again
                // after the delay.
                VSAppCenter.TrackError(e, new Dictionary<string, string>());
            }

            await Task.Delay(3000);
        }

        monitorForUploadTask = null;

    }

    public async Task StartUploadProcess()
    {
        if (monitorForUploadTask == null)
        {
            // Runs the loop on the thread pool, so row changes go through MainThread in the add
            // and remove methods.
            monitorForUploadTask = Task.Run(() =>
            {
                return MonitorForUploadTask();
            });
        }
    }
    public string BLEDeviceType()
    {
        return device.BLEDeviceType();
    }

    public void SetPatientID(int patientID)
    {
        // Stored on the Device helper, not on this view.
        this.device.PatientID = patientID;
    }
}
