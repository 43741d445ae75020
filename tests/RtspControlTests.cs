/*
 * Exercises the RTSP control path of the running Gateway through RtspClient and checks the reply
 * text of each request. It covers digest authentication on OPTIONS, SDP content per camera and
 * profile, SETUP transport replies, stopping and restarting the service, and framing of a request
 * split across writes. The last test checks how RtspRequest parses the request line, headers and
 * URL segments.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DllRtspServerMan.Tests
{
    public class RtspControlTests
    {
        static readonly string URL = Gateway.Url(Gateway.CAM, "1");

        [Fact]
        public void Options_AnswersDigestChallengeAndChecksPassword()
        {
            using RtspClient c = new RtspClient();
            c.m_strPassword = "wrong";
            string r = c.Request("OPTIONS", URL);
            Assert.StartsWith("RTSP/1.0 401 Unauthorized\r\nCSeq: 2\r\n", r);
            // The challenge nonce must be 32 uppercase hex digits.
            Assert.Matches("WWW-Authenticate: Digest realm=\"MediaGateway\", nonce=\"[0-9A-F]{32}\"", r);
            c.m_strPassword = "admin1234";
            r = c.Request("OPTIONS", URL);
            Assert.StartsWith("RTSP/1.0 200 OK", r);
            Assert.Contains("Public: DESCRIBE, SETUP, TEARDOWN, PLAY, PAUSE, OPTIONS, GET_PARAMETER", r);
        }

        [Fact]
        public void Describe_OffersTheProfileCodecAndAudioOnlyWhenOn()
        {
            using RtspClient c = new RtspClient();
            string r = c.Request("DESCRIBE", Gateway.Url(Gateway.CAM, "2"));
            Assert.StartsWith("RTSP/1.0 200 OK", r);
            Assert.Contains("Content-Type: application/sdp", r);
            // Profile 2 offers only H.265, and its control URL ends in track 4.
            Assert.Contains("a=rtpmap:98 H265/90000\r\na=control:" + Gateway.Url(Gateway.CAM, "2") + "/4\r\n", r);
            Assert.DoesNotContain("H264", r);
            Assert.Contains("m=audio 40852 RTP/AVP 0\r\nb=AS:64\r\na=rtpmap:0 PCMU/8000", r);

            // Profile 3 of the no-audio camera offers payload type 26 on port 40848 and has no
            // audio section.
            r = c.Request("DESCRIBE", Gateway.Url(Gateway.CAM_NOAUDIO, "3"));
            Assert.Contains("m=video 40848 RTP/AVP 26", r);
            Assert.DoesNotContain("m=audio", r);

            // An unknown camera, an unknown profile and a non-RTSP request all get 404.
            Assert.StartsWith("RTSP/1.0 404 Not Found", c.Request("DESCRIBE", Gateway.Url("99999999-9999-9999-9999-999999999999", "1")));
            Assert.StartsWith("RTSP/1.0 404 Not Found", c.Request("DESCRIBE", Gateway.Url(Gateway.CAM, "9")));
            c.SendRaw("GET / HTTP/1.1\r\nHost: x\r\n\r\n");
            Assert.StartsWith("RTSP/1.0 404 Not Found", c.ReadReply());
        }

        [Fact]
        public void Setup_AnswersTheTrackChannelsOrClientAndServerPorts()
        {
            using RtspClient c = new RtspClient();
            c.Request("DESCRIBE", URL);
            // The client asks for channels 0-1, but the reply uses 2-3 to match track 2.
            string r = c.Request("SETUP", URL + "/2", "Transport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n");
            Assert.Contains("Session: 3;timeout=60\r\n", r);
            Assert.Contains("Transport: RTP/AVP/TCP;unicast;interleaved=2-3\r\n", r);
            r = c.Request("SETUP", URL + "/6", "Transport: RTP/AVP;unicast;client_port=5000-5001\r\n");
            // UDP setup echoes the client ports and adds the server pair 14520-14521.
            Assert.Contains("Transport: RTP/AVP;unicast;client_port=5000-5001;server_port=14520-14521\r\n", r);
            Assert.StartsWith("RTSP/1.0 200 OK", c.Request("GET_PARAMETER", URL, "Session: 3\r\n"));
        }

        [Fact]
        public void StopService_FreesThePort_StartServiceListensAgain()
        {
            _ = Gateway.ServerMan;
            Gateway.ServerMan.StopService();
            try
            {
                // After StopService a connection fails and the port can be bound again, so the
                // socket has been released.
                Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", Gateway.PORT));
                TcpListener listener = new TcpListener(IPAddress.Loopback, Gateway.PORT);
                listener.Start();
                listener.Stop();
            }
            finally
            {
                // Restarting in finally keeps the service up for later tests even if an assertion
                // fails.
                Gateway.ServerMan.StartService();
            }
            using RtspClient c = new RtspClient();
            Assert.StartsWith("RTSP/1.0 200 OK", c.Request("OPTIONS", URL));
        }

        [Fact]
        public void RequestSplitAcrossWrites_IsFramedByTheBlankLine()
        {
            using RtspClient c = new RtspClient();
            // The first write lacks the blank line, so it is complete only when the second write's
            // leading CRLF arrives; the rest of that write is a whole second request.
            c.SendRaw("OPTIONS " + URL + " RTSP/1.0\r\nCSeq: 1\r\n");
            Thread.Sleep(200);
            c.SendRaw("\r\nOPTIONS " + URL + " RTSP/1.0\r\nCSeq: 2\r\n\r\n");
            // Each request gets its own reply, in order, with its own CSeq.
            Assert.StartsWith("RTSP/1.0 401 Unauthorized\r\nCSeq: 1\r\n", c.ReadReply());
            Assert.StartsWith("RTSP/1.0 401 Unauthorized\r\nCSeq: 2\r\n", c.ReadReply());
        }

        [Fact]
        public void RequestParser_ReadsRequestLineHeadersAndUrlSegments()
        {
            RtspRequest r = new RtspRequest("SETUP rtsp://h:1/" + Gateway.CAM + "/7/IFrame/LimitNonKeyFrame/4 RTSP/1.0\r\nCSeq: 12\r\nSession: 3;timeout=60\r\n"
                + "Transport: RTP/AVP;unicast;client_port=6000-6001\r\n"
                + "Authorization: Digest username=\"u\", realm=\"MediaGateway\", nonce=\"n\", uri=\"rtsp://h:1/x\", response=\"abc\"\r\n\r\n", false);
            // LimitNonKeyFrame in the path sets m_bLimitNonKeyFrame, client_port without TCP
            // leaves m_bRTPOnTcp false, and the Digest header sets authInfo.
            Assert.True(r.validRequest && r.authInfo && r.m_bLimitNonKeyFrame && !r.m_bRTPOnTcp && !r.m_bMulticast && !r.m_bPlayback);
            // Profile 7 comes from the segment after the camera id, and trackID 4 comes from the
            // last segment.
            Assert.Equal(("SETUP", 12, "3", 7u, 4, 6000, 6001), (r.m_sCommand, r.m_nSeq, r.m_sSession, r.profile, r.trackID, r.m_nClientRtpPort, r.m_nClientRtcpPort));
            Assert.Equal((Guid.Parse(Gateway.CAM), "IFrame"), (r.cameraUID, r.m_lstPrefix[5]));
            Assert.Equal(("u", "rtsp://h:1/x", "abc"), (r.username, r.uri, r.response));

            Assert.True(new RtspRequest("SETUP rtsp://h/x RTSP/1.0\r\nTransport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n\r\n", false).m_bRTPOnTcp);
            Assert.True(new RtspRequest("SETUP rtsp://h/x RTSP/1.0\r\nTransport: RTP/AVP;multicast\r\n\r\n", false).m_bMulticast);
            Assert.False(new RtspRequest("GET / HTTP/1.1\r\n\r\n", false).validRequest);
            // Basic credentials do not set authInfo.
            Assert.False(new RtspRequest("OPTIONS rtsp://h/x RTSP/1.0\r\nAuthorization: Basic YTpi\r\n\r\n", false).authInfo);
        }
    }
}
