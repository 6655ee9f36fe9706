/*
 * Coordinates a firmware update over the network. A file checked by FileChecker and an interface
 * name are set first. StartDetectDevice then has a DeviceDetector send a request using that
 * interface's IPv4 address and mask, and replies from the expected maker and model are collected
 * and shown on the form. StartUpdate sends the file to each listed device whose firmware differs,
 * with one FileSender per device. FinishedFileSend records each result and reports completion once
 * no device is still Ready or Updating.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace VXL1_16P_FirmwareUpdater
{
    public class UpdateManager : IUpdateManager, IDisposable
    {
        private static readonly string[] ModelList = { "VXL1-16P" };
        private const string MakerName = "Ralleria";

        ///////////////////////////////////////////////////////////////////

        #region IDisposable Member


        private bool m_disposed;
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.m_disposed)
            {
                return;
            }

            // Only an explicit Dispose releases the detector. On the finalizer path other managed
            // objects may already be finalized, so the detector is not touched.
            if (disposing)
            {
                if (this.m_detector != null)
                {
                    this.m_detector.Dispose();
                }
            }

            this.m_disposed = true;
        }

        ~UpdateManager()
        {
            this.Dispose(false);
        }

        #endregion

        ///////////////////////////////////////////////////////////////////

        #region IUpdateManager Member


        private IForm m_form;
        /// <summary>
        /// Must be set before detection or updating for results to reach the UI. Every callback
        /// uses a null-conditional call, so without a form the callbacks are dropped.
        /// </summary>
        public void SetMainForm(IForm form)
        {
            this.m_form = form;
        }


        private string m_filePath = "";
        private string m_firmFileVersion = "";
        public bool SetFilePath(string path)
        {
            // For an invalid file the previous path and version are kept, so an earlier valid
            // choice stays in effect.
            FileChecker fileChecker = new FileChecker(path);
            if (fileChecker.IsValid == true)
            {
                this.m_firmFileVersion = fileChecker.Version;
                this.m_filePath = path;
            }
            return fileChecker.IsValid;
        }

        private bool m_updating;
        public bool IsUpdating()
        {
            return this.m_updating;
        }

        public Dictionary<string, string> GetModelVersion()
        {
            // Every supported model maps to the same version read from the file, or to an empty
            // string before a valid file has been set.
            Dictionary<string, string> list = new Dictionary<string, string>();
            foreach (string modelName in ModelList)
            {
                list.Add(modelName, this.m_firmFileVersion);
            }
            return list;
        }


        private string m_networkInterfaceName = "";
        public void SetNetworkInterfaceName(string name)
        {
            this.m_networkInterfaceName = name;
        }

        private List<DeviceInfo> m_devInfoList = new List<DeviceInfo>();

        private DeviceDetector m_detector;
        public void StartDetectDevice()
        {
            // Placeholders only; GetIPAddress overwrites both when it finds the interface.
            IPAddress addr = new IPAddress(0);
            IPAddress mask = new IPAddress(0);
            // If the named interface has no usable IPv4 address, the previous device list and
            // detector are left as they are.
            if (this.GetIPAddress(this.m_networkInterfaceName, ref addr, ref mask) == false)
            {
                return;
            }

            // A new search starts from an empty list and a fresh detector; the previous detector
            // is disposed first.
            this.m_devInfoList.Clear();
            if (this.m_detector != null)
            {
                this.m_detector.Dispose();
            }
            this.m_detector = new DeviceDetector();
            this.m_detector.DetectedDevice += this.DetectedDevice;
            this.m_detector.SendRequest(addr, mask);
        }

        private bool GetIPAddress(string name, ref IPAddress addr, ref IPAddress mask)
        {
            // Uses the same filter as the interface dialog: the first non-loopback IPv4 address of
            // the interface whose name matches exactly. Unlike the dialog, it does not check that
            // the interface is up.
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface nic in nics)
            {
                if (nic.Name == name)
                {
                    foreach (UnicastIPAddressInformation uipi in nic.GetIPProperties().UnicastAddresses)
                    {
                        if ((uipi.Address.AddressFamily == AddressFamily.InterNetwork)
                            && (IPAddress.IsLoopback(uipi.Address) == false))
                        {
                            addr = uipi.Address;
                            mask = uipi.IPv4Mask;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void DetectedDevice(DeviceInfo info)
        {
            // Replies that arrive during an update are dropped, so the list that FinishedFileSend
            // scans does not grow mid-run.
            if (this.m_updating)
            {
                return;
            }

            // Only devices whose maker and model both match the constants are listed; other
            // responders are ignored.
            if (info.MakerName != MakerName)
            {
                return;
            }

            if (!ModelList.Contains(info.ModelName))
            {
                return;
            }

            this.m_devInfoList.Add(info);
            this.m_form?.AppendDevice(info);
        }


        /// <summary>
        /// True only when an interface and a valid file are set, at least one device has been
        /// found, and no update is running.
        /// </summary>
        public bool CanUpdate()
        {
            if (this.m_networkInterfaceName == "")
            {
                return false;
            }

            if (this.m_filePath == "")
            {
                return false;
            }

            if (this.m_devInfoList.Count == 0)
            {
                return false;
            }

            if (this.m_updating)
            {
                return false;
            }
            return true;
        }

        private List<FileSender> m_senderList = new List<FileSender>();
        public void StartUpdate()
        {
            if (!File.Exists(this.m_filePath))
            {
                return;
            }

            // The whole file is read once into a buffer that every FileSender shares.
            FileStream fs = new FileStream(this.m_filePath, FileMode.Open, FileAccess.Read);
            byte[] fileBuf = new byte[fs.Length];
            fs.Read(fileBuf, 0, fileBuf.Length);
            fs.Close();

            this.m_senderList.Clear();

            foreach (DeviceInfo devInfo in this.m_devInfoList)
            {
                // Devices already on the file's version are marked Skip and get no sender.
                // FinishedFileSend counts Skip as finished.
                if (devInfo.FirmVer == this.m_firmFileVersion)
                {
                    devInfo.Status = DeviceInfo.DeviceStatus.Skip;
                    this.m_form?.StatusChanged(devInfo);
                    continue;
                }

                // FinishedFileSend matches results to devices by the MAC address string, the same
                // value given to the sender here.
                FileSender sender = new FileSender(IPAddress.Parse(devInfo.IPAddress), devInfo.MacAddress, fileBuf);
                sender.Finished += this.FinishedFileSend;
                this.m_senderList.Add(sender);
                sender.StartSend();

                devInfo.Status = DeviceInfo.DeviceStatus.Updating;
                this.m_form?.StatusChanged(devInfo);
                // Set only once a sender has started, so a run where every device is skipped
                // leaves the flag false.
                this.m_updating = true;
            }
        }

        private void FinishedFileSend(string macAddress, FileSender.ResultType type)
        {
            // Rescans all devices on each result. The reporting device is updated by MAC, and the
            // run is finished only when no device remains Ready or Updating. Example: with A
            // skipped, B completed and C updating, a timeout for C sets it to Error_Timeout, and
            // only then does finishedAll stay true.
            bool finishedAll = true;

            foreach (DeviceInfo devInfo in this.m_devInfoList)
            {
                if (devInfo.MacAddress == macAddress)
                {
                    // Result types other than these three leave the status unchanged.
                    switch (type)
                    {
                        case FileSender.ResultType.Completed:
                            devInfo.Status = DeviceInfo.DeviceStatus.Completed;
                            break;
                        case FileSender.ResultType.Error_Command:
                            devInfo.Status = DeviceInfo.DeviceStatus.Error_Command;
                            break;
                        case FileSender.ResultType.Error_Timeout:
                            devInfo.Status = DeviceInfo.DeviceStatus.Error_Timeout;
                            break;
                    }
                    this.m_form?.StatusChanged(devInfo);
                }

                switch (devInfo.Status)
                {
                    case DeviceInfo.DeviceStatus.Ready:
                    case DeviceInfo.DeviceStatus.Updating:
                        finishedAll = false;
                        break;
                }
            }

            if (finishedAll == true)
            {
                // Clearing the senders and the flag lets CanUpdate return true again and lets
                // later discovery replies be accepted.
                this.m_senderList.Clear();
                this.m_updating = false;
                this.m_form?.UpdateFinished();
            }
        }

        public bool HasRebootDevice()
        {
            // True if at least one device reached Completed; skipped or failed devices do not
            // count.
            foreach (DeviceInfo devInfo in this.m_devInfoList)
            {
                if (devInfo.Status == DeviceInfo.DeviceStatus.Completed)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
}
