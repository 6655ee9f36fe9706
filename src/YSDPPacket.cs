/*
 * Builds and parses YSDP discovery datagrams. A packet starts with the four-byte YSDP tag and a
 * two-byte big-endian count of the bytes that follow. Then come a flags byte, an address-type
 * byte, a 16-byte address field, a 6-byte MAC, and a length-prefixed UTF-8 service name. Last is a
 * two-byte section length followed, when nonzero, by length-prefixed maker, model and host names.
 * ToData writes the current fields, which by default form a request for the initialized service
 * name. FromData fills the fields from received bytes for the getters to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VXL1_16P_FirmwareUpdater
{
    /// <summary>
    /// YSDP パケットデータクラス
    /// </summary>
    public class YSDPPacket
    {
        private enum MessageType
        {
            Request,
            Response,
        }
        /// <summary>
        /// Request and Normal are the defaults. FromData only ever switches them to Response and
        /// SessionEmpty, never back.
        /// </summary>
        private MessageType m_messageType = MessageType.Request;

        private enum YSDPStatus
        {
            Normal,
            SessionEmpty,
        }
        private YSDPStatus m_ysdpStatus = YSDPStatus.Normal;

        private IPAddress m_ipAddress;

        private byte[] m_macAddress;

        private string m_serviceName = "_ypa-scp";

        private string m_makerName = "";
        private string m_modelName = "";
        private string m_hostName = "";

        public YSDPPacket()
        {
        }

        /// <summary>
        /// The given address is what ToData writes into the address field.
        /// </summary>
        public YSDPPacket(IPAddress ipAddress)
        {
            this.m_ipAddress = ipAddress;
        }

        public bool IsResponse()
        {
            if (this.m_messageType != MessageType.Response)
            {
                return false;
            }
            return true;
        }

        public bool IsSessionEmpty()
        {
            if (this.m_ysdpStatus != YSDPStatus.SessionEmpty)
            {
                return false;
            }
            return true;
        }

        public string GetIPAddress()
        {
            if (this.m_ipAddress == null)
            {
                return "";
            }
            return this.m_ipAddress.ToString();
        }

        /// <summary>
        /// Needs the MAC filled in by FromData. Each of the six bytes becomes two uppercase hex
        /// digits joined by colons, e.g. bytes 0A 1B 2C 3D 4E 5F give 0A:1B:2C:3D:4E:5F.
        /// </summary>
        public string GetMacAddress()
        {
            return string.Format("{0,0:X2}:{1,0:X2}:{2,0:X2}:{3,0:X2}:{4,0:X2}:{5,0:X2}",
                this.m_macAddress[0],
                this.m_macAddress[1],
                this.m_macAddress[2],
                this.m_macAddress[3],
                this.m_macAddress[4],
                this.m_macAddress[5]
                );
        }

        public string GetServiceName()
        {
            return this.m_serviceName;
        }

        public string GetMakerName()
        {
            return this.m_makerName;
        }

        public string GetModelName()
        {
            return this.m_modelName;
        }

        public string GetHostName()
        {
            return this.m_hostName;
        }

        public bool FromData(byte[] bytes)
        {
            // The checks go in order of need: first the tag, then the length field, then the
            // 31-byte fixed part (6 header + 1 flags + 1 address type + 16 address + 6 MAC + 1
            // service-name length).
            if (bytes.Length < 4)
            {
                return false;
            }

            // YSDP ヘッダの照合
            if (bytes[0] != 0x59)
            {
                return false;
            }
            if (bytes[1] != 0x53)
            {
                return false;
            }
            if (bytes[2] != 0x44)
            {
                return false;
            }
            if (bytes[3] != 0x50)
            {
                return false;
            }

            if (bytes.Length < 6)
            {
                return false;
            }
            // The declared length must equal exactly the bytes after the six-byte header; for a
            // 41-byte packet that is 0x00 0x23 (35).
            if ((bytes[4] * 256 + bytes[5]) != (bytes.Length - 6))
            {
                return false;
            }
            if (bytes.Length < 31)
            {
                return false;
            }

            // Bit 0x80 marks a response, and a low nibble of 1 marks an empty session.
            if ((bytes[6] & 0x80) == 0x80)
            {
                this.m_messageType = MessageType.Response;
            }
            if ((bytes[6] & 0x0F) == 0x01)
            {
                this.m_ysdpStatus = YSDPStatus.SessionEmpty;
            }

            // Type 4 reads an IPv4 address from the first four bytes of the 16-byte field, and
            // type 6 reads all sixteen. Any other type leaves the address null, so GetIPAddress
            // returns an empty string.
            switch (bytes[7])
            {
                case 0x04:
                    this.m_ipAddress = new IPAddress(this.Copy(bytes, 8, 4));
                    break;
                case 0x06:
                    this.m_ipAddress = new IPAddress(this.Copy(bytes, 8, 16));
                    break;
            }

            this.m_macAddress = this.Copy(bytes, 24, 6);

            var enc = new UTF8Encoding();
            // The section length sits right after the service name. A name length of 8 puts it at
            // offset 39, so at least 41 bytes are needed.
            int lengthIndex = 31 + bytes[30];
            if (bytes.Length < lengthIndex + 2)
            {
                return false;
            }
            this.m_serviceName = enc.GetString(bytes, 31, bytes[30]);

            // The section length is only tested for zero. The entries are read through their own
            // one-byte length prefixes, and each prefix position is bounds-checked before it is
            // read.
            if ((bytes[lengthIndex] * 256 + bytes[lengthIndex + 1]) != 0)
            {
                int makerIndex = lengthIndex + 2;
                if (bytes.Length <= makerIndex)
                {
                    return false;
                }
                byte makerLength = bytes[makerIndex];
                int modelIndex = makerIndex + 1 + makerLength;
                if (bytes.Length <= modelIndex)
                {
                    return false;
                }
                this.m_makerName = enc.GetString(bytes, makerIndex + 1, makerLength);

                byte modelLength = bytes[modelIndex];
                int hostIndex = modelIndex + 1 + modelLength;
                if (bytes.Length <= hostIndex)
                {
                    return false;
                }
                this.m_modelName = enc.GetString(bytes, modelIndex + 1, modelLength);

                byte hostLength = bytes[hostIndex];
                // The host name may end exactly at the end of the packet, hence < here rather than
                // <=.
                if (bytes.Length < hostIndex + 1 + hostLength)
                {
                    return false;
                }
                this.m_hostName = enc.GetString(bytes, hostIndex + 1, hostLength);
            }

            return true;
        }

        /// <summary>
        /// Returns a new array of the requested bytes, or null when start, or start plus length,
        /// reaches the end of the array.
        /// </summary>
        private byte[] Copy(byte[] bytes, int start, int length)
        {
            if (bytes.Length <= start)
            {
                return null;
            }
            if (bytes.Length <= (start + length))
            {
                return null;
            }
            byte[] ret = new byte[length];
            for (int i=0; i<length; i++)
            {
                ret[i] = bytes[i + start];
            }
            return ret;
        }

        public byte[] ToData()
        {
            List<byte> list = new List<byte>();

            list.Add(0x59);     // Y
            list.Add(0x53);     // S
            list.Add(0x44);     // D
            list.Add(0x50);     // P
            list.Add(0x00);     // Length (for 0-255)
            list.Add(0x00);     // Length (for 256-)
            // The flag bits match what FromData reads: 0x80 for a response, 0x01 for an empty
            // session.
            byte flags = 0x00;
            if (this.m_messageType == MessageType.Response)
            {
                flags = (byte)(flags | 0x80);
            }
            if (this.m_ysdpStatus == YSDPStatus.SessionEmpty)
            {
                flags = (byte)(flags | 0x01);
            }
            list.Add(flags);
            // A null address, or a family other than IPv4 or IPv6, is written as type 0 with an
            // all-zero field.
            byte masterAddressType = (byte)((this.m_ipAddress == null) ? 0x00 :
                (this.m_ipAddress.AddressFamily == AddressFamily.InterNetwork) ? 0x04 :
                    (this.m_ipAddress.AddressFamily == AddressFamily.InterNetworkV6) ? 0x06 : 0x00);
            list.Add(masterAddressType);
            byte[] ipAddressBytes = (this.m_ipAddress != null) ? this.m_ipAddress.GetAddressBytes() : new byte[0];
            // The address field is always 16 bytes, so an IPv4 address is followed by 12 zero
            // bytes.
            for (int i = 0; i < 16; i++)
            {
                if (i < ipAddressBytes.Length)
                {
                    list.Add(ipAddressBytes[i]);
                }
                else
                {
                    list.Add(0x00);
                }
            }
            // A missing or wrongly sized MAC is written as six zero bytes.
            if ((this.m_macAddress != null) && (this.m_macAddress.Length == 6))
            {
                list.AddRange(this.m_macAddress);
            }
            else
            {
                list.AddRange(new byte[6]);
            }

            var enc = new UTF8Encoding();
            var serviceNameBytes = enc.GetBytes(this.m_serviceName);
            list.Add((byte)serviceNameBytes.Length);
            list.AddRange(serviceNameBytes);
            
            // The section length is reserved as zero and filled in only if the names are written.
            var lengthIndex = list.Count();
            list.Add(0x00);
            list.Add(0x00);

            // The section is written only when all three names are non-empty. Its length counts
            // the name bytes plus their three prefix bytes, e.g. names of 5, 8 and 6 bytes give
            // 22.
            if ((this.m_makerName != "") && (this.m_modelName != "") && (this.m_hostName != ""))
            {
                var makerNameBytes = enc.GetBytes(this.m_makerName);
                list.Add((byte)makerNameBytes.Length);
                list.AddRange(makerNameBytes);
                var modelNameBytes = enc.GetBytes(this.m_modelName);
                list.Add((byte)modelNameBytes.Length);
                list.AddRange(modelNameBytes);
                var hostNameBytes = enc.GetBytes(this.m_hostName);
                list.Add((byte)hostNameBytes.Length);
                list.AddRange(hostNameBytes);

                int length = makerNameBytes.Length + modelNameBytes.Length + hostNameBytes.Length + 3;
                list[lengthIndex] = (byte)(length / 256);
                list[lengthIndex + 1] = (byte)(length % 256);
            }

            // The total length is filled in last, once the size is known. A default request with
            // the 8-byte service name is 41 bytes long, giving 35 here.
            int dataLength = list.Count() - 6;
            list[4] = (byte)(dataLength / 256);
            list[5] = (byte)(dataLength % 256);

            return list.ToArray();
        }
    }
}
