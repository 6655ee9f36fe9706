/*
 * Runs search and update end to end over adapter vxlpc0 through a real UpdateManager, with
 * RecordingForm in place of the main window, collecting what the manager reports from its threads.
 * Search feeds the form and adapter to the manager, starts detection, polls for the devices and
 * returns a sorted copy. The update test reuses those same DeviceInfo objects and reads their
 * Status once UpdateFinished has fired. A third test drives FileSender alone against the loopback
 * address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace VXL1_16P_FirmwareUpdater.Tests
{
    /// <summary>
    /// Jobs 4 and 5 against the stand-in devices of stubs/network.sh; run on its PC side, where
    /// the adapter is vxlpc0. One class, so that the searches never share the discovery port.
    /// </summary>
    public class NetworkJobTests
    {
        private const string PcAdapter = "vxlpc0";

        /// <summary>
        /// The manager calls these methods from its own threads, so Devices is locked on every add
        /// and read, FinishedCount uses Interlocked, and Finished lets the test block until the
        /// update ends.
        /// </summary>
        private class RecordingForm : IForm
        {
            public List<DeviceInfo> Devices = new List<DeviceInfo>();
            public int FinishedCount;
            public ManualResetEventSlim Finished = new ManualResetEventSlim();

            public void AppendDevice(DeviceInfo info)
            {
                lock (this.Devices)
                {
                    this.Devices.Add(info);
                }
            }

            public void StatusChanged(DeviceInfo info)
            {
            }

            public void UpdateFinished()
            {
                Interlocked.Increment(ref this.FinishedCount);
                this.Finished.Set();
            }
        }

        /// <summary>
        /// Waits for the two VXL1-16P stand-ins, then a second more so that the answer of the
        /// other model is handled too; the devices come back ordered by IP address.
        /// </summary>
        private static List<DeviceInfo> Search(UpdateManager manager, RecordingForm form)
        {
            manager.SetMainForm(form);
            manager.SetNetworkInterfaceName(PcAdapter);
            manager.StartDetectDevice();
            // At most 100 polls of 100 ms, so the wait for the first two devices ends after about
            // ten seconds even if fewer answer.
            for (int i = 0; (i < 100) && (form.Devices.Count < 2); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(1000);
            lock (form.Devices)
            {
                // The sorted list is copied under the lock, so devices appended later do not
                // change what the test asserts on.
                return form.Devices.OrderBy(x => x.IPAddress).ToList();
            }
        }

        [Fact]
        public void Search_ListsTheVXL1Devices()
        {
            using (UpdateManager manager = new UpdateManager())
            {
                List<DeviceInfo> devices = Search(manager, new RecordingForm());

                // Exactly two: the answer from the other model must not be listed.
                Assert.Equal(2, devices.Count);
                Assert.Equal(new[] { "VXL1-16P", "198.51.100.11", "02:00:00:00:00:11", "VXL-0011", "Stage-Left", "V1.0.0" },
                    new[] { devices[0].ModelName, devices[0].IPAddress, devices[0].MacAddress, devices[0].ID, devices[0].Label, devices[0].FirmVer });
                Assert.Equal(new[] { "VXL1-16P", "198.51.100.12", "02:00:00:00:00:12", "VXL-0012", "Stage-Right", "V0.9.0" },
                    new[] { devices[1].ModelName, devices[1].IPAddress, devices[1].MacAddress, devices[1].ID, devices[1].Label, devices[1].FirmVer });
            }
        }

        /// <summary>
        /// Takes over a minute: the updater waits a fixed 60 s after "devmode update".
        /// </summary>
        [Fact]
        public void Update_SkipsTheCurrentDevice_AndUploadsToTheOther()
        {
            using (UpdateManager manager = new UpdateManager())
            {
                RecordingForm form = new RecordingForm();
                List<DeviceInfo> devices = Search(manager, form);
                string image = FirmwareFileTests.WriteImage("V100");
                Assert.True(manager.SetFilePath(image));
                // Becomes true only here, with the adapter set, devices found and a valid file,
                // which CanUpdate_NeedsAdapterFileAndDevice shows the first two alone do not give.
                Assert.True(manager.CanUpdate());

                manager.StartUpdate();
                Assert.True(manager.IsUpdating());
                // 120 s leaves room for the fixed 60 s wait after "devmode update" plus the
                // transfer.
                Assert.True(form.Finished.Wait(TimeSpan.FromSeconds(120)));
                Thread.Sleep(500);

                // The image version V100 reads as V1.0.0, the same as the first device's firmware,
                // so that device is skipped; the second reports V0.9.0, differs, and is updated.
                Assert.Equal(DeviceInfo.DeviceStatus.Skip, devices[0].Status);
                Assert.Equal(DeviceInfo.DeviceStatus.Completed, devices[1].Status);
                Assert.Equal(1, form.FinishedCount);
                Assert.True(manager.HasRebootDevice());
                Assert.False(manager.IsUpdating());
                // VXL_UPLOAD_DIR must be set; the receiving device stores the upload under its IP
                // address as VXL1_PROG.BIN, and a byte-for-byte match shows the whole image
                // arrived.
                string stored = Path.Combine(Environment.GetEnvironmentVariable("VXL_UPLOAD_DIR"), "198.51.100.12", "VXL1_PROG.BIN");
                Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(stored));
            }
        }

        [Fact]
        public void FileSender_WithNoDeviceListening_EndsWithCommandError()
        {
            FileSender.ResultType result = FileSender.ResultType.None;
            ManualResetEventSlim finished = new ManualResetEventSlim();
            // Nothing listens on loopback for the control port, so the first connection attempt
            // fails.
            FileSender sender = new FileSender(IPAddress.Loopback, "02:00:00:00:00:99", new byte[16]);
            sender.Finished += (mac, type) =>
            {
                result = type;
                finished.Set();
            };

            // StartSend only reports that sending began; the failure arrives later through
            // Finished as Error_Command, well within five seconds.
            Assert.True(sender.StartSend());
            Assert.True(finished.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal(FileSender.ResultType.Error_Command, result);
        }
    }
}
