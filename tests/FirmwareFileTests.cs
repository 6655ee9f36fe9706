using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace VXL1_16P_FirmwareUpdater.Tests
{
    /// <summary>
    /// Job 3: the firmware file is checked through UpdateManager as the main window sets it.
    /// </summary>
    public class FirmwareFileTests
    {
        private const int FileTypePos = 1900511;
        private const int VersionPos = 1900528;

        /// <summary>
        /// Writes an image to a new temporary file: a byte pattern with the type marker and the
        /// version at their offsets, cut to the given length.
        /// </summary>
        internal static string WriteImage(string version, string fileType = "VXL1_PROG", int length = VersionPos + 64)
        {
            byte[] image = new byte[VersionPos + 64];
            for (int i = 0; i < image.Length; i++)
            {
                image[i] = (byte)(i * 7 % 251);
            }
            Encoding.ASCII.GetBytes(fileType).CopyTo(image, FileTypePos);
            Encoding.ASCII.GetBytes(version).CopyTo(image, VersionPos);

            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image.Take(length).ToArray());
            return path;
        }

        [Fact]
        public void SetFilePath_AcceptsOnlyValidImages_AndKeepsTheLastVersion()
        {
            UpdateManager manager = new UpdateManager();

            Assert.True(manager.SetFilePath(WriteImage("V123")));
            Assert.Equal("V1.2.3", manager.GetModelVersion()["VXL1-16P"]);
            Assert.True(manager.SetFilePath(WriteImage("R456")));
            Assert.Equal("R4.5.6", manager.GetModelVersion()["VXL1-16P"]);

            Assert.False(manager.SetFilePath(WriteImage("V789", "VXL1_PROX")));
            Assert.False(manager.SetFilePath(WriteImage("X789")));
            Assert.False(manager.SetFilePath(WriteImage("V789", length: VersionPos + 3)));
            Assert.Equal("R4.5.6", manager.GetModelVersion()["VXL1-16P"]);
        }

        [Fact]
        public void CanUpdate_NeedsAdapterFileAndDevice()
        {
            UpdateManager manager = new UpdateManager();
            Assert.False(manager.CanUpdate());

            manager.SetFilePath(WriteImage("V123"));
            Assert.False(manager.CanUpdate());

            manager.SetNetworkInterfaceName("vxlpc0");
            Assert.False(manager.CanUpdate());
        }
    }
}
