/*
 * Drives a MAUI view for a pulse oximeter. It switches between a pairing frame and a connect
 * frame, and shows SpO2 and pulse readings in a bound list. New readings are saved to a local
 * store before they are shown. A background loop uploads pending readings every three seconds and
 * drops uploaded ones from the list. Add and remove both run on the main thread under a shared
 * lock. Init must create the Device before any mode switch, and Dispose ends the upload loop
 * through a flag checked once per pass.
 */
using InTheHand.Bluetooth;
using Microsoft.Maui.Controls;
using static RALNEVEX.Dal;
using RALNEVEX.DataModels.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using static RALNEVEX.BLEDevices.BLEDevice;

namespace RALNEVEX.BLEDevices.ChoiceMMedMD300CI218
{
    public partial class DeviceView : ContentView, IBLEDevice
    {
        /// <summary>
        /// Created in Init with this view passed in. Nearly every forwarding method below goes
        /// through it, and Dispose sets it to null.
        /// </summary>
        Device device;
        private StatusHandler _statusHandler { get; set; }
        /// <summary>
        /// The setter raises a change notification, so bindings follow a replaced handler,
        /// including the null that Dispose assigns.
        /// </summary>
        public StatusHandler statusHandler { get { return _statusHandler; } set { _statusHandler = value; OnPropertyChanged(nameof(statusHandler)); } }

        ObservableCollection<ViewData> _LVViewData;

        /// <summary>
        /// Set only by Dispose and read at the top of each loop pass, so the upload loop exits only
        /// after its current pass and its three-second delay finish.
        /// </summary>
        bool stopUploadProcess = false;
        /// <summary>
        /// Non-null while the upload loop exists, which stops StartUploadProcess from starting a
        /// second loop; the loop clears it on exit so a later start can run again.
        /// </summary>
        Task monitorForUploadTask;

        /// <summary>
        /// CaptureDateTime is the only key for duplicate checks when adding; removal also matches
        /// SPo2 and Pulse.
        /// </summary>
        public class ViewData
        {
            public double SPo2 { get; set; }
            public int Pulse { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
            public int PatientID { get; set; }
        }

        /// <summary>
        /// Shared by AddCapturedViewData and RemoveCapturedValue so list edits from both never
        /// interleave.
        /// </summary>
        object LVViewDataLock = new object();

        /// <summary>
        /// BindingContext is set before InitializeComponent so XAML bindings resolve against this
        /// view's own properties; Init is started without being awaited.
        /// </summary>
        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            statusHandler = new StatusHandler();
            this.BindingContext = this;
            InitializeComponent();            
            Init(viewMode);
        }

        public async Task Init(ViewMode viewMode)
        {
            this.BindingContext = this;
            device = new Device(this);
            SwitchViewMode(viewMode);
        }

        public async Task SwitchViewMode(ViewMode viewMode)
        {
            switch (viewMode)
            {
                case ViewMode.Connecting:
                    await InitConnectViewMode();
                    break;
                case ViewMode.Pairing:
                    await InitPairingViewMode();
                    break;
            }
        }

        /// <summary>
        /// Hides the connect frame, shows the pair frame and shows a steady, non-blinking prompt.
        /// </summary>
        public async Task InitPairingViewMode()
        {            
            IsConnectFrameVisible = false;
            IsPairFrameVisible = true;
            ChangeStatus(StatusHandler.Strings.ClickToPair, false);
        }

        /// <summary>
        /// Clears the device's assigning and pairing flags. The connect frame appears only when a
        /// device is already paired, and only then do listening, the store load and the upload loop
        /// start.
        /// </summary>
        public async Task InitConnectViewMode()
        {
            device.isAssigning = false;
            device.isPairing = false;
            IsPairFrameVisible = false;
            IsConnectFrameVisible = await device.IsAnyPaired();           
            if (IsConnectFrameVisible)
            {
                // load the ble handlers
                device.StartListening();
                device.LoadStore();
                StartUploadProcess();
            }
        }

        public ObservableCollection<ViewData> LVViewData
        {
            get
            {
                // Created on first read, so bindings and LINQ queries never see null.
                if (_LVViewData == null) { _LVViewData = new ObservableCollection<ViewData>(); }
                return _LVViewData;
            }
            set
            {
                _LVViewData = value;
            }
        }

