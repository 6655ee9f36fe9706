/*
 * Finds devices on the local subnet by broadcasting a YSDP request over UDP and turning each
 * answer into a DeviceInfo. SendRequest opens a new UdpClient bound to the chosen local address,
 * arms an asynchronous receive and sends the request to the subnet's directed broadcast address.
 * Received handles each incoming datagram, queries the answering device over TCP through
 * DeviceInfoReceiver, raises DetectedDevice and then re-arms itself on the same client, so one
 * request can collect answers from many devices. The only shared state is m_udpClient, which
 * SendRequest replaces and Dispose closes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace VXL1_16P_FirmwareUpdater
{
    internal class DeviceDetector : IDisposable
    {
        internal delegate void DetectedDeviceEventHandler(DeviceInfo info);
        /// <summary>
        /// Raised on the thread that completes the asynchronous receive, not on the caller of
        /// SendRequest, and once for every valid answer, so a device that answers twice is reported
        /// twice.
        /// </summary>
        internal event DetectedDeviceEventHandler DetectedDevice;

        private UdpClient m_udpClient;
        private bool m_disposed;

        //YSDPポート番号(UDP)
        private const int PortNumber = 54330;

        public DeviceDetector()
        {
        }

        private void Received(IAsyncResult ar)
        {
            // The client this receive was armed on; SendRequest may have replaced m_udpClient since.
            var client = (UdpClient)ar.AsyncState;
            try
            {
                if (!ar.IsCompleted)
                {
                    return;
                }

                IPEndPoint remoteEP = null;
                // Throws once the client has been closed; the catch below swallows it, the re-arm
                // then fails as well, and that is what ends the receive loop.
                var data = client.EndReceive(ar, ref remoteEP);

                //受信データ解析
                var rcvPacket = new YSDPPacket();
                if (rcvPacket.FromData(data) == true)
                {
                    if ((rcvPacket.IsResponse() == true) && (rcvPacket.GetIPAddress() != ""))
                    {
                        //装置からのレスポンス、IPアドレスが取得できた
                        //IPアドレスをもとに、装置情報を引く
                        var infoReceiver = new DeviceInfoReceiver(IPAddress.Parse(rcvPacket.GetIPAddress()));
                        // Runs synchronously inside the callback and throws if the TCP query
                        // fails, so a device whose details cannot be read is never reported; until
                        // it returns, no further datagram is handled on this client.
                        infoReceiver.StartReceiveInfo();

                        DeviceInfo info = new DeviceInfo();
                        info.MakerName = rcvPacket.GetMakerName();
                        info.ModelName = rcvPacket.GetModelName();
                        info.MacAddress = rcvPacket.GetMacAddress();
                        info.IPAddress = rcvPacket.GetIPAddress();
                        info.ID = infoReceiver.GetDeviceID();
                        info.Label = infoReceiver.GetDeviceLabel();
                        info.FirmVer = infoReceiver.GetFirmVersion();

                        if (DetectedDevice != null)
                        {
                            DetectedDevice(info);
                        }
                    }
                }
            }
            catch
            {
            }

            //再利用
            try
            {
                client.BeginReceive(Received, client);
            }
            catch
            {
            }
        }

        public void SendRequest(IPAddress ip, IPAddress sub)
        {
            //送信パケット生成
            YSDPPacket sendPacket = new YSDPPacket(ip);
            byte[] sendByte = sendPacket.ToData();

            //送受信クライアントの用意：一回使ったら使いまわしは出来ないようだ
            m_udpClient?.Close();

            //送受信クライアントの用意
            try
            {
                IPEndPoint localEP = new IPEndPoint(ip, PortNumber);
                // If the local port is already taken the constructor throws and the catch returns
                // without sending anything.
                m_udpClient = new UdpClient(localEP);
                m_udpClient.BeginReceive(Received, m_udpClient);
                m_udpClient.MulticastLoopback = false;
                m_udpClient.EnableBroadcast = true;
            }
            catch
            {
                return;
            }

            //送信元機器のネットワークアドレスから、ダイレクトブロードキャストアドレスを算出
            IPAddress bcastAddress = GetDirectedBroadcastAddress(ip, sub);
            if (bcastAddress == null)
            {
                //ネットワークアドレスに対応するブロードキャストアドレス取得失敗
                //OSの秘密ブロードキャストアドレスをつかっているときなどにこうなる可能性が高い
                //とりあえず送信禁止。むやみにparent addressにブロードキャストしてしまわないように。
                return;
            }
            IPEndPoint remoteEP = new IPEndPoint(bcastAddress, PortNumber);

            //送信
            try 
            {
                m_udpClient.Send(sendByte, sendByte.Length, remoteEP);
            }
            catch
            {
            }
        }

        private IPAddress GetDirectedBroadcastAddress(IPAddress ip, IPAddress sub)
        {
            var ipBytes = ip.GetAddressBytes();
            var subBytes = sub.GetAddressBytes();

            if (ipBytes.Length != subBytes.Length)
            {
                //IPアドレスとサブネットマスクのプロトコルが異なる(とは思えないけど、念の為)
                return null;
            }

            var bcastBytes = new byte[ipBytes.Length];
            for (var i = 0; i < ipBytes.Length; i++)
            {
                // ~ works on int, so ~255 is -256 and ~0 is -1; the cast keeps the low eight bits,
                // turning those into 0 and 255.
                bcastBytes[i] = (byte)(ipBytes[i] | ~subBytes[i]);
            }
            return new IPAddress(bcastBytes);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed == true)
            {
                return;
            }

            if (disposing == true)
            {
                if (m_udpClient != null)
                {
                    m_udpClient.Close();
                }
            }

            m_disposed = true;
        }

        ~DeviceDetector()
        {
            Dispose(false);
        }
    }
}
