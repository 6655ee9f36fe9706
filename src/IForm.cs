/*
 * Callbacks the update manager uses to report devices, status changes and completion.
 */
namespace VXL1_16P_FirmwareUpdater
{
    public interface IForm
    {
        void AppendDevice(DeviceInfo info);

        void StatusChanged(DeviceInfo info);

        void UpdateFinished();
    }
}
