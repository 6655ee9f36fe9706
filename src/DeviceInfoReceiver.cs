/*
 * Queries one device over a TCP text protocol for its ID, label and firmware version.
 * StartReceiveInfo opens a connection, sends the three commands in a fixed order over it and
 * stores each raw reply; the Get methods then extract the quoted value from the stored reply.
 * Before StartReceiveInfo has stored a reply, the matching getter returns an empty string.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VXL1_16P_FirmwareUpdater
{
    internal class DeviceInfoReceiver
    {
        //DCPポート番号(TCP)
        private const int PortNumber = 49280;

        //デバイスIDコマンド
        private const string CommandDeviceID = "devinfo deviceid\n";

        //デバイスラベルコマンド
        private const string CommandDeviceLabel = "devinfo devicename\n";

        //ファームバージョンコマンド
        private const string CommandFirmVersion = "devinfo version\n";

        //コマンドタイムアウト
        private const int CommandTimeout = 5000; //5000ms

        private IPAddress m_ipAddress;
        private string m_receivedDeviceID = "";
        private string m_receivedDeviceLabel = "";
        private string m_receivedFirmVersion = "";

        public DeviceInfoReceiver(IPAddress ipAddress)
        {
            m_ipAddress = ipAddress;
        }

        /// <summary>
        /// Any failure, including a refused connect or a read or write that passes the 5000 ms
        /// timeout, is replaced by a bare Exception after finally closes the connection; replies
        /// stored before the failure are kept.
        /// </summary>
        public void StartReceiveInfo()
        {
            var tcpClient = new TcpClient();
            try
            {
                tcpClient.Connect(m_ipAddress, PortNumber);
                var stream = tcpClient.GetStream();
                stream.WriteTimeout = CommandTimeout;
                stream.ReadTimeout = CommandTimeout;

                //デバイスID受信
                ReceiveDeviceID(stream);
                //デバイスラベル受信
                ReceiveDeviceLabel(stream);
                //ファーム情報受信
                ReceiveFirmVersion(stream);
            }
            catch
            {
                //受信失敗時は例外を投げる
                throw new Exception();
            }
            finally
            {
                tcpClient.Close();
            }
        }

        private void ReceiveDeviceID(NetworkStream ns)
        {
            var reply = SendCommand(CommandDeviceID, ns);
            if (reply != "")
            {
                m_receivedDeviceID = reply;
            }
        }

        private void ReceiveDeviceLabel(NetworkStream ns)
        {
            var reply = SendCommand(CommandDeviceLabel, ns);
            if (reply != "")
            {
                m_receivedDeviceLabel = reply;
            }
        }

        private void ReceiveFirmVersion(NetworkStream ns)
        {
            var reply = SendCommand(CommandFirmVersion, ns);
            if (reply != "")
            {
                m_receivedFirmVersion = reply;
            }
        }

        /// <summary>
        /// Writes the command as ASCII and then does a single Read of at most 1024 bytes, returning
        /// whatever that one read delivered; a zero-length read when the peer closes gives an empty
        /// string, which callers treat as no reply.
        /// </summary>
        private string SendCommand(string cmd, NetworkStream ns)
        {
            var ascii = new ASCIIEncoding();

            var sendData = ascii.GetBytes(cmd);
            ns.Write(sendData, 0, sendData.Length);

            var rcvData = new byte[1024];
            var rcvLength = ns.Read(rcvData, 0, rcvData.Length);

            return ascii.GetString(rcvData, 0, rcvLength);
        }

        public string GetDeviceID()
        {
            // An empty stored reply, whether no command was sent or the device answered with
            // nothing, short-circuits to an empty result.
            if (m_receivedDeviceID == "")
            {
                return "";
            }

            return GetDataString(m_receivedDeviceID);
        }

        public string GetDeviceLabel()
        {
            if (m_receivedDeviceLabel == "")
            {
                return "";
            }

            return GetDataString(m_receivedDeviceLabel);
        }

        public string GetFirmVersion()
        {
            if (m_receivedFirmVersion == "")
            {
                return "";
            }

            return GetDataString(m_receivedFirmVersion);
        }

        //コマンド返答の余計なデータを除いて、データ部だけ取り出して文字列として返す
        private string GetDataString(string str)
        {
            //先頭のダブルクォート位置
            var pos1 = str.IndexOf("\"");
            if (pos1 == -1)
            {
                return "";
            }

            //最後のダブルクォート位置
            var pos2 = str.IndexOf("\"", pos1 + 1);
            // Only the first two quotes count, so a value that itself contains a quote is cut at
            // it.
            if (pos2 == -1)
            {
                return "";
            }

            // Start is just past the first quote and the length stops before the second, so a
            // reply of the form x "abc" y yields abc.
            return str.Substring(pos1 + 1, pos2 - pos1 - 1);
        }
    }
}