        /// <summary>
        /// The work is queued to the main thread, so this returns before the reading is stored or
        /// shown.
        /// </summary>
        public void AddCapturedViewData(ViewData x, bool isInitialLoad)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Upload work runs on a pool thread while captures arrive from Bluetooth callbacks, so
                // both add and remove run on the UI thread and take this lock before touching the list.
                lock (LVViewDataLock)
                {
                    Console.WriteLine("AddCapturedViewData: trying");
                    // First check that it isn't already there
                    // is this SpO2 value already recorded?
                    if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
                    {
                        // Rows from an initial load are shown even when already stored. A live
                        // capture is shown only if it was newly saved; for example, a stored
                        // reading arriving with isInitialLoad false is neither saved nor shown.
                        bool shouldAddToUI = isInitialLoad;                    
                        Console.WriteLine("AddCapturedViewData: passed datetime check");
                        DataModels.Models.ChoiceMMedMD300CI218 tempStore = new DataModels.Models.ChoiceMMedMD300CI218() { SPo2 = x.SPo2, Pulse = x.Pulse, CaptureDateTime = x.CaptureDateTime, SerialNumber = x.SerialNumber, PatientID = x.PatientID };
                        if (!ChoiceMMedMD300CI218Store.HasItemWithDate(tempStore))
                        {
                            Console.WriteLine("AddCapturedViewData: passed has entry check");
                            ChoiceMMedMD300CI218Store.SaveChanges(tempStore);
                            shouldAddToUI = true;
                        }
                        if (shouldAddToUI)
                        {
                            LVViewData.Add(x);
                            OnPropertyChanged(nameof(LVViewData));
                        }
                    }
                    Console.WriteLine("AddCapturedViewData: done");
                }
            });
        }

        private bool _IsConnectFrameVisible { get; set; }
        public bool IsConnectFrameVisible
        {
            get { return _IsConnectFrameVisible; }
            set { _IsConnectFrameVisible = value; OnPropertyChanged(nameof(IsConnectFrameVisible)); }
        }

        private bool _IsPairFrameVisible { get; set; }
        public bool IsPairFrameVisible
        {
            get { return _IsPairFrameVisible; }
            set { _IsPairFrameVisible = value; OnPropertyChanged(nameof(IsPairFrameVisible)); }
        }

        public List<string> SupportedPrefixes()
        {
            return device.SupportedPrefixes();
        }

        public Task ConnectBLE(BluetoothDevice bleDevice) => throw new NotSupportedException();

        public virtual Task StartPairing() => throw new NotSupportedException();

        /// <summary>
        /// Writes both fields straight onto the handler; nothing here is awaited.
        /// </summary>
        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }

        /// <summary>
        /// Forwards the string Value of the strongly typed status to the overload above.
        /// </summary>
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            ChangeStatus(status.Value, shouldBlink);
        }

        /// <summary>
        /// Connect and listening work stop before the upload flag is raised; the handler is
        /// disposed and cleared, and device is nulled last.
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

        #region Pairing Press
        /// <summary>
        /// Forwards the tap to the device, which runs the pairing flow; this view's StartPairing
        /// itself throws.
        /// </summary>
        private void PairTapped(object sender, EventArgs e)
        {
            device.StartPairing();
           
        }
        #endregion


        public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            device.StartListeningForSerialNumber(bleDevice);
        }

        public string GetSerialNumber()
        {
            return device.deviceSerialNumber;
        }

        /// <summary>
        /// Takes the first row matching timestamp, SPo2 and Pulse. If no row matches, the list is
        /// left unchanged and no notification is raised.
        /// </summary>
        public void RemoveCapturedValue(DataModels.Models.ChoiceMMedMD300CI218 y)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lock (LVViewDataLock)
                {
                    // Remove from UI                
                    ViewData dataToRemove = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.SPo2 == y.SPo2 && x.Pulse == y.Pulse).FirstOrDefault();                
                    if (dataToRemove != null)
                    {
                        LVViewData.Remove(dataToRemove);
                        OnPropertyChanged(nameof(LVViewData));
                    }                
                }
            });
        }

        /// <summary>
        /// Each pass loads pending records and submits them one at a time. On success, a record is
        /// marked uploaded, saved and removed from the list. A failed or null response leaves the
        /// record untouched for a later pass. An exception skips the rest of that pass, is
        /// reported, and the loop carries on after the delay.
        /// </summary>
        private async Task MonitorForUploadTask()
        {
            // Handle uploading pending readings in the database
            while (!stopUploadProcess)
            {
                try
                {
                    // get all the data hasn't been uploaded yet
                    List<DataModels.Models.ChoiceMMedMD300CI218> records = ChoiceMMedMD300CI218Store.GetAllPendingUploads();

                    // process one at a time
                    foreach (DataModels.Models.ChoiceMMedMD300CI218 r in records)
                    {
                        // make a cloud save call
                        RestAPI.CRACRequest.ChoiceMMedMD300CI218Request request = new RestAPI.CRACRequest.ChoiceMMedMD300CI218Request()
                        {
                            CaptureDateTime = r.CaptureDateTime,
                            SPo2 = r.SPo2,
                            Pulse = r.Pulse,
                            SerialNumber = r.SerialNumber,
                            PatientID = r.PatientID,
                            DeviceType = "Pulse Oximeter"
                        };
                        // Security.SOEURL is passed as the target for the submit call.
                        RestAPI.CRACResponse.ChoiceMMedMD300CI218Response response = await CRACMethods.SubmitChoiceMMedMD300CI218(request, Security.SOEURL);

                        if (response != null && response.IsSuccess)
                        {
                            // mark as uploaded
                            r.IsUploaded = true;
                            ChoiceMMedMD300CI218Store.SaveChanges(r);
                            // remove from UI                            
                            RemoveCapturedValue(r);
                        }
                    }

                }
                catch (Exception e)
                {
                    VSAppCenter.TrackError(e, new Dictionary<string, string>());
                }
                // Fixed three-second pause between passes, including after an error.
                await Task.Delay(3000);
            }

            // Reached only after stopUploadProcess is set; clearing the reference lets
            // StartUploadProcess launch a new loop.
            monitorForUploadTask = null;
        }

        public async Task StartUploadProcess()
        {
            if (monitorForUploadTask == null)
            {
                // Runs the loop on a pool thread so the awaited uploads and database calls stay
                // off the UI thread.
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }

        public string BLEDeviceType()
        {
            return device.BLEDeviceType();
        }

        /// <summary>
        /// Stored on the device, which holds the patient ID.
        /// </summary>
        public void SetPatientID(int patientID)
        {
            device.PatientID = patientID;
        }
    }
}
