using System;
using System.Linq;
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.DataModels.ModelMethods.BLEPairedDeviceMethods;

namespace RALNEVEX.BLEDevices
{
    public abstract partial class BLEDevice
    {
        public bool IsConnecting = false;
        public CancellationTokenSource cancelToken;

        /// <summary>
        /// True when at least one paired device's name, lowercased, starts with any supported
        /// prefix; the prefixes must be lowercase to match.
        /// </summary>
        public virtual async Task<bool> IsAnyPaired()
        {
            var allPaired = await Bluetooth.GetPairedDevicesAsync();
            var thisDevice = allPaired.Where(
                x => SupportedPrefixes().Any(y => x.Name?.ToLower().StartsWith(y) == true)
            )
            .FirstOrDefault();

            return thisDevice != null;
        }

        public IBLEDevice viewPage { get; set; }

        public TaskCompletionSource<object> completionSource = new TaskCompletionSource<object>();

        public BLEDevice(IBLEDevice viewPage)
        {
            this.viewPage = viewPage;
        }

        public void CancelConnectTask()
        {
            if(cancelToken != null)
            {
                cancelToken.Cancel();
            }
        }

        /// <summary>
        /// Polls every 500 ms until Bluetooth reports available, so this never returns while the
        /// adapter stays off.
        /// </summary>
        public virtual async Task StartListening()
        {
            var availability = false;

            while (!availability)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth);

                availability = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }

            viewPage.ChangeStatus(StatusHandler.Strings.Searching);

            var allPaired = await Bluetooth.GetPairedDevicesAsync();
            // Every paired device matching a prefix is passed on; an empty list skips connecting
            // without any status change.
            var matchingDevices = allPaired.Where(
                x => SupportedPrefixes().Any(y => x.Name?.ToLower().StartsWith(y) == true)
            )
            .ToList();

            if(matchingDevices != null && matchingDevices.Count > 0)
            {
                await ConnectBLE(matchingDevices);
            }
        }

        public abstract string BLEDeviceType();

        public abstract List<string> SupportedPrefixes();

        public abstract Task ConnectBLE(BluetoothDevice bleDevice);

        /// <summary>
        /// Hands each device on to ConnectBLE in turn.
        /// </summary>
        public async Task ConnectBLE(List<BluetoothDevice> bleDevices)
        {
            foreach (var bleDevice in bleDevices)
            {
                await ConnectBLE(bleDevice);
            }
        }

        public abstract Task StartListeningForSerialNumber(BluetoothDevice bleDevice);

        public abstract Task StartPairing();

        public int PatientID { get; set; }

        public void SetPatientID(int patientID)
        {
            PatientID = patientID;
        }

        public enum ViewMode { Connecting, Pairing, Assigning }
    }
}
