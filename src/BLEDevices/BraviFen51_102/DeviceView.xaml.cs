/*
 * Shows a Bluetooth LE weight scale as a MAUI view: depending on the view mode it shows a pairing
 * frame or, when a paired device exists, a connect frame, and it hands the Bluetooth work to a
 * Device helper that keeps a reference back to this view. Captured readings are saved once to a
 * local store and added to the bound LVViewData list under LVViewDataLock. A background loop
 * started by StartUploadProcess submits pending stored records every few seconds, marks successful
 * ones as uploaded and removes them from the list. Dispose stops listening, sets the stop flag
 * that ends the loop, and releases the helper and the status handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;

namespace RALNEVEX.BLEDevices.BraviFen51_102;

public partial class DeviceView : ContentView, IBLEDevice
{
    /// <summary>
    /// Created in Init with a reference back to this view, and most members here forward to it;
    /// Dispose sets it to null, so these members are meant for the time between Init and Dispose.
    /// </summary>
    private Device device;
    private StatusHandler _statusHandler { get; set; }
    /// <summary>
    /// The setter raises a change notification so that bound status controls follow a replaced
    /// handler.
    /// </summary>
    public StatusHandler statusHandler { get { return _statusHandler; }
        set { _statusHandler = value; OnPropertyChanged("statusHandler"); } }

    private ObservableCollection<ViewData> _LVViewData;
    private object LVViewDataLock = new object();

    public DeviceView(BLEDevice.ViewMode viewMode)
    {
        // The status handler and BindingContext are set before InitializeComponent so that the
        // XAML bindings resolve against this instance with a non-null handler.
        statusHandler = new StatusHandler();
        BindingContext = this;
        InitializeComponent();
        // Init creates device before any await, so device is set when the constructor returns.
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
        // Any mode other than Connecting or Pairing leaves both frames unchanged.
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
        // Pairing itself begins only when the user taps, through PairTapped.
        ChangeStatus(StatusHandler.Strings.ClickToPair, false);
    }

    public async Task InitConnectViewMode()
    {
        device.isAssigning = false;
        device.isPairing = false;
        IsPairFrameVisible = false;
        // Listening, loading the store and the upload loop start only when a paired device is
        // found; otherwise the connect frame stays hidden.
        IsConnectFrameVisible = await device.IsAnyPaired();
        if (IsConnectFrameVisible)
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

    public void AddCapturedViewData(ViewData x, bool isInitialLoad)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lock (LVViewDataLock)
            {
                // Readings are keyed by their CaptureDateTime string, so a second reading with the
                // same time string is ignored.
                if (LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime) == false)
                {
                    // During the initial load a reading is listed even if the store already has
                    // it; a live reading is listed only when it was newly saved.
                    var isNewUploadRequired = isInitialLoad;

                    var dataToSave = new global::RALNEVEX.DataModels.Models.BraviFen51_102
                    {
                        Weight = x.Weight,
                        isLBS = x.isLBS,
                        CaptureDateTime = x.CaptureDateTime,
                        SerialNumber = x.SerialNumber,
                        PatientID = x.PatientID
                    };
                    // Saving only when the store has no item with this date keeps a reading from
                    // being stored twice.
                    if(Dal.BraviFen51_102Store.HasItemWithDate(dataToSave) == false)
                    {
                        Dal.BraviFen51_102Store.SaveChanges(dataToSave);
                        isNewUploadRequired = true;
                    }
                
                    if(isNewUploadRequired)
                    {
                        LVViewData.Add(x);
                        OnPropertyChanged("LVViewData");
                    }
                }
            }
        });
    }

    private bool _IsConnectFrameVisible { get; set; }
    public bool IsConnectFrameVisible {
        get { return _IsConnectFrameVisible; }
        set { _IsConnectFrameVisible = value; OnPropertyChanged("IsConnectFrameVisible"); }
    }

    private bool _IsPairFrameVisible { get; set; }
    public bool IsPairFrameVisible {
        get { return _IsPairFrameVisible; }
        set { _IsPairFrameVisible = value; OnPropertyChanged("IsPairFrameVisible"); }
    }
    public List<string> SupportedPrefixes() {
        return device.SupportedPrefixes();
    }


    /* Interface BLEDevice */
    ////////////////////////
    public Task ConnectBLE(BluetoothDevice bleDevice)
    {
        throw new NotImplementedException();
    }

    public async Task ChangeStatus(string status, bool shouldBlink)
    {
        statusHandler.Status = status;
        statusHandler.ShouldBlink = shouldBlink;
    }

    public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
    {
        // Forwards the string value of the named status.
        ChangeStatus(status.Value, shouldBlink);
    }

    public async Task Dispose()
    {
        // The connect task is cancelled and listening stopped before the stop flag is set and the
        // status handler is disposed.
        device.CancelConnectTask();
        device.StopListening();
        stopUploadProcess = true;

        statusHandler.Dispose();

        statusHandler = null;
        device = null;
    }

    public virtual Task StartPairing()
    {
        throw new NotImplementedException();
    }

    private void PairTapped(object sender, EventArgs e)
    {
        device.StartPairing();
    }

    public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
    {
        device.StartListeningForSerialNumber(bleDevice);
    }

    public String GetSerialNumber()
    {
        return device.deviceSerialNumber;
    }

    /* Model Classes */
    ///////////////////

    public class ViewData
    {
        public double Weight { get; set; }
        public bool isLBS { get; set; }
        public String CaptureDateTime { get; set; }
        public String SerialNumber { get; set; }
        /// <summary>
        /// Formats the weight with its unit; for example, Weight 72.5 with isLBS false gives "72.5
        /// kg".
        /// </summary>
        public String dWeight { get { return Weight.ToString() + (isLBS ? " lb" : " kg"); } }
        public int PatientID { get; set; }

    }

    public void RemoveCapturedValue(global::RALNEVEX.DataModels.Models.BraviFen51_102 y)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Called from the upload loop on a background thread, so the change is posted to the
            // UI thread, where the list is bound; it takes the same lock as AddCapturedViewData.
            lock (LVViewDataLock)
            {
                // A stored record is matched by time, weight and unit together; only the first
                // match is removed, and no match leaves the list unchanged.
                ViewData itemToRemove = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.Weight == y.Weight && x.isLBS == y.isLBS).FirstOrDefault();
                if (itemToRemove != null)
                {
                    LVViewData.Remove(itemToRemove);
                    OnPropertyChanged("LVViewData");
                }
            }   
        });
    }

    /// <summary>
    /// Set to true by Dispose; the loop checks it only at the start of each pass.
    /// </summary>
    bool stopUploadProcess;
    Task monitorForUploadTask;
    /// <summary>
    /// Each pass submits every pending record; records whose response is null or unsuccessful stay
    /// pending and are tried again on the next pass, and an exception ends that pass and is
    /// reported without stopping the loop.
    /// </summary>
    private async Task MonitorForUploadTask()
    {
        while (stopUploadProcess == false)
        {
            try
            {
                var records = Dal.BraviFen51_102Store.GetAllPendingUploads();
                foreach (var record in records)
                {
                    var request = new RestAPI.CRACRequest.BraviFen51_102Request()
                    {
                        CaptureDateTime = record.CaptureDateTime,
                        Weight = record.Weight,
                        isLBS = record.isLBS,
                        SerialNumber = record.SerialNumber,
                        PatientID = record.PatientID,
                        DeviceType = "Weight Scale"
                    };

                    // The record is marked as uploaded only after a successful response, so the
                    // server may receive the same reading again if a pass fails after the
                    // submission.
                    var submissionResponse = await CRACMethods.SubmitBraviFen51_102(request, Security.SOEURL);
                    if (submissionResponse != null) 
                    { 
                        if(submissionResponse.IsSuccess)
                        {
                            record.IsUploaded = true;
                            Dal.BraviFen51_102Store.SaveChanges(record);


                            RemoveCapturedValue(record);
                        }
                    }
                }
            }
            catch(Exception mainException)
            {
                VSAppCenter.TrackError(mainException, new Dictionary<string, string>());
            }

            // With a 3000 ms pause between passes, the loop ends at most one pass plus about three
            // seconds after the stop flag is set.
            await Task.Delay(3000);
        }
        // Clearing the task lets a later StartUploadProcess start a new loop.
        monitorForUploadTask = null;
    }

    public async Task StartUploadProcess()
    {
        if (monitorForUploadTask == null)
        {
            // Runs on the thread pool, which is why list changes from the loop are posted to the
            // main thread.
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
}
