using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using GatewayHost;
using NetworkLib;
using Xunit;
using static CommonLib.CODEC_TYPE;
using static CommonLib.FRAME_TYPE;

namespace DllRtspServerMan.Tests
{
    public class MediaTests
    {
        static string Dir = Path.Combine(AppContext.BaseDirectory, "media");
        static byte[] FirstH264 => MediaFile.LoadVideo(Path.Combine(Dir, "h264.264"), CODEC_H264)[0].m_btFrame;

        static string Tcp(int t) => t + "|RTP/AVP/TCP;unicast;interleaved=" + t + "-" + (t + 1);

        // DESCRIBE, SETUP "track|transport"s, PLAY; returns the replies
        static string Play(RtspClient c, string strUrl, params string[] setups)
        {
            string all = c.Request("DESCRIBE", strUrl);
            foreach (string s in setups)
                all += c.Request("SETUP", strUrl + "/" + s.Split('|')[0], "Transport: " + s.Split('|')[1] + "\r\n");
            all += c.Request("PLAY", strUrl, "Session: 3\r\n");
            Assert.Equal(setups.Length + 2, Regex.Matches(all, "RTSP/1.0 200 OK").Count);
            return all;
        }

        // NAL units (hex) of Annex-B data, trailing zero bytes dropped
        static string[] Nals(byte[] b) => Regex.Split(Convert.ToHexString(b), "(?=00)(?<=^(?:..)*)(?:00)*(?:000001|$)").Where(x => x != "").ToArray();

        // Annex-B of a frame's RTP packets (single NAL, FU-A)
        static byte[] Frame(Func<byte[]> next)
        {
            MemoryStream f = new();
            byte[] p;
            do
            {
                p = next();
                bool fu = (p[12] & 0x1F) == 28;
                if (!fu || (p[13] & 0x80) != 0)
                    f.Write(new byte[] { 0, 0, 0, 1, fu ? (byte)((p[12] & 0xE0) | (p[13] & 0x1F)) : p[12] });
                f.Write(p.AsSpan(fu ? 14 : 13));
            }
            while ((p[1] & 0x80) == 0);
            return f.ToArray();
        }

        static RequestObj LastOpen(string strCam) => Gateway.Requests(REQ_TYPE.MEDIA_OPEN).Last(x => x.m_lstData[0] is MediaReq m && m.Uuid == Guid.Parse(strCam));

        static uint MediaID(string strCam) => ((MediaReq)LastOpen(strCam).m_lstData[0]).m_nMediaID;

        static bool Closed(uint id) => SpinWait.SpinUntil(() => Gateway.Requests(REQ_TYPE.MEDIA_CLOSE).Any(r => ((MediaReq)r.m_lstData[0]).m_nMediaID == id), 3000);

        static MediaObj Obj(BaseFrame f, uint nSessID = 0) => new() { m_nSessID = nSessID, m_nStreamType = STREAM_TYPE.VIDEO_AUDIO, m_nMulticastPort = 14522, m_lstFrame = { f } };

        static VideoFrame H264(FRAME_TYPE t, int w, int h, byte tag) => new() { m_nCodecType = CODEC_H264, m_nFrameType = t, m_nWidth = w, m_nHeight = h, m_btFrame = new byte[] { 0, 0, 0, 1, 0x41, tag } };

        static AudioFrame G711(byte x) => new() { m_nCodecType = CODEC_G711U, m_btFrame = new[] { x } };

        static UdpClient Udp() => new(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 3000 } };

        static int Port(UdpClient u) => ((IPEndPoint)u.Client.LocalEndPoint).Port;

