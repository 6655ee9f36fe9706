/*
 * Operations a form uses to run an update: set a firmware file and network interface, find
 * devices, check readiness, start, and query results.
 */
using System.Collections.Generic;

namespace VXL1_16P_FirmwareUpdater
{
    public interface IUpdateManager
    {
        bool SetFilePath(string path);

        bool IsUpdating();

        Dictionary<string, string> GetModelVersion();

        void SetNetworkInterfaceName(string name);
        
        void StartDetectDevice();

        bool CanUpdate();

        void StartUpdate();

        bool HasRebootDevice();
    }
}
