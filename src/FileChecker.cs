/*
 * Checks whether a file is a firmware image by reading two ASCII fields at fixed offsets: a
 * four-character version tag and a nine-character type tag that must equal VXL1_PROG. The
 * constructor does all the work, and the result is read back through IsValid and Version.
 */
using System.IO;
using System.Text;

namespace VXL1_16P_FirmwareUpdater
{
    internal class FileChecker
    {
        //フームバージョン文字位置
        private const int VersionPos = 1900528;

        //フームバージョン文字長
        private const int VersionLength = 4;

        //ファイルタイプ文字位置
        private const int FileTypePos = 1900511;

        //ファイルタイプ文字長
        private const int FileTypeLength = 9;

        //ファイルタイプ
        private const string FileType = "VXL1_PROG";

        private bool m_valid;
        private string m_version = "";

        /// <summary>
        /// Exceptions from opening the file, such as a missing path, are not caught and reach the
        /// caller; only problems after opening turn into IsValid being false.
        /// </summary>
        public FileChecker(string path)
        {
            Read(path);
        }

        public string Version
        {
            get { return m_version; }
        }

        public bool IsValid
        {
            get { return m_valid; }
        }

        private void Read(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                //フームバージョン
                if (ReadVersion(stream) == false)
                {
                    return;
                }

                //ファイルタイプ
                if (ReadFileType(stream) == false)
                {
                    return;
                }

                m_valid = true;
            }
        }

        private bool ReadVersion(FileStream stream)
        {
            try
            {
                stream.Seek(VersionPos, SeekOrigin.Begin);

                var read = new byte[VersionLength];
                // A file that ends before the field gives a short read and is rejected; seeking
                // past the end does not throw by itself.
                if (stream.Read(read, 0, read.Length) != VersionLength)
                {
                    return false;
                }

                var version = new ASCIIEncoding().GetString(read);
                // The version is stored before the type check runs, so a file that fails
                // ReadFileType can still expose a formatted Version while IsValid stays false.
                m_version = ToVersionString(version);
            }
            catch
            {
                return false;
            }

            if (m_version == "")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns V123 into V1.2.3 and R045 into R0.4.5; any other leading character yields an empty
        /// string, which ReadVersion treats as failure.
        /// </summary>
        private string ToVersionString(string ver)
        {
            if (ver.Length != VersionLength)
            {
                return "";
            }

            if (ver[0] == 'V')
            {
                return string.Format("V{0}.{1}.{2}", ver[1], ver[2], ver[3]);
            }

            if (ver[0] == 'R')
            {
                return string.Format("R{0}.{1}.{2}", ver[1], ver[2], ver[3]);
            }

            return "";
        }

        private bool ReadFileType(FileStream stream)
        {
            try
            {
                stream.Seek(FileTypePos, SeekOrigin.Begin);

                var read = new byte[FileTypeLength];
                if (stream.Read(read, 0, read.Length) != FileTypeLength)
                {
                    return false;
                }

                var filetype = new ASCIIEncoding().GetString(read);
                if (filetype != FileType)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
