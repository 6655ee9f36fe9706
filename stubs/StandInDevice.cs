// Stand-in for a VXL1-16P device, for tests and tries on the private network that network.sh
// makes; it is not the device's firmware. It answers the device's protocols from its arguments:
//   YSDP discovery on UDP 54330, the control port TCP 49280 (devinfo, devmode update) and FTP on
//   TCP 21, where each uploaded image is stored as a file in the upload folder.
// Usage: mono StandInDevice.exe <ip> <mac> <device id> <label> <firmware version> <model> <upload folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VXL1_16P_FirmwareUpdater.Stubs
{
    /// <summary>
    /// One stand-in device; every connection is served on its own thread.
    /// </summary>
    internal class StandInDevice
    {
        private const int DiscoveryPort = 54330;
        private const int ControlPort = 49280;
        private const int FtpPort = 21;
        private const string MakerName = "Ralleria";

        private IPAddress m_ipAddress;
        private byte[] m_macAddress;
        private string m_deviceID;
        private string m_label;
        private string m_firmVersion;
        private string m_modelName;
        private string m_uploadFolder;

        private static void Main(string[] args)
        {
            if (args.Length != 7)
            {
                Console.Error.WriteLine("usage: StandInDevice.exe <ip> <mac> <device id> <label> <firmware version> <model> <upload folder>");
                Environment.Exit(2);
            }

            StandInDevice device = new StandInDevice();
            device.m_ipAddress = IPAddress.Parse(args[0]);
            device.m_macAddress = args[1].Split(':').Select(x => Convert.ToByte(x, 16)).ToArray();
            device.m_deviceID = args[2];
            device.m_label = args[3];
            device.m_firmVersion = args[4];
            device.m_modelName = args[5];
            device.m_uploadFolder = args[6];
            Directory.CreateDirectory(device.m_uploadFolder);
            device.Run();
        }

        private void Run()
        {
            TcpListener control = new TcpListener(this.m_ipAddress, ControlPort);
            control.Start();
            TcpListener ftp = new TcpListener(this.m_ipAddress, FtpPort);
            ftp.Start();
            this.StartThread(() => this.Accept(control, this.ServeControl));
            this.StartThread(() => this.Accept(ftp, this.ServeFtp));
            Console.WriteLine("stand-in {0} {1} {2} ready", this.m_modelName, this.m_ipAddress, this.m_firmVersion);
            this.ServeDiscovery();
        }

        private void StartThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Accept(TcpListener listener, Action<TcpClient> serve)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                this.StartThread(() =>
                {
                    using (client)
                    {
                        try
                        {
                            serve(client);
                        }
                        catch (IOException)
                        {
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Several stand-ins share the port, so each binds 0.0.0.0 with ReuseAddress and answers
        /// every request with its own response.
        /// </summary>
        private void ServeDiscovery()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            socket.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            byte[] buffer = new byte[2048];
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int length = socket.ReceiveFrom(buffer, ref sender);
                byte[] request = buffer.Take(length).ToArray();
                if (IsRequest(request) == true)
                {
                    byte[] response = this.MakeResponse(request);
                    socket.SendTo(response, sender);
                }
            }
        }

        /// <summary>
        /// A request carries the "YSDP" header, a length that counts the rest, a clear response
        /// bit and the whole service name.
        /// </summary>
        private static bool IsRequest(byte[] data)
        {
            if ((data.Length < 31) || (Encoding.ASCII.GetString(data, 0, 4) != "YSDP"))
            {
                return false;
            }
            if ((data[4] * 256 + data[5]) != (data.Length - 6))
            {
                return false;
            }
            return ((data[6] & 0x80) == 0) && (data.Length >= 31 + data[30]);
        }

        /// <summary>
        /// Header, length, response flag, address type 4 with the address padded to 16 bytes, the
        /// MAC, the request's service name, then the info block: maker, model and host name.
        /// </summary>
        private byte[] MakeResponse(byte[] request)
        {
            List<byte> packet = new List<byte>(Encoding.ASCII.GetBytes("YSDP"));
            packet.AddRange(new byte[] { 0x00, 0x00, 0x80, 0x04 });
            packet.AddRange(this.m_ipAddress.GetAddressBytes());
            packet.AddRange(new byte[12]);
            packet.AddRange(this.m_macAddress);
            packet.AddRange(request.Skip(30).Take(1 + request[30]));

            List<byte> info = new List<byte>();
            foreach (string text in new string[] { MakerName, this.m_modelName, this.m_deviceID })
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                info.Add((byte)bytes.Length);
                info.AddRange(bytes);
            }
            packet.Add((byte)(info.Count / 256));
            packet.Add((byte)(info.Count % 256));
            packet.AddRange(info);

            int length = packet.Count - 6;
            packet[4] = (byte)(length / 256);
            packet[5] = (byte)(length % 256);
            return packet.ToArray();
        }

        /// <summary>
        /// Line commands; each answer is one write of one line, the value in double quotes.
        /// </summary>
        private void ServeControl(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string command = line.Trim();
                string answer;
                switch (command)
                {
                    case "devinfo deviceid": answer = "OK " + command + " \"" + this.m_deviceID + "\""; break;
                    case "devinfo devicename": answer = "OK " + command + " \"" + this.m_label + "\""; break;
                    case "devinfo version": answer = "OK " + command + " \"" + this.m_firmVersion + "\""; break;
                    case "devmode update": answer = "OK " + command; break;
                    default: answer = "ERROR " + command; break;
                }
                Console.WriteLine("{0} control: {1}", this.m_ipAddress, command);
                byte[] bytes = Encoding.ASCII.GetBytes(answer + "\n");
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// The FTP commands the updater sends. PASV opens a data listener on the device's address;
        /// STOR stores what arrives on it until the sender closes.
        /// </summary>
        private void ServeFtp(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            TcpListener data = null;
            Action<string> reply = (text) =>
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
            };

            reply("220 Stand-in " + this.m_modelName + " ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Split(new char[] { ' ' }, 2);
                string verb = parts[0].ToUpperInvariant();
                string argument = (parts.Length > 1) ? parts[1] : "";
                Console.WriteLine("{0} ftp: {1}", this.m_ipAddress, verb);
                if (verb == "USER")
                {
                    reply("331 Password required");
                }
                else if (verb == "PASS")
                {
                    reply("230 Logged in");
                }
                else if ((verb == "TYPE") && (argument == "I"))
                {
                    reply("200 Type set to I");
                }
                else if (verb == "PASV")
                {
                    data = new TcpListener(this.m_ipAddress, 0);
                    data.Start();
                    int port = ((IPEndPoint)data.LocalEndpoint).Port;
                    reply(string.Format("227 Entering Passive Mode ({0},{1},{2})",
                        string.Join(",", this.m_ipAddress.GetAddressBytes()), port / 256, port % 256));
                }
                else if ((verb == "STOR") && (data != null))
                {
                    using (TcpClient dataClient = data.AcceptTcpClient())
                    {
                        data.Stop();
                        data = null;
                        reply("150 Opening data connection");
                        string path = Path.Combine(this.m_uploadFolder, Path.GetFileName(argument));
                        using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
                        {
                            dataClient.GetStream().CopyTo(file);
                        }
                        Console.WriteLine("{0} stored {1} ({2} bytes)", this.m_ipAddress, path, new FileInfo(path).Length);
                    }
                    reply("226 Transfer complete");
                }
                else if ((verb == "SITE") && (argument == "apply prog"))
                {
                    reply("200 Applied");
                }
                else
                {
                    reply("500 Unknown command");
                }
            }
        }
    }
}
