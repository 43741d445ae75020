using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CommonLib;
using GatewayHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DllRtspServerMan.Tests
{
    // the gateway as its host program joins it, started once on 127.0.0.1 for all tests
    static class Gateway
    {
        public const int PORT = 14513;
        public const int RTP_PORT = 14520;
        public const string CAM = "11111111-1111-1111-1111-111111111111";
        public const string CAM_LISTEN = "22222222-2222-2222-2222-222222222222";
        public const string CAM_NOAUDIO = "33333333-3333-3333-3333-333333333333";
        public const string CAM_PCM = "44444444-4444-4444-4444-444444444444";
        public static readonly DataManStub DataMan;
        public static readonly RtspServerMan ServerMan;

        static Gateway()
        {
            SystemConfig.m_strPath = Path.Combine(Path.GetTempPath(), "rtsp_test_" + Environment.ProcessId + ".ini");
            File.WriteAllText(SystemConfig.m_strPath, "ListenIP=127.0.0.1\nRtspPort=" + PORT + "\nRtpUdpPort=" + RTP_PORT + "\nMulticastIP=224.0.0.1\n");
            DataMan = new DataManStub(Path.Combine(AppContext.BaseDirectory, "gateway.data"));
            ServerMan = new RtspServerMan();
            DataMan.AcceptInput(ServerMan.GetInput(MAN_TYPE.DATA));
            ServerMan.StartService();
        }

        public static List<RequestObj> Requests(REQ_TYPE nCommand)
        {
            lock (DataMan.m_lstRequest)
                return DataMan.m_lstRequest.Where(x => x.m_nCommand == nCommand).ToList();
        }

        public static string Url(string strCam, string strPath)
        {
            return "rtsp://127.0.0.1:" + PORT + "/" + strCam + "/" + strPath;
        }
    }

    // a plain RTSP client with digest authentication
    class RtspClient : IDisposable
    {
        public TcpClient m_Client;
        NetworkStream m_Stream;
        string m_strNonce;
        int m_nSeq = 0;
        public string m_strPassword = "admin1234";

        public RtspClient()
            : this(Connect())
        {
        }

        public RtspClient(TcpClient client)
        {
            m_Client = client;
            m_Client.ReceiveTimeout = 5000;
            m_Stream = m_Client.GetStream();
        }

        static TcpClient Connect()
        {
            _ = Gateway.ServerMan;
            return new TcpClient("127.0.0.1", Gateway.PORT);
        }

        public void SendRaw(string strText)
        {
            byte[] bt = Encoding.ASCII.GetBytes(strText);
            m_Stream.Write(bt, 0, bt.Length);
        }

        // sends a request, answering a 401 once with the digest of the password
        public string Request(string strMethod, string strUrl, string strHeaders = "")
        {
            string strAuth = m_strNonce == null ? "" : string.Format("Authorization: Digest username=\"admin\", realm=\"MediaGateway\", nonce=\"{0}\", uri=\"{1}\", response=\"{2}\"\r\n",
                m_strNonce, strUrl, Md5(Md5("admin:MediaGateway:" + m_strPassword) + ":" + m_strNonce + ":" + Md5(strMethod + ":" + strUrl)));
            SendRaw(strMethod + " " + strUrl + " RTSP/1.0\r\nCSeq: " + (++m_nSeq) + "\r\n" + strHeaders + strAuth + "\r\n");
            string strReply = ReadReply();
            Match nonce = Regex.Match(strReply, "nonce=\"(\\w+)\"");
            if (m_strNonce == null && nonce.Success)
            {
                m_strNonce = nonce.Groups[1].Value;
                return Request(strMethod, strUrl, strHeaders);
            }
            return strReply;
        }

        static string Md5(string s)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(s))).ToLowerInvariant();
        }

        byte ReadByte()
        {
            int n = m_Stream.ReadByte();
            if (n < 0)
                throw new EndOfStreamException();
            return (byte)n;
        }

        // the next text reply, skipping interleaved packets
        public string ReadReply()
        {
            StringBuilder sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n"))
            {
                byte b = ReadByte();
                if (b == 0x24 && sb.Length == 0)
                    ReadPacketBody();
                else
                    sb.Append((char)b);
            }
            Match len = Regex.Match(sb.ToString(), @"Content-Length: (\d+)");
            for (int i = 0; len.Success && i < int.Parse(len.Groups[1].Value); i++)
                sb.Append((char)ReadByte());
            return sb.ToString();
        }

        byte[] ReadPacketBody()
        {
            byte[] bt = new byte[3];
            for (int i = 0; i < 3; i++)
                bt[i] = ReadByte();
            byte[] rtp = new byte[(bt[1] << 8) | bt[2]];
            m_Stream.ReadExactly(rtp);
            return new byte[] { bt[0] }.Concat(rtp).ToArray();
        }

        // the next interleaved packet: the channel byte, then the RTP packet
        public byte[] ReadPacket()
        {
            while (ReadByte() != 0x24)
            {
            }
            return ReadPacketBody();
        }

        public void Dispose()
        {
            m_Client.Close();
        }
    }
}
