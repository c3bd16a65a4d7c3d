/*
 * Hosts a device view that moves a Device object into connecting or pairing mode, shows captured
 * glucose readings in a bindable list, and uploads stored readings in a background loop. The
 * constructor sets the binding context, builds the XAML and starts Init without awaiting it; Init
 * creates the Device and picks the view mode. In connect mode, finding a paired device starts
 * listening, loads the store and starts the upload loop. AddCapturedViewData saves new readings
 * and adds them to the list. The loop submits pending store entries and calls RemoveCapturedValue
 * after each success, and both list changes run on the main thread under LVViewDataLock.
 */
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using System.Collections.ObjectModel;


namespace RALNEVEX.BLEDevices.ForaPremiumV10
{
    public partial class DeviceView : ContentView, IBLEDevice
    {
        /// <summary>
        /// Created in Init and set to null by Dispose, so every member that forwards to it depends
        /// on Init having run and Dispose not yet having run.
        /// </summary>
        Device device;

        #region StatusWhenConnecting
        StatusHandler _statusHandler { get; set; }
        /// <summary>
        /// Bound from XAML, so the setter raises a change notification; Dispose disposes the
        /// handler and then sets it to null.
        /// </summary>
        public StatusHandler statusHandler
        {
            get { return _statusHandler; }
            set
            {

                _statusHandler = value;

                OnPropertyChanged(nameof(statusHandler));
            }
        }
        #endregion

        /// <summary>
        /// Shared by AddCapturedViewData and RemoveCapturedValue so that no two changes to
        /// LVViewData overlap.
        /// </summary>
        object LVViewDataLock = new object();
        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            // Assigned before InitializeComponent so that bindings created while the XAML loads
            // find a non-null handler.
            statusHandler = new StatusHandler();
            BindingContext = this;
            InitializeComponent();
            // Not awaited, so the constructor returns before the view mode is fully applied.
            _ = Init(viewMode);


        }

        public async Task Init(BLEDevice.ViewMode viewMode)
        {
            BindingContext = this;
            device = new Device(this);
            // Not awaited; in connect mode it runs synchronously up to the IsAnyPaired await.
            SwitchViewMode(viewMode);
        }

        public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
        {
            // Any ViewMode other than Connecting or Pairing leaves both frames unchanged.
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
            // Clears both flags so that a Device reused from pairing does not stay in an assign or
            // pair state.
            device.isAssigning = false;
            device.isPairing = false;
            IsPairFrameVisible = false;
            // If no paired device is found, both frames stay hidden and nothing starts listening.
            IsConnectFrameVisible = await device.IsAnyPaired();
            if (IsConnectFrameVisible)
            {
                device.StartListening();
                device.LoadStore();
                // Not awaited; StartUploadProcess does not start a second loop while one is
                // recorded.
                StartUploadProcess();

            }

        }


        #region LVViewData

