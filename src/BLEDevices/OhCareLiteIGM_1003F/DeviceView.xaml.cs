/*
 * Shows, stores and uploads readings from a paired glucose meter inside a MAUI view that binds to
 * itself. The constructor builds a Device around this view and then switches to either pairing or
 * connecting mode. In connecting mode, once a paired meter is found, the device starts listening,
 * the local store is loaded and a background upload loop starts. Readings passed to
 * AddCapturedViewData are saved to OhCareLiteIGM_1003FStore and added to LVViewData. The loop
 * submits pending rows every three seconds and removes uploaded ones from the list. Dispose stops
 * the device and sets the flag that ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using Microsoft.Maui.Controls;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using static RALNEVEX.RestAPI.CRACRequest;
using Newtonsoft.Json;

namespace RALNEVEX.BLEDevices.OhCareLiteIGM_1003F
{
    public partial class DeviceView : ContentView, IBLEDevice
    {
        /// <summary>
        /// Created in Init with this view passed in, and set to null by Dispose, so every
        /// forwarding method below needs Init to have run and Dispose not to have.
        /// </summary>
        Device device;

        ObservableCollection<ViewData> _LVViewData;

        public class ViewData
        {
            public int Glucose{ get; set; }
            public string CaptureDateTime{ get; set; }
            public string SerialNumber { get; set; }

            /// <summary>
            /// Display form of the reading; a Glucose of 105 gives "105 mg/dl".
            /// </summary>
            public string dGlucose => Glucose.ToString() + " mg/dl";

            public int PatientID { get; set; }

           
        }

        private StatusHandler _statusHandler { get; set; } 
        public StatusHandler statusHandler 
        { 
            get
            {
                return _statusHandler;
            }

            set
            {
                _statusHandler = value;
                // Raising the notification lets XAML bindings on the status pick up the new
                // handler, including the null that Dispose assigns.
                OnPropertyChanged("statusHandler");
            }
        }


        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            statusHandler = new StatusHandler();
            // Set before InitializeComponent so the bindings in the XAML resolve against this
            // view's own properties.
            this.BindingContext = this;
            InitializeComponent();
            // Not awaited, so the mode setup can still be running after the constructor returns.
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
            // Any other ViewMode value leaves both frames in their current state.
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
            // The connect frame is shown only when a paired meter exists; if none exists, no
            // listening or uploading starts.
            IsConnectFrameVisible = await device.IsAnyPaired();

            if (IsConnectFrameVisible)
            {
                device.StartListening();
                device.LoadStore();
                // The task is discarded because StartUploadProcess only starts a loop and does not
                // wait for it.
                _ = StartUploadProcess();
            }
        }

        private object LVViewDataLock = new object();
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


                // The list is touched both by capture callbacks and by the upload loop on a
                // thread-pool thread, so every add and remove runs on the UI thread and goes through
                // this lock.
                lock (LVViewDataLock)
                {
                    // Readings are treated as duplicates by their CaptureDateTime string alone, so
                    // a second reading with the same time is dropped even if its glucose differs.
                    if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
                    {
                        // On the initial load a reading is shown even if the store already has it;
                        // otherwise it is shown only when it is newly saved, so a live reading the
                        // store already holds is not added again.
                        bool isChanged = isInitialLoad;

                        var newOhCareLiteIGM_1003F = new global::RALNEVEX.DataModels.Models.OhCareLiteIGM_1003F
                                                        {
                                                           Glucose = x.Glucose, 
                                                           CaptureDateTime = x.CaptureDateTime, 
                                                           SerialNumber = x.SerialNumber,
                                                           PatientID = x.PatientID
                                                        };

                        if (!OhCareLiteIGM_1003FStore.HasItemWithDate(newOhCareLiteIGM_1003F))
                        {
                            OhCareLiteIGM_1003FStore.SaveChanges(newOhCareLiteIGM_1003F);
                            isChanged = true;
                        }

                        if (isChanged)
                        {
                            LVViewData.Add(x);
                            OnPropertyChanged("LVViewData");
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
        /// Connecting is not done through this method; the listening set up in InitConnectViewMode
        /// goes through device instead.
        /// </summary>
        public Task ConnectBLE(BluetoothDevice bleDevice)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Marked async but contains no await, so the status is updated before the returned task is
        /// handed back.
        /// </summary>
        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }

        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            ChangeStatus(status.Value, shouldBlink);
        }

        public async Task Dispose()
        {
            // The connect attempt is cancelled and listening stops before the loop flag is set.
            // The loop sees the flag only after its current pass and its three-second delay.
            device.CancelConnectTask();
            device.StopListening();

            stopUploadProcess = true;
            statusHandler.Dispose();
            statusHandler = null;
            device = null;
        }

        public virtual Task StartPairing()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Tapping the pair frame starts pairing on device, because StartPairing on this view
        /// throws.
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

        public void RemoveCapturedValue(global::RALNEVEX.DataModels.Models.OhCareLiteIGM_1003F y)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lock (LVViewDataLock)
                {
                    // Removal matches on both capture time and glucose, which is stricter than the
                    // time-only check used when adding.
                    var item = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.Glucose == y.Glucose).FirstOrDefault();
                    if (item != null)
                    {
                        LVViewData.Remove(item);
                        OnPropertyChanged("LVViewData");
                    }
                }
            });
        }

        Task monitorForUploadTask;
        bool stopUploadProcess = false;
        async Task MonitorForUploadTask()
        {
            while (!stopUploadProcess)
            {
                try
                {                    
                    // Rows whose submission fails or returns no success stay pending, so each pass
                    // retries them.
                    var list = OhCareLiteIGM_1003FStore.GetAllPendingUploads();

                    foreach (var item in list)
                    {
                        var request = new OhCareLiteIGM_1003FRequest
                        {
                            CaptureDateTime = item.CaptureDateTime,
                            Glucose = item.Glucose,
                            SerialNumber = item.SerialNumber,
                            PatientID = item.PatientID,
                            DeviceType = "Glucose Meter"
                        };

                        var response = await RALNEVEX.CRACMethods.SubmitOhCareLiteIGM_1003F(request, RALNEVEX.Security.SOEURL);

                        if (response != null && response.IsSuccess == true)
                        {
                            // The row is saved as uploaded before it is removed from the list, so
                            // it is not submitted again on the next pass.
                            item.IsUploaded = true;
                            OhCareLiteIGM_1003FStore.SaveChanges(item);
                            RemoveCapturedValue(item);
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Any error in a pass is reported and swallowed, so the loop goes on to the
                    // next pass.
                    VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                }
                
                await Task.Delay(3000);
            }

            // Clearing the field lets a later StartUploadProcess call start a fresh loop.
            monitorForUploadTask = null;
        }

        public async Task StartUploadProcess()
        {
            // The null check keeps a second call from starting a second loop while one is still
            // running.
            if (monitorForUploadTask == null)
            {
                // Task.Run runs the loop on the thread pool, which is why list changes are
                // marshalled back to the UI thread.
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }

        public string BLEDeviceType() => device.BLEDeviceType();

        public void SetPatientID(int patientID)
        {
            device.PatientID = patientID;
        }



    }
}
