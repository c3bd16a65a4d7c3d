namespace RALNEVEX
{
    /// <summary>
    /// The OneTouch Verio protocol on F7A2 (commands) and F7A3 (replies). A frame is
    /// 01 | 02 LEN 00 03 body 03 CRClo CRChi: LEN counts the bytes after the 01, and the CRC is
    /// CRC-16/CCITT-FALSE over 02..03. parseMessage drives the download: it clears the caller's
    /// wait flags, acks every data frame and queues the record requests through the caller.
    /// </summary>
    public static class VerioHelper
    {
        public static int last_request_record = 0;
        public static int last_received_record = 0;
        public static int highest_record_number = -1;
        public static int number_of_records = -1;

        // The meter counts seconds from 1999-12-31 23:59:59 on its own wall clock.
        static readonly DateTime meterEpoch = new DateTime(1999, 12, 31, 23, 59, 59);

        public class GlucoseReadingRx
        {
            public int mgdl { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
            public int PatientID { get; set; }
        }

        public static byte[] getAckCMD()
        {
            return new byte[] { 0x81 };
        }

        public static byte[] getTimeCMD()
        {
            return Frame(0x20, 0x02);
        }

        /// <summary>Asks for the highest record number written so far.</summary>
        public static byte[] getTcounterCMD()
        {
            return Frame(0x0A, 0x02, 0x06);
        }

        /// <summary>Asks for the number of records held.</summary>
        public static byte[] getRcounterCMD()
        {
            return Frame(0x27, 0x00);
        }

        static byte[] getRecordCMD(int number)
        {
            return Frame(0xB3, (byte)number, (byte)(number >> 8));
        }

        static byte[] Frame(params byte[] body)
        {
            var frame = new List<byte> { 0x01, 0x02, (byte)(body.Length + 7), 0x00, 0x03 };
            frame.AddRange(body);
            frame.Add(0x03);
            ushort crc = Crc(frame, 1, frame.Count);
            frame.Add((byte)crc);
            frame.Add((byte)(crc >> 8));
            return frame.ToArray();
        }

        static ushort Crc(IList<byte> data, int start, int end)
        {
            ushort crc = 0xFFFF;
            for (int i = start; i < end; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Handles one notification. sender is the OneTouch Device or OneTouchBLE: both have public
        /// waitingForACK, waitingForData, commandWriter and AddToQueue. Returns the reading of a
        /// record reply, otherwise null.
        /// </summary>
        public static async Task<GlucoseReadingRx> parseMessage(byte[] value, object sender, string serialNumber)
        {
            dynamic device = sender;
            if (value == null || value.Length == 0)
            {
                return null;
            }

            // The meter's ACK.
            if ((value[0] & 0x81) == 0x81)
            {
                device.waitingForACK = false;
                return null;
            }

            // A data frame: 01 02 LEN 00 03 status result 03 CRC CRC. Anything else is dropped.
            int length = value.Length;
            if (length < 9 || value[0] != 0x01 || value[1] != 0x02 || value[2] != length - 1 || value[length - 3] != 0x03
                || Crc(value, 1, length - 2) != (value[length - 2] | value[length - 1] << 8))
            {
                return null;
            }

            await GattWrite(sender, getAckCMD());

            GlucoseReadingRx reading = null;
            // Status 06 is data; 07, 08 and 09 refuse the command and carry no result.
            byte[] result = value[5] == 0x06 ? value[6..(length - 3)] : new byte[0];
            if (result.Length == 4)
            {
                // Above 100000 it is the meter's clock (the time reply), otherwise the T counter.
                // Readings keep the meter's own time, as with the other meters: it is their identity.
                uint number = BitConverter.ToUInt32(result, 0);
                if (number <= 100000)
                {
                    highest_record_number = (int)number;
                }
            }
            else if (result.Length == 2)
            {
                number_of_records = BitConverter.ToInt16(result, 0);
                last_request_record = highest_record_number + 1;
                await RequestNextRecord(sender);
            }
            else if (result.Length == 11)
            {
                last_received_record = last_request_record;
                reading = new GlucoseReadingRx()
                {
                    mgdl = BitConverter.ToInt16(result, 4),
                    CaptureDateTime = meterEpoch.AddSeconds(BitConverter.ToUInt32(result, 0)).ToString(MainPageOriginal.DateTimeDisplayFormat),
                    SerialNumber = serialNumber
                };
                await RequestNextRecord(sender);
            }

            // Cleared last, so the caller's queue sends nothing before the ACK and the next request.
            device.waitingForData = false;
            return reading;
        }

        /// <summary>
        /// Queues a request for the record below the last one asked for, from the highest down to
        /// the oldest held, at most 15 per session.
        /// </summary>
        static async Task RequestNextRecord(object sender)
        {
            dynamic device = sender;
            int lowest = Math.Max(Math.Max(highest_record_number - number_of_records, highest_record_number - 15), 0) + 1;
            if (last_request_record > lowest)
            {
                last_request_record--;
                byte[] command = getRecordCMD(last_request_record);
                await device.AddToQueue((Action)(async () => await GattWrite(sender, command)), "VerioHelper.getRecordCMD(" + last_request_record + ")", true, true);
            }
        }

        /// <summary>Writes through the caller's command characteristic; a failed write is only logged.</summary>
        static async Task GattWrite(object sender, byte[] command)
        {
            dynamic device = sender;
            try
            {
                await device.commandWriter.WriteValueWithResponseAsync(command);
            }
            catch (Exception ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
        }
    }
}
