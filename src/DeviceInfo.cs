/*
 * Holds what discovery learns about one device plus its update status, and maps each status to the
 * text shown for it.
 */
namespace VXL1_16P_FirmwareUpdater
{
    public class DeviceInfo
    {
        public enum DeviceStatus
        {
            None,
            Ready,
            Skip,
            Updating,
            Error_Timeout,
            Error_Command,
            Completed,
        }

        /// <summary>
        /// Ready and any value outside the enum fall through the switch and yield an empty string,
        /// the same as None.
        /// </summary>
        public static string ToString(DeviceStatus status)
        {
            var str = "";

            switch (status)
            {
                case DeviceStatus.None: str = ""; break;
                case DeviceStatus.Skip: str = "Skip"; break;
                case DeviceStatus.Updating: str = "Updating..."; break;
                case DeviceStatus.Error_Timeout: str = "Error(Timeout)"; break;
                case DeviceStatus.Error_Command: str = "Error(Command)"; break;
                case DeviceStatus.Completed: str = "Completed"; break;
            }

            return str;
        }

        /// <summary>
        /// Every text property starts as an empty string, so a field the device did not report
        /// reads as empty rather than null.
        /// </summary>
        public string MakerName { get; set; } = "";
        public string ModelName { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string IPAddress { get; set; } = "";
        public string ID { get; set; } = "";
        public string Label { get; set; } = "";
        public string FirmVer { get; set; } = "";
        public DeviceStatus Status { get; set; }
    }
}
