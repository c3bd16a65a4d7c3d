namespace RALNEVEX
{
    public class AndroidDevice : IDevice
    {
        public string GetDocumentsPath()
        {
			// Creates the folder on first use so callers can always write to it.
			var documentsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			if (!Path.Exists(documentsDirectory))
			{
				Directory.CreateDirectory(documentsDirectory);
			}

			return documentsDirectory;
	
		}
        

		public GridLength GetStatusBarHeight()
		{
			return 0;
		}
        public void CheckForUpdate()
        {
        }

		/// <summary>
		/// Registers a high-priority receiver for pairing requests; any failure is silently
		/// ignored.
		/// </summary>
		public void HijackPairing()
		{
			try
			{
				var pairingFilter = new Android.Content.IntentFilter(global::Android.Bluetooth.BluetoothDevice.ActionPairingRequest);
				pairingFilter.Priority = (int)Android.Content.IntentFilterPriority.HighPriority;
				global::Android.App.Application.Context.RegisterReceiver(new BluetoothDiscoveryReceiver(), pairingFilter);

			}
			catch { }
		}
	}

}
