/*
 * Shows a Bluetooth glucose meter's state and readings. It shows either a pairing frame or a
 * connect frame, lists captured readings, saves new ones to the local OneTouch store, and runs a
 * background loop that uploads pending rows and removes them from the list once they are accepted.
 * The constructor sets the status handler and binding context before InitializeComponent, then
 * Init creates the Device and applies the starting view mode. The reading list is shared between
 * the UI thread and the upload loop, and every change to it is posted to the main thread under
 * LVViewDataLock.
 */
using System.Collections.ObjectModel;

namespace RALNEVEX.BLEDevices.OneTouchVerioFlex;

public partial class DeviceView : ContentView , IBLEDevice
{
	/// <summary>
	/// Created in Init with this view passed in, and set to null by Dispose.
	/// </summary>
	Device device;
	ObservableCollection<VerioHelper.GlucoseReadingRx> _LVViewData;

	StatusHandler _statusHandler { get; set; }
	public StatusHandler statusHandler
	{
		get
		{
			return _statusHandler;
		}
		set
		{
			_statusHandler = value;
			// Raises the change notice so bindings follow a replaced handler, including the null
			// set in Dispose.
			OnPropertyChanged("statusHandler");
		}
	}

    /// <summary>
    /// Taken by both AddCapturedViewData and RemoveCapturedValue around every list change.
    /// </summary>
    object LVViewDataLock = new object();
    public DeviceView(BLEDevice.ViewMode viewMode)
	{
        statusHandler = new StatusHandler();
		this.BindingContext = this;

        InitializeComponent();
		// Not awaited, so the constructor returns before the view-mode setup has finished.
		Init(viewMode);
	}

    public async Task Init(BLEDevice.ViewMode viewMode)
	{
		this.BindingContext = this;
		device = new Device(this);
		SwitchViewMode(viewMode);
    }

    public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
    {
        // Any other mode leaves both frames as they are.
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
        this.IsConnectFrameVisible = false;
        this.IsPairFrameVisible = true;
        ChangeStatus(StatusHandler.Strings.ClickToPair, false);
    }

    public async Task InitConnectViewMode()
    {
        device.isAssigning = false;
        device.isPairing = false;
        this.IsPairFrameVisible = false;
        // Listening, loading the store and the upload loop start only when the device reports at
        // least one paired meter.
        this.IsConnectFrameVisible = await device.IsAnyPaired();

        if(this.IsConnectFrameVisible)
        {
            device.StartListening();
            device.LoadStore();
            StartUploadProcess();
        }
    }

    /// <summary>
    /// The getter creates an empty list on first use, so it never returns null unless a null is
    /// assigned through the setter.
    /// </summary>
    public ObservableCollection<VerioHelper.GlucoseReadingRx> LVViewData
	{
		get
		{
			if (_LVViewData == null)
			{
				_LVViewData = new ObservableCollection<VerioHelper.GlucoseReadingRx>();
			}

			return _LVViewData;
		}
		set
		{
			_LVViewData = value;
		}
	}

	public void AddCapturedViewData(VerioHelper.GlucoseReadingRx x, bool isInitialLoad)
	{
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lock (LVViewDataLock)
            {
                // A reading whose CaptureDateTime is already listed is dropped here, even if its
                // glucose value differs.
                if (LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime) == false)
                {
                    // On initial load, a reading already in the store is still shown. Otherwise
                    // only readings newly saved here appear: a stored reading that arrives again
                    // with isInitialLoad false is neither saved nor listed.
                    bool shouldAddCaptured = isInitialLoad;

                    DataModels.Models.OneTouch o = new DataModels.Models.OneTouch();
                    o.Glucose = x.mgdl;
                    o.CaptureDateTime = x.CaptureDateTime;
                    o.SerialNumber = x.SerialNumber;
                    o.PatientID = x.PatientID;

                    // Existence in the store is decided by the store's date check, so a new value
                    // with an existing time is not saved again.
                    if (Dal.OneTouchStore.HasItemWithDate(o) == false)
                    {
                        Dal.OneTouchStore.SaveChanges(o);
                        shouldAddCaptured = true;
                    }


                    if (shouldAddCaptured)
                    {
                        LVViewData.Add(x);
                        OnPropertyChanged("LVViewData");
                    }
                }
            }
        });
    }

    bool _IsConnectFrameVisible { get; set; }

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

    bool _IsPairFrameVisible { get; set; }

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

    public Task ConnectBLE(InTheHand.Bluetooth.BluetoothDevice bleDevice)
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
        // Passes the text of the Strings entry on to the string overload.
        ChangeStatus(status.Value, shouldBlink);
    }

    public async Task Dispose()
    {
        device.CancelConnectTask();
        // The upload loop checks this flag once per pass, so it stops only after its current pass
        // and delay.
        stopUploadProcess = true;
        statusHandler.Dispose();
        statusHandler = null;
        device = null;
    }

    public virtual Task StartPairing()
    {
        throw new NotImplementedException();
    }

    void PairTapped(object? sender, EventArgs e)
    {
        this.device.StartPairing();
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
    /// Matches on both time and glucose value, so a list entry whose value differs from the stored
    /// row stays on screen. The upload loop calls this off the UI thread, so the change is posted
    /// to the UI thread and takes the same lock as AddCapturedViewData.
    /// </summary>
    public void RemoveCapturedValue(DataModels.Models.OneTouch y)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lock (LVViewDataLock)
            {
                var matchdata = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime &&
                                                       x.mgdl == y.Glucose).FirstOrDefault();

                if(matchdata != null)
                {
                    LVViewData.Remove(matchdata);
                    OnPropertyChanged("LVViewData");

                }
            }
        });
    }

    Task? monitorForUploadTask;

    private async Task MonitorForUploadTask()
    {
        // Each pass submits every pending row. A row is marked uploaded, saved and taken off the
        // list only on a successful response, so failed rows stay pending and are retried in the
        // next pass, about 3 seconds later.
        while (stopUploadProcess == false)
        {
            try
            {
                List<DataModels.Models.OneTouch> pendingUploads = Dal.OneTouchStore.GetAllPendingUploads();

                foreach(var x in pendingUploads)
                {
                    var request = new RestAPI.CRACRequest.OneTouchRequest
                    {
                        CaptureDateTime = x.CaptureDateTime,
                        Glucose = x.Glucose,
                        SerialNumber = x.SerialNumber,
                        PatientID = x.PatientID,
                        DeviceType = "Glucose Meter"
                    };

                    // Submits one request at a time and awaits each response before sending the
                    // next.
                    var requestResp = await CRACMethods.SubmitOneTouch(request, Security.SOEURL);

                    if(requestResp != null && requestResp.IsSuccess)
                    {
                        x.IsUploaded = true;
                        Dal.OneTouchStore.SaveChanges(x);
                        RemoveCapturedValue(x);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the rest of the current pass, but the loop keeps running and
                // tries again after the delay.
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }

            await Task.Delay(3000);
        }
        // Cleared when the loop exits, so StartUploadProcess can create a new task afterwards.
        monitorForUploadTask = null;
    }
    bool stopUploadProcess = false;
    public async Task StartUploadProcess()
    {
        // Checking the stored task keeps repeated calls from starting a second upload loop while
        // one is running.
        if (monitorForUploadTask == null)
        {
            // Task.Run moves the loop off the UI thread, which is why RemoveCapturedValue posts
            // its change to the main thread.
            monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
        }
    }

    public string BLEDeviceType()
    {
        return this.device.BLEDeviceType();
    }

    public void SetPatientID(int patientID)
    {
        device.PatientID = patientID;
    }
}
