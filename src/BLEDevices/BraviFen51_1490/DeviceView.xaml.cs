/*
 * Bluetooth blood pressure device view that shows pairing or connecting frames, lists captured
 * readings and uploads them in the background. It creates its own Device with a reference to
 * itself and forwards pairing, listening, serial number and patient ID calls to it. Readings
 * arrive through AddCapturedViewData, which saves new ones to the local store. A loop repeats
 * every three seconds: it submits pending stored records and, on success, marks each one uploaded
 * and drops it from the list. Every list change is posted to the main thread under one lock, and
 * Dispose sets the flag that ends the upload loop.
 */
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using RALNEVEX.BLEDevices;
using static RALNEVEX.Dal;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.RestAPI.CRACRequest;
using static RALNEVEX.RestAPI.CRACResponse;
using System.Collections.ObjectModel;

namespace RALNEVEX.BLEDevices.BraviFen51_1490
{
    public partial class DeviceView : ContentView, IBLEDevice
    {
        /// <summary>
        /// One reading as bound in the list; the d-prefixed properties hand the same values to
        /// bindings as strings.
        /// </summary>
        public class ViewData
        {
            public int Systolic { get; set; }
            public int Diastolic { get; set; }
            public int PulseRate { get; set; }
            public int UserId { get; set; }
            /// <summary>
            /// Kept as a string and used as the identity of a reading: AddCapturedViewData skips a
            /// reading whose value is already listed.
            /// </summary>
            public string CaptureDateTime { get; set; }

            public string SerialNumber { get; set; }
            public string dSystolic { get { return Systolic.ToString(); } }
            public string dDiastolic { get { return Diastolic.ToString(); } }
            public string dPulseRate { get { return PulseRate.ToString(); } }
            public string dCaptureDateTime { get { return CaptureDateTime; } }

            public int PatientID { get; set; }
        }

        private StatusHandler _statusHandler { get; set; }

