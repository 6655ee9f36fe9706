/*
 * Updates one device's firmware in a single background run: it switches the device into update
 * mode over the DCP text port, waits for the restart, then uploads the image over FTP and tells
 * the device to apply it. StartSend launches SeqUpdate on a Task, which calls each step in order
 * and stops at the first one that returns false. The steps share the control connection, its
 * stream and the data connection as fields, and a failing step records why in m_resultType, which
 * Finished reports with the MAC address when the run ends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VXL1_16P_FirmwareUpdater
{
    internal class FileSender : IDisposable
    {
        public enum ResultType
        {
            None,
            Error_Timeout,
            Error_Command,
            Completed
        }

        /// <summary>
        /// Handlers run on the background task's thread, after the run has ended whether it
        /// succeeded or not.
        /// </summary>
        internal delegate void FinishedEventHandler(string macAddress, ResultType type);
        internal event FinishedEventHandler Finished;

        //送信ブロックサイズ
        private const int BufferSize = 1024;
        //FTPポート番号(TCP)
        private const int FtpPortNumber = 21;
        //DCPポート番号(TCP)
        private const int ScpPortNumber = 49280;

        //アップデートモードコマンド
        private const string CommandUpdateMode = "devmode update\n";
        //アップデートモード後の待ち時間
        private const int UpdateModeWaitTime = 60000; //60000ms

        //書き込みコマンドタイムアウト
        private const int WriteCommandTimeout = 5000; //5000ms
        //読込みコマンドタイムアウト
        private const int ReadCommandTimeout = 5000; //5000ms

        //ファーム送信タイムアウト
        private const int SendFirmFileTimeout = 60000; //60000ms

        //ファーム書込み後の返信待ちタイムアウト
        private const int ReadReplyWriteFileTimeout = 60000; //60000ms

        //FTPコマンド・シーケンス
        private const string CommandUser = "USER <FTP_USER>\r\n";
        private const string CommandPass = "PASS <FTP_PASSWORD>\r\n";
        private const string CommandType = "TYPE I\r\n";
        private const string CommandPasv = "PASV\r\n";
        private const string CommandStor = "STOR VXL1_PROG.BIN\r\n";
        private const string CommandSite = "SITE apply prog\r\n";

        private IPAddress m_ipAddress;
        private string m_macAddress = "";
        private TcpClient m_controlTcp;
        private NetworkStream m_controlStream;
        private TcpClient m_dataTcp;
        private bool m_disposed;
        /// <summary>
        /// Stays None until a step fails or SendSite succeeds, so it becomes Completed only once
        /// the SITE command is accepted.
        /// </summary>
        private ResultType m_resultType;
        private byte[] m_firmData;

        public FileSender(IPAddress ipAddress, string macAddress, byte[] firmData)
        {
            m_ipAddress = ipAddress;
            m_macAddress = macAddress;
            m_firmData = firmData;
        }

        /// <summary>
        /// Returns false when a control connection already exists or no image was given; otherwise
        /// it returns true at once, before any network work, and the outcome arrives later through
        /// Finished.
        /// </summary>
        public bool StartSend()
        {
            if (m_controlTcp != null)
            {
                return false;
            }

            if (m_firmData == null)
            {
                return false;
            }

            //送信シーケンスをスレッドで開始する
            var task = new Task(SeqUpdate);
            task.Start();

            return true;
        }

        private void SeqUpdate()
        {
            // Each FTP step relies on the session state left by the one before it, so the order is
            // fixed; a false from any step skips all later ones but still reaches the Finished
            // call.
            var success = false;

            //アップデート・モード
            success = SendUpdateMode();

            //FTP：セッション開始
            if (success == true)
            {
                success = StartFTP();
            }

            //FTP：ユーザー名通知
            if (success == true)
            {
                success = SendUser();
            }

            //FTP：パスワード通知
            if (success == true)
            {
                success = SendPass();
            }

            //FTP：TYPE通知
            if (success == true)
            {
                success = SendType();
            }

            //FTP：PASVコマンド送信とデータ受信用ポート番号取得
            if (success == true)
            {
                success = SendPasv();
            }

            //FTP：STORファイル指定
            if (success == true)
            {
                success = SendStor();
            }

            //FTP：ファイル送信
            if (success == true)
            {
                success = SendFirmFile();
            }

            //FTP：SITE APPLY
            if (success == true)
            {
                success = SendSite();
            }

            //シーケンス終了
            Finished(m_macAddress, m_resultType);
        }

        /// <summary>
        /// Sends the update-mode command and then sleeps a full minute whatever the device does,
        /// before FTP is tried. An IOException, which a write timeout raises, counts as a timeout;
        /// any other failure, such as a refused connection, counts as a command error.
        /// </summary>
        private bool SendUpdateMode()
        {
            var result = true;

            //DCPのTCP
            var tcpClient = new TcpClient();
            try
            {
                tcpClient.Connect(m_ipAddress, ScpPortNumber);

                var stream = tcpClient.GetStream();
                stream.WriteTimeout = WriteCommandTimeout;

                //送信
                SendData(stream, CommandUpdateMode);

                //再起動が開始されるまでwait
                Thread.Sleep(UpdateModeWaitTime);
            }
            catch (System.IO.IOException)
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }
            catch
            {
                m_resultType = ResultType.Error_Command;
                result = false;
            }
            finally
            {
                tcpClient.Close();
            }

            return result;
        }

        private bool StartFTP()
        {
            var result = true;

            try
            {
                m_controlTcp = new TcpClient();
                m_controlTcp.Connect(m_ipAddress, FtpPortNumber);
                m_controlStream = m_controlTcp.GetStream();

                var str = ReadResponse(m_controlStream, ReadCommandTimeout);
                // 220 is the FTP server's ready greeting; an exception while connecting or reading
                // is recorded as a timeout and a different reply code as a command error, the same
                // split every FTP step uses.
                if (str.StartsWith("220") == false)
                {
                    m_resultType = ResultType.Error_Command;
                    result = false;
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }

            return result;
        }

        private bool SendUser()
        {
            var result = true;

            try
            {
                SendData(CommandUser);

                var str = ReadResponse(m_controlStream, ReadCommandTimeout);
                // 331 means the user name was accepted and a password is expected.
                if (str.StartsWith("331") == false)
                {
                    m_resultType = ResultType.Error_Command;
                    result = false;
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }

            return result;
        }

        private bool SendPass()
        {
            var result = true;

            try
            {
                SendData(CommandPass);

                var str = ReadResponse(m_controlStream, ReadCommandTimeout);
                // 230 confirms the login.
                if (str.StartsWith("230") == false)
                {
                    m_resultType = ResultType.Error_Command;
                    result = false;
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }

            return result;
        }

        private bool SendType()
        {
            var result = true;

            try
            {
                SendData(CommandType);

                var str = ReadResponse(m_controlStream, ReadCommandTimeout);
                if (str.StartsWith("200") == false)
                {
                    m_resultType = ResultType.Error_Command;
                    result = false;
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }

            return result;
        }

        private bool SendPasv()
        {
            var result = true;

            try
            {
                SendData(CommandPasv);

                var str = ReadResponse(m_controlStream, ReadCommandTimeout);
                // 227 is the passive-mode reply carrying the port the server listens on for data.
                if (str.StartsWith("227") == false)
                {
                    m_resultType = ResultType.Error_Command;
                    result = false;
                }
                else
                {
                    //ポート番号を切り出す
                    var pasv = GetPortNumber(str);
                    if (pasv == -1)
                    {
                        m_resultType = ResultType.Error_Command;
                        result = false;
                    }
                    else
                    {
                        //データ転送用のセッションを開始する
                        m_dataTcp = new TcpClient();
                        // Only the port is taken from the reply; the connection goes to the device
                        // address already known.
                        m_dataTcp.Connect(m_ipAddress, pasv);
                    }
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }

            return result;
        }

        private bool SendStor()
        {
            var result = true;

            try
            {
                SendData(CommandStor);

                var str = ReadResponse(m_controlStream, ReadCommandTimeout);
                // 150 means the server is ready to take the file on the data connection.
                if (str.StartsWith("150") == false)
                {
                    m_resultType = ResultType.Error_Command;
                    result = false;
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }

            return result;
        }

        private bool SendFirmFile()
        {
            var result = true;

            //ファーム送信開始
            try
            {
                try
                {
                    using (var stream = m_dataTcp.GetStream())
                    {
                        stream.WriteTimeout = SendFirmFileTimeout;
                        // The write may run up to the one-minute send timeout; a failure here is
                        // recorded as a command error, not a timeout.
                        stream.Write(m_firmData, 0, m_firmData.Length);
                    }
                }
                catch
                {
                    m_resultType = ResultType.Error_Command;
                    result = false;
                }
                finally
                {
                    // Closing the data connection marks the end of the file for the server and
                    // happens even after a failed write; only then does the server send its final
                    // reply on the control connection.
                    m_dataTcp.Close();
                    m_dataTcp = null;
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }

            if (result == false)
            {
                return false;
            }

            //ファーム送信の結果を受信(送信と受信をオーバーラップさせてもいい気がしたが、今はシリアル化している)
            try
            {
                // 226 is the transfer-complete reply; it is read with the one-minute timeout
                // instead of the five-second command timeout.
                var str = ReadResponse(m_controlStream, ReadReplyWriteFileTimeout);
                if (str.StartsWith("226") == false)
                {
                    m_resultType = ResultType.Error_Command;
                    result = false;
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }

            return result;
        }

        private bool SendSite()
        {
            var result = true;

            //書込み結果に問題なければ、SITEを送信
            try
            {
                // A 200 reply to this command is the only point where the run is marked Completed.
                SendData(CommandSite);

                var str = ReadResponse(m_controlStream, ReadCommandTimeout);
                if (str.StartsWith("200") == false)
                {
                    m_resultType = ResultType.Error_Command;
                    result = false;
                }
                else
                {
                    m_resultType = ResultType.Completed;
                }
            }
            catch
            {
                m_resultType = ResultType.Error_Timeout;
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Reads until the gathered text ends with a line feed, applying the timeout to each read
        /// separately, so a reply arriving in pieces can take longer than one timeout in total;
        /// reads of "22" and "0 ready\n" join to "220 ready\n" and stop. A zero-length read means
        /// the peer closed, and the text gathered so far, possibly empty, is returned and then
        /// fails the caller's reply-code check.
        /// </summary>
        private string ReadResponse(NetworkStream stream, int timeout = ReadCommandTimeout)
        {
            var str = "";

            //CRLFでつながっていることを確認する...と言いたかったが、
            //VXL1がLFしか返さないのでLF1文字で料理
            //なのでこうなる↓
            while (str.EndsWith("\n") == false)
            {
                var buffer = new byte[BufferSize];

                stream.ReadTimeout = timeout;
                var length = stream.Read(buffer, 0, buffer.Length);
                if (length > 0)
                {
                    var received = new ASCIIEncoding().GetString(buffer, 0, length);
                    str += received;
                }
                else
                {
                    //接続が閉じられた
                    break;
                }
            }
            return str;
        }

        private void SendData(NetworkStream stream, string data)
        {
            var sendData = new ASCIIEncoding().GetBytes(data);
            stream.Write(sendData, 0, sendData.Length);            
        }

        /// <summary>
        /// Used for every FTP command on the control connection, resetting the write timeout before
        /// each send; an exception reaches the calling step, which records it as a timeout.
        /// </summary>
        private void SendData(string data)
        {
            m_controlStream.WriteTimeout = WriteCommandTimeout;
            SendData(m_controlStream, data);
        }

        /// <summary>
        /// The text from the opening parenthesis up to the closing one is split on commas into six
        /// parts, the last two being the high and low bytes of the port. For a reply ending in
        /// (h1,h2,h3,h4,195,80) that gives 195 * 256 + 80 = 50000; a missing parenthesis, a part
        /// count other than six or a non-numeric port part gives -1.
        /// </summary>
        private int GetPortNumber(string data)
        {
            var start = data.IndexOf('(');
            if (start == -1)
            {
                return -1;
            }

            var end = data.IndexOf(')');
            if (end == -1)
            {
                return -1;
            }

            var arr = data.Substring(start, end - start).Split(new char[] { ',' });
            if (arr.Length != 6)
            {
                return -1;
            }

            var upper = 0;
            var lower = 0;
            if (int.TryParse(arr[4], out upper) == false)
            {
                return -1;
            }
            
            if (int.TryParse(arr[5], out lower) == false)
            {
                return -1;
            }

            return (upper * 256) + lower;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the control and data connections only when called from Dispose, not from the
        /// finalizer, and the flag makes later calls do nothing; the control connection stays open
        /// after a run until this is called.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed == true)
            {
                return;
            }

            if (disposing == true)
            {
                if (m_controlTcp != null)
                {
                    m_controlTcp.Close();
                }

                if (m_dataTcp != null)
                {
                    m_dataTcp.Close();
                }
            }

            m_disposed = true;
        }

        ~FileSender()
        {
            Dispose(false);
        }
    }
}
