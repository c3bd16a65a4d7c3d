using Android.Bluetooth;
using Android.Content;
using SYRETIX;

namespace RALNEVEX
{
    /// <summary>
    /// Receives the pairing requests AndroidDevice.HijackPairing registers it for, and confirms
    /// the pairing so the meter bonds without the system dialog where the platform allows it.
    /// </summary>
    public class BluetoothDiscoveryReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action != BluetoothDevice.ActionPairingRequest)
            {
                return;
            }

            var device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
            UiLogger.Log("Pairing request: " + device?.Name);
            try
            {
                device?.SetPairingConfirmation(true);
            }
            catch (Java.Lang.SecurityException)
            {
                // Only privileged apps may confirm; the system dialog then asks the user.
            }
        }
    }
}