        // an RtspSession on a local TCP connection; c is the client end
        static RtspSession Direct(out RtspClient c)
        {
            TcpListener l = new(IPAddress.Loopback, 0);
            l.Start();
            c = new RtspClient(new TcpClient("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port));
            RtspSession ses = new((ref RequestObj r) => 0, l.AcceptSocket()) { m_bConnected = true };
            l.Stop();
            return ses;
        }

        // an authorized request straight into a Direct session (its D_Request answers 0)
        static void Receive(RtspSession ses, string strLine, string strHeaders)
        {
            byte[] req = Encoding.UTF8.GetBytes(strLine + " RTSP/1.0\r\nCSeq: 1\r\n" + strHeaders + "Authorization: Digest username=\"admin\", uri=\"x\", response=\"y\"\r\n\r\n");
            ses.OnReceived(new RecvPacket { Buffer = req, RecvLength = req.Length });
        }

        // ITU-T G.711 mu-law
        static byte MuLaw(int s)
        {
            int e = 7, m = Math.Min(Math.Abs(s), 32635) + 0x84;
            while (e > 0 && (m & (0x4000 >> (7 - e))) == 0)
                e--;
            return (byte)~((s < 0 ? 0x80 : 0) | (e << 4) | ((m >> (e + 3)) & 0x0F));
        }

        [Fact]
        public void LiveTcp_FirstFrameMatchesFile_CloseSendsMediaClose()
        {
            using RtspClient c = new();
            string play = Play(c, Gateway.Url(Gateway.CAM, "1"), Tcp(2));
            int seq = int.Parse(Regex.Match(play, @"seq=(\d+)").Groups[1].Value), n = 0;
            byte[] frame = Frame(() =>
            {
                byte[] p = c.ReadPacket();
                Assert.Equal(new[] { 2, 98, (seq + n++) & 0xFFFF }, new[] { p[0], p[2] & 0x7F, (p[3] << 8) | p[4] });
                return p[1..];
            });
            string[] want = Nals(FirstH264);
            Assert.Equal(3, want.Length);
            Assert.Equal(want, Nals(frame));
            uint id = MediaID(Gateway.CAM);
            c.Dispose();
            Assert.True(Closed(id));
        }

        [Fact]
        public void IFrameUrl_SendsOnlyKeyFrames()
        {
            using RtspClient c = new();
            Play(c, Gateway.Url(Gateway.CAM, "1/IFrame"), Tcp(2));
            int n = 0;
            for (Stopwatch w = Stopwatch.StartNew(); w.ElapsedMilliseconds < 1500; n++)
            {
                byte[] p = c.ReadPacket();
                int t = p[13] & 0x1F;
                Assert.True(t == 7 || t == 5 || (t == 28 && (p[14] & 0x1F) == 5), "NAL " + t);
                while ((p[2] & 0x80) == 0)
                    p = c.ReadPacket();
            }
            Assert.True(n >= 2);
        }

        [Fact]
        public void ListenCamera_AudioFlows_CloseSendsListenStopAndMediaClose()
        {
            using RtspClient c = new();
            Play(c, Gateway.Url(Gateway.CAM_LISTEN, "1"), Tcp(2), Tcp(6));
            uint id = MediaID(Gateway.CAM_LISTEN);
            byte[] p = c.ReadPacket();
            for (int i = 0; i < 100 && p[0] != 6; i++)
                p = c.ReadPacket();
            Assert.Equal(new[] { 6, 0 }, new[] { p[0], p[2] & 0x7F });
            c.Dispose();
            Assert.True(SpinWait.SpinUntil(() => Gateway.Requests(REQ_TYPE.MEDIA_PASS).Any(r => r.m_lstData[0] is MediaCtrl m && m.m_nMediaID == id && m.m_nControl == MEDIA_CONTROL.LISTEN_STOP), 3000));
            Assert.True(Closed(id));
        }

        [Fact]
        public void UnsupportedVideoCodec_SendsNotSupportCodecJpeg()
        {
            RtspSession ses = Direct(out RtspClient c);
            using IDisposable d = c;
            ses.OnMedia(Obj(new VideoFrame { m_nCodecType = CODEC_NONE, m_btFrame = new byte[9] }));
            byte[] p = c.ReadPacket();
            // channel, PT, RFC 2435 width/8, height/8 of the 320x240 image
            Assert.Equal(new[] { 0, 26, 40, 30 }, new[] { p[0], p[2] & 0x7F, p[19], p[20] });
            ses.Close();
        }

        [Fact]
        public void Transcode_UndecodableAacDoesNotStopStream_PcmSentAsMuLaw()
        {
            RtspSession ses = Direct(out RtspClient c);
            using IDisposable d = c;
            Receive(ses, "SETUP " + Gateway.Url(Gateway.CAM_PCM, "1/6"), "Transport: RTP/AVP/TCP;unicast;interleaved=6-7\r\n");
            Assert.StartsWith("RTSP/1.0 200 OK", c.ReadReply());
            Assert.Equal(0, ses.OnMedia(Obj(new AudioFrame { m_nCodecType = CODEC_AAC, m_btFrame = new byte[100] })));
            c.ReadPacket();
            byte[] pcm = MediaFile.LoadAudio(Path.Combine(Dir, "pcm.wav"))[0].m_btFrame;
            Assert.Equal(0, ses.OnMedia(Obj(new AudioFrame { m_nCodecType = CODEC_PCM, m_btFrame = pcm.ToArray() })));
            byte[] p = c.ReadPacket();
            Assert.Equal(new[] { 6, 0 }, new[] { p[0], p[2] & 0x7F });
            Assert.Equal(Enumerable.Range(0, 160).Select(i => MuLaw((short)(pcm[2 * i] | (pcm[2 * i + 1] << 8)))).ToArray(), p[13..]);
            ses.Close();
        }

        [Fact]
        public void LiveUdp_VideoAndAudioToClientPorts_StopAfterClose()
        {
            using UdpClient v = Udp(), a = Udp();
            using RtspClient c = new();
            string U(int t, UdpClient x) => t + "|RTP/AVP;unicast;client_port=" + Port(x) + "-" + (Port(x) + 1);
            string r = Play(c, Gateway.Url(Gateway.CAM, "1"), U(2, v), U(6, a));
            Assert.Contains("server_port=14520-14521", r);
            IPEndPoint from = null;
            byte[] d = v.Receive(ref from);
            Assert.Equal("127.0.0.1:14520", from.ToString());
            Assert.Equal(98, d[1] & 0x7F);
            Assert.Equal(Nals(FirstH264)[0], Nals(new byte[] { 0, 0, 1 }.Concat(d[12..]).ToArray())[0]);
            Assert.Equal(0, a.Receive(ref from)[1] & 0x7F);
            c.Dispose();
            Thread.Sleep(300);
            while (v.Available > 0)
                v.Receive(ref from);
            v.Client.ReceiveTimeout = 700;
            Assert.Throws<SocketException>(() => v.Receive(ref from));
        }

        [Fact]
        public void RtpUdpSession_AudioEnableAndNonKeyFrameLimit()
        {
            _ = Gateway.ServerMan;
            using UdpClient v = Udp(), a = Udp();
            RtpUdpSession u = new("127.0.0.1", Gateway.RTP_PORT, Port(v), Port(a));
            IPEndPoint from = null;
            u.SetAudioEnable(false);
            Assert.Equal(-1, u.OnMedia(Obj(G711(1))));
            u.SetAudioEnable(true);
            Assert.Equal(0, u.OnMedia(Obj(G711(2))));
            Assert.Equal(2, a.Receive(ref from)[12]);
            u.SetLimitNonKeyFrame(true);
            Assert.Equal(-1, u.OnMedia(Obj(H264(P_FRAME, 1280, 720, 1))));
            Assert.Equal(0, u.OnMedia(Obj(H264(I_FRAME, 1280, 720, 2))));
            Assert.Equal(0, u.OnMedia(Obj(H264(P_FRAME, 640, 480, 3))));
            Assert.Equal(new byte[] { 2, 3 }, new[] { v.Receive(ref from)[13], v.Receive(ref from)[13] });
            u.Close();
        }

        [Fact]
        public void Multicast_PlayAndServerManRouting()
        {
            IPAddress grp = IPAddress.Parse("224.0.0.1");
            using Socket m = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 3000 };
            m.Bind(new IPEndPoint(grp, 14522));
            m.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(grp));
            using RtspClient c = new();
            Assert.Contains("multicast;destination=224.0.0.1;port=14522-14523;ttl=2", Play(c, Gateway.Url(Gateway.CAM_NOAUDIO, "1"), "2|RTP/AVP;multicast"));
            byte[] b = new byte[2000];
            m.Receive(b);
            Assert.Equal(98, b[1] & 0x7F);
            VideoFrame f = H264(P_FRAME, 320, 240, 0x5A);
            Assert.Equal(0, Gateway.ServerMan.OnMedia(Obj(f, LastOpen(Gateway.CAM_NOAUDIO).m_nSessID)));
            bool got = false;
            for (int i = 0; i < 300 && !got; i++)
                got = m.Receive(b) == 14 && b[12] == 0x41 && b[13] == 0x5A;
            Assert.True(got);
            Assert.Equal((int)RES_CODE.ERR_NOTVALIDSESSION, Gateway.ServerMan.OnMedia(Obj(f, 999999)));
            RequestObj req = new(REQ_TYPE.MEDIA_OPEN) { m_nSessID = 999999 };
            req.m_lstData.Add(new MediaReq { m_nPtclType = MEDIA_PROTOCOL_TYPE.PTC_RTPMULTICAST, m_nStreamType = STREAM_TYPE.VIDEO_AUDIO });
            Assert.Equal((int)RES_CODE.ERR_NOTCONNECT, Gateway.ServerMan.Request(ref req));
        }

        [Fact]
        public void MulticastPlayback_OpenAnswerWithDevice_Handled()
        {
            RtspSession ses = Direct(out RtspClient c);
            using IDisposable d = c;
            string u = Gateway.Url(Gateway.CAM, "1/Playback");
            foreach (string s in new[] { "DESCRIBE " + u, "SETUP " + u + "/2", "PLAY " + u })
                Receive(ses, s, "Transport: RTP/AVP;multicast\r\nRange: clock=20260101T100000Z-20260101T100100Z\r\n");
            RequestObj res = new(REQ_TYPE.MEDIA_OPEN) { m_nResCode = RES_CODE.SUCCESS };
            res.m_lstData.Add(new MediaReq { m_nStreamType = STREAM_TYPE.PLAYBACK, m_lstTime = { new MediaReq.TimeInfo() } });
            res.m_lstData.Add(new BaseComponent(Guid.Empty));
            Assert.Equal(0, ses.OnResponse(res));
            ses.Close();
        }
    }
}
