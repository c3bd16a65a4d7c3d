using InTheHand.Bluetooth;
using static RALNEVEX.BLEDevices.BLEDevice;
using static RALNEVEX.BLEDevices.StatusHandler;

namespace RALNEVEX.BLEDevices
{
    /// <summary>
    /// The base interface for new devices, extend this when making new devices
    /// </summary>
    public interface IBLEDevice
    {
        /// <summary>
        /// Should return a list of the supported prefixes for your device. Ex. { "0123-qwe-zx-12345", "0123-qwe-zx-12346" }
        /// </summary>
        List<string> SupportedPrefixes();

        /// <summary>
        /// Connects to the device and starts the pairing process.
        /// </summary>
        /// <param name="bleDevice">The InTheHand.Bluetooth.BluetoothDevice to connect to.</param>
        /// <exception cref="Exception">Connection could not be made.</exception>
        /// <returns>Task.</returns>
        Task ConnectBLE(BluetoothDevice bleDevice);

        /// <summary>
        /// Starts the pairing process for the device. Can be called to re-pair a device.
        /// </summary>
        /// <returns>Task.</returns>
        Task StartPairing();

        /// <summary>
        /// Changes the status label.
        /// </summary>
        /// <param name="status">The status to change to</param>
        /// <param name="shouldBlink">Determines whether the text should blink or not</param>
        /// <returns>Task.</returns>
        Task ChangeStatus(string status, bool shouldBlink = true);

        /// <summary>
        /// Changes the status label. This is the same as <see cref="ChangeStatus(string, bool)"/> but with a Strings enum for more efficient statues.
        /// </summary>
        /// <param name="status">The status to change to</param>
        /// <param name="shouldBlink">Determines whether the text should blink or not</param>
        /// <returns>Task.</returns>
        Task ChangeStatus(Strings status, bool shouldBlink = true);

        /// <summary>
        /// Clean up method to stop async.
        /// </summary>
        /// <returns>Task.</returns>
        Task Dispose();

        /// <summary>
        /// Reads the serial number of the device. Should call <see cref="StartUploadProcess"/> if requested serial number is this BLE device's serial number.
        /// </summary>
        /// <returns>Task.</returns>
        Task StartListeningForSerialNumber(BluetoothDevice bleDevice);

        /// <summary>
        /// Returns the serial number as string.
        /// </summary>
        /// <returns>Serial number</returns>
        string GetSerialNumber();

        /// <summary>
        /// Starts listening for data. Would start things like BloodPressure.startListening() when prompted from <see cref="StartListeningForSerialNumber"/> when the serial
        /// number matches this device's serial number
        /// </summary>
        /// <returns>Task.</returns>
        Task StartUploadProcess();

        /// <summary>
        /// Return as string which type of device. Used in the 'Connected Device' spot at the top of the app
        /// </summary>
        string BLEDeviceType();

        /// <summary>
        /// Switches the view mode.
        /// </summary>
        /// <param name="viewMode">ViewMode</param>
        /// <returns>Task.</returns>
        Task SwitchViewMode(ViewMode viewMode);
        /// <summary>
        /// Sets the patientID for upload process
        /// </summary>
        /// <param name="patientID">patient ID</param>

        void SetPatientID(int patientID);
    }
}
