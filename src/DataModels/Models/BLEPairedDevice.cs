/*
 * Defines the SQLite rows stored for paired devices and for two device readings; every table class
 * inherits from the shared base, so each row gets an auto-incremented Id plus capture time, serial
 * number, raw bytes, patient, device type and an upload flag.
 */
using System;

using SQLite;

namespace RALNEVEX.DataModels.Models
{
	public class BaseModelProperties
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public bool IsUploaded { get; set; }
		public string CaptureDateTime { get; set; }
		public string SerialNumber { get; set; }
		public byte[] RawData { get; set; }
		public Int32 PatientID { get; set; }
		public string DeviceType { get; set; }
	}

	[Table("blepaireddevice")]
	public class BLEPairedDevice : BaseModelProperties
	{
		public string bleDeviceType { get; set; }
	}


	[Table("forapremiumv10")]
	public class ForaPremiumV10 : BaseModelProperties
	{

		public int Glucose { get; set; }
	}

	[Table("choicemmedmd300ci218")]
	public class ChoiceMMedMD300CI218 : BaseModelProperties
	{
		public double SPo2 { get; set; }
		public int Pulse { get; set; }
	}

}