        ObservableCollection<ViewData> _LVViewData;
        public class ViewData
        {
            public int Glucose { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
            /// <summary>
            /// A Glucose of 105 gives "105 mg/dl".
            /// </summary>
            public string dGlucose => Glucose.ToString() + " mg/dl";
            public int PatientID { get; set; }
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
            set { _LVViewData = value; }
        }
        /// <summary>
        /// With isInitialLoad true, an entry already in the store is still shown. With false, an
        /// entry is shown only when this call saves it.
        /// </summary>
        public void AddCapturedViewData(ViewData x, bool isInitialLoad)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lock (LVViewDataLock)
                {
                    // Duplicates are matched on the CaptureDateTime string alone, so a second
                    // reading with the same time and a different glucose is dropped.
                    if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
                    {
                        bool isNew = isInitialLoad;

                        var newCaptureValue = new global::RALNEVEX.DataModels.Models.ForaPremiumV10()
                        {
                            Glucose = x.Glucose,
                            CaptureDateTime = x.CaptureDateTime,
                            SerialNumber = x.SerialNumber,
                            PatientID = x.PatientID

                        };
                        // Saves only when the store has no item with this date, which keeps
                        // repeated deliveries from being stored twice.
                        if (!RALNEVEX.Dal.ForaPremiumV10Store.HasItemWithDate(newCaptureValue))
                        {
                            RALNEVEX.Dal.ForaPremiumV10Store.SaveChanges(newCaptureValue);
                            isNew = true;
                        }
                        if (isNew)
                        {
                            LVViewData.Add(x);
                            OnPropertyChanged(nameof(LVViewData));
                        }
                    }
                }
            });
        }

        #endregion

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

                OnPropertyChanged(nameof(IsConnectFrameVisible));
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

                OnPropertyChanged(nameof(IsPairFrameVisible));
            }
        }

        public List<string> SupportedPrefixes()
        {
            return device.SupportedPrefixes();
        }

        /// <summary>
        /// Connections go through the Device object instead; callers of this member always get
        /// NotSupportedException.
        /// </summary>
        public Task ConnectBLE(BluetoothDevice bleDevice) => throw new NotSupportedException();

        public virtual Task StartPairing() => throw new NotSupportedException();

        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            // Forwards the string Value so that both overloads set the handler the same way.
            ChangeStatus(status.Value, shouldBlink);
        }
        public async Task Dispose()
        {
            // The connect attempt and listening are stopped before the handler and device are
            // released, because both still use the device.
            device.CancelConnectTask();
            device.StopListening();
            // The loop reads this flag only at the top of each pass, so it can end up to one 3000
            // ms delay later. It then clears monitorForUploadTask.
            stopUploadProcess = true;
            statusHandler.Dispose();
            statusHandler = null;
            device = null;
        }


        /// <summary>
        /// XAML tap handler for the pair frame; it starts pairing on the device.
        /// </summary>
        void PairTapped(object sender, EventArgs e)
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
        /// Called from the upload loop off the UI thread, so the change is posted to the UI thread;
        /// the lock keeps it from racing with AddCapturedViewData on the same collection.
        /// </summary>
        public void RemoveCapturedValue(global::RALNEVEX.DataModels.Models.ForaPremiumV10 y)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lock (LVViewDataLock)
                {
                    // Matches on both capture time and glucose, so a list entry whose glucose
                    // differs from the uploaded record is kept.
                    var item = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.Glucose == y.Glucose).FirstOrDefault();
                    if (item != null)
                    {
                        LVViewData.Remove(item);
                        OnPropertyChanged(nameof(LVViewData));
                    }
                }
            });
        }



        bool stopUploadProcess;


        Task monitorForUploadTask;

        /// <summary>
        /// Each pass fetches all pending uploads and submits them one at a time, awaiting each
        /// response.
        /// </summary>
        async Task MonitorForUploadTask()
        {
            while (!stopUploadProcess)
            {
                try
                {
                    List<global::RALNEVEX.DataModels.Models.ForaPremiumV10> pendingUploads = RALNEVEX.Dal.ForaPremiumV10Store.GetAllPendingUploads();
                    foreach (var captureValue in pendingUploads)
                    {
                        var CRACReq = new global::RALNEVEX.RestAPI.CRACRequest.ForaPremiumV10Request()
                        {
                            CaptureDateTime = captureValue.CaptureDateTime,
                            Glucose = captureValue.Glucose,
                            SerialNumber = captureValue.SerialNumber,
                            PatientID = captureValue.PatientID,
                            DeviceType = "Glucose Meter"
                        };
                        var submitResponse = await RALNEVEX.CRACMethods.SubmitForaPremiumV10(CRACReq, RALNEVEX.Security.SOEURL);
                        // A null or failed response leaves IsUploaded unset, so the record comes
                        // back in the next pass and is retried.
                        if (submitResponse != null && submitResponse.IsSuccess)
                        {
                            captureValue.IsUploaded = true;
                            RALNEVEX.Dal.ForaPremiumV10Store.SaveChanges(captureValue);
                            RemoveCapturedValue(captureValue);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the current pass early; records not yet submitted are
                    // retried after the delay.
                    RALNEVEX.VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                }
                await Task.Delay(3000);
            }

            monitorForUploadTask = null;

        }
        public async Task StartUploadProcess()
        {
            if (monitorForUploadTask == null)
            {
                // Task.Run runs the loop off the UI thread, which is why RemoveCapturedValue posts
                // its change to the main thread.
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }

        }

        public string BLEDeviceType()
        {
            return device.BLEDeviceType();
        }


        public void SetPatientID(int patientID)
        {
            // Passed to the device so that its readings carry this patient; AddCapturedViewData
            // copies PatientID into the stored record.
            device.PatientID = patientID;
        }
    }

}