        /// <summary>
        /// Raises a change notification so bindings follow a replaced handler; Dispose sets it to
        /// null.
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
                OnPropertyChanged(nameof(statusHandler));
            }
        }

        /// <summary>
        /// Guards every add and remove on LVViewData; both run inside main-thread callbacks.
        /// </summary>
        private object LVViewDataLock = new object();

        Device device;
        private ObservableCollection<ViewData> _LVViewData;
        /// <summary>
        /// Set only by Dispose and checked once per loop pass, so the upload loop ends after its
        /// current pass and delay.
        /// </summary>
        private bool stopUploadProcess = false;
        
        /// <summary>
        /// BindingContext is set before InitializeComponent so the XAML bindings resolve against
        /// this view; Init is started but not awaited.
        /// </summary>
        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            statusHandler = new StatusHandler();
            BindingContext = this;

            InitializeComponent();
            Init(viewMode);
        }

        public async Task Init(BLEDevice.ViewMode viewMode)
        {
            BindingContext = this;

            // The device gets this view so it can reach back into it.
            device = new Device(this);
            SwitchViewMode(viewMode);

        }

        public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
        {
            // Modes other than Connecting and Pairing leave the view unchanged.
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
            _ = ChangeStatus(StatusHandler.Strings.ClickToPair, false);
        }


        public async Task InitConnectViewMode()
        {
            // Clears any assigning or pairing state left over from an earlier pairing mode.
            device.isAssigning = false;
            device.isPairing = false;
            IsPairFrameVisible = false;
            IsConnectFrameVisible = await device.IsAnyPaired();

            //no point in searching if there isn't a paired device so just wait for it to be added via pairing
            if (IsConnectFrameVisible)
            {
                // Listening, loading stored readings and the upload loop start only when a paired
                // device exists.
                device.StartListening();
                device.LoadStore();
                _ = StartUploadProcess();
            }
        }

        public ObservableCollection<ViewData> LVViewData
        {
            // Created on first read; the setter replaces it without raising a change notification.
            get
            {
                if (_LVViewData == null)
                    _LVViewData = new ObservableCollection<ViewData>();

                return _LVViewData;
            }
            set
            {
                _LVViewData = value;

            }
        }
        /// <summary>
        /// Runs on the main thread after the caller returns. The reading is first saved to the
        /// store if no stored item has its date, and that save alone is what happens on a live
        /// capture. A live reading (isInitialLoad false) whose date is already stored is neither
        /// saved nor listed. On an initial load it is listed either way.
        /// </summary>
        public void AddCapturedViewData( ViewData x, bool isInitialLoad)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lock(LVViewDataLock) //lock for modification to avoid threading issues
                {
                    // Matches on capture date only, so two readings with the same date string
                    // count as one.
                    if (!LVViewData.Any(y => y.dCaptureDateTime == x.dCaptureDateTime)) // only add data if it doesn't already exist
                    {
                        // Starts true on initial load so stored readings are shown; otherwise it
                        // becomes true only when this call saves the item.
                        bool isNew = isInitialLoad;
                        RALNEVEX.DataModels.Models.BraviFen51_1490 capturedItem = new RALNEVEX.DataModels.Models.BraviFen51_1490()
                        {
                            Systolic = x.Systolic,
                            Diastolic = x.Diastolic,
                            PulseRate = x.PulseRate,
                            UserId = x.UserId,
                            CaptureDateTime = x.CaptureDateTime,
                            SerialNumber = x.SerialNumber,
                            PatientID = x.PatientID
                        };

                        if (!RALNEVEX.Dal.BraviFen51_1490Store.HasItemWithDate(capturedItem))
                        {
                            RALNEVEX.Dal.BraviFen51_1490Store.SaveChanges(capturedItem);
                            //if not intial load mark as new value only if it doesn't already exist and is added
                            isNew = true;
                        }

                        if( isNew) 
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
                OnPropertyChanged(nameof(IsPairFrameVisible));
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

        /// <summary>
        /// Has no awaits, so it completes before returning, and blinking is set together with the
        /// text.
        /// </summary>
        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;

        }
        /// <summary>
        /// Passes the text held in the Value of the given status entry.
        /// </summary>
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            _ = ChangeStatus(status.Value, shouldBlink);
        }
        public async Task Dispose()
        {
            // Stops the connect attempt and listening before the fields are cleared, since both go
            // through device.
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
        /// <summary>
        /// Tap handler from the XAML pair frame; starts pairing on the device.
        /// </summary>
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
        /// Removes the first list entry matching the record on date, systolic, diastolic, pulse and
        /// user ID; serial number and patient ID are not compared. With no match nothing changes.
        /// </summary>
        public void RemoveCapturedValue(RALNEVEX.DataModels.Models.BraviFen51_1490 y)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lock (LVViewDataLock) //lock for modification to avoid threading issues
                {
                    var searchVal = LVViewData.Where(x =>
                        x.CaptureDateTime == y.CaptureDateTime &&
                        x.Systolic == y.Systolic &&
                        x.UserId == y.UserId &&
                        x.PulseRate == y.PulseRate &&
                        x.Diastolic == y.Diastolic

                        ).FirstOrDefault();
                    if (searchVal != null)
                    {
                        LVViewData.Remove(searchVal);
                       OnPropertyChanged(nameof(LVViewData));
                    }
                }
            });
        }

        /// <summary>
        /// Null while no upload loop is running; StartUploadProcess uses this to start at most one.
        /// </summary>
        private Task monitorForUploadTask;
        /// <summary>
        /// Each pass reads all pending records and submits them one by one. A null or unsuccessful
        /// response leaves the record pending for the next pass. An exception ends the rest of the
        /// pass, is reported, and the loop still waits and repeats.
        /// </summary>
        private async Task MonitorForUploadTask()
        {
            while(!stopUploadProcess)
            {
                try
                {
                    //Upload BPs
                    List<RALNEVEX.DataModels.Models.BraviFen51_1490> allRecs = BraviFen51_1490Store.GetAllPendingUploads();

                    foreach(var rec in allRecs) 
                    {
                        BraviFen51_1490Request request = new BraviFen51_1490Request()
                        {
                            CaptureDateTime = rec.CaptureDateTime,
                            Systolic = rec.Systolic,
                            Diastolic = rec.Diastolic,
                            PulseRate = rec.PulseRate,
                            UserId = rec.UserId,
                            SerialNumber = rec.SerialNumber,
                            PatientID = rec.PatientID,
                            DeviceType = "Blood Pressure"
                        };
                        BraviFen51_1490Response? response = await CRACMethods.SubmitBraviFen51_1490(request, Security.SOEURL);

                        if (response != null && response.IsSuccess)
                        {
                            // Only this flag removes the record from later pending reads, and only
                            // after saving; the list entry is dropped after that.
                            rec.IsUploaded = true;
                            BraviFen51_1490Store.SaveChanges(rec);
                            RemoveCapturedValue(rec);
                        }
                    }

                }
                catch(Exception ex)
                {
                    VSAppCenter.TrackError(ex, new() { });
                }
          
                // Three seconds between passes, even when a pass uploads nothing.
                await Task.Delay(3000);
            }

            // Reached once the stop flag is seen; clearing it lets StartUploadProcess create a
            // task again.
            monitorForUploadTask = null;
        }
        public async Task StartUploadProcess()
        {
            // A second call while the loop is running does nothing.
            if (monitorForUploadTask == null)
            {
                // Runs on a thread pool thread, so RemoveCapturedValue posts its list change to the
                // UI thread.
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());

            }
        }

        public string BLEDeviceType()
        {
            return device.BLEDeviceType();
        }
        public void SetPatientID(int patientID)
        {
            // Stored on the device; readings carry their own PatientID into the store and the
            // upload request.
            device.PatientID = patientID;
        }
    }
}
