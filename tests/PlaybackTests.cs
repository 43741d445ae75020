/*
 * Runs end-to-end playback against the test Gateway through RtspClient. It checks both the RTP
 * packets received and the requests the gateway recorded, such as MEDIA_OPEN, MEDIA_PASS controls,
 * MEDIA_CLOSE and MANAGE. Each interleaved packet is read as a channel byte followed by the RTP
 * packet, so every RTP offset is shifted by one. Until polls recorded requests and Next scans
 * packets, both with a time limit. Open runs DESCRIBE, SETUP and PLAY and returns the newest
 * MEDIA_OPEN.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using Xunit;

namespace DllRtspServerMan.Tests;

public class PlaybackTests
{
    const uint T0 = 1767261600; // 2026-01-01 10:00:00 UTC
    const string S = "Session: 3\r\nRange: clock=";
    const string RANGE = S + "20260101T100000Z-20260101T100100Z\r\n";
    static readonly string Url = "rtsp://127.0.0.1:" + Gateway.PORT + "/" + Gateway.CAM + "/1/Playback";

    // p: channel + RTP; extension id at RTP 12, time_t at 16, payload at 24
    static bool Ext(byte[] p) => (p[1] & 0x10) != 0 && p[13] == 0x52 && p[14] == 0x54;
    /// <summary>
    /// Reads the big-endian value at packet index 17, which is RTP offset 16 after the channel
    /// byte; Ext above tests the X bit at p[1] (RTP byte 0) and the two extension id bytes at p[13]
    /// and p[14].
    /// </summary>
    static uint T(byte[] p) => BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(17));

    static void Until(Func<bool> f, string what)
    {
        // Polls every 20 ms for up to 3 s; the condition is evaluated once more in the assertion,
        // so a state reached right at the deadline still passes.
        for (var w = Stopwatch.StartNew(); !f() && w.ElapsedMilliseconds < 3000;)
            Thread.Sleep(20);
        Assert.True(f(), what);
    }

    static byte[] Next(RtspClient c, Func<byte[], bool> f)
    {
        // The 5 s limit is checked only between reads, so a blocking ReadPacket can extend it;
        // returns null when nothing matches.
        for (var w = Stopwatch.StartNew(); w.ElapsedMilliseconds < 5000;)
        {
            byte[] p = c.ReadPacket();
            if (f(p))
                return p;
        }
        return null;
    }

    /// <summary>
    /// Keeps recorded MEDIA_PASS requests whose first data item is a MediaCtrl for this media id
    /// and control kind, in recorded order.
    /// </summary>
    static MediaCtrl[] Ctrls(uint id, MEDIA_CONTROL n) => Gateway.Requests(REQ_TYPE.MEDIA_PASS)
        .Select(r => (MediaCtrl)r.m_lstData[0]).Where(m => m.m_nMediaID == id && m.m_nControl == n).ToArray();

    /// <summary>
    /// Compares the whole ordered history of VIDEO_SPEED values rather than the latest one, so an
    /// extra or repeated speed request makes it fail; after Scale 2 the expected history is 1, 2.
    /// </summary>
    static void Speeds(uint id, params int[] s) =>
        Until(() => Ctrls(id, MEDIA_CONTROL.VIDEO_SPEED).Select(m => m.m_nSpeed).SequenceEqual(s), "speeds " + string.Join(",", s));

    // DESCRIBE, SETUP over TCP, PLAY -> the MEDIA_OPEN request
    static RequestObj Open(RtspClient c, string range, params int[] tracks)
    {
        // Each track t is set up over TCP on channels t and t+1.
        Assert.StartsWith("RTSP/1.0 200", c.Request("DESCRIBE", Url));
        foreach (int t in tracks)
            Assert.Contains($"interleaved={t}-{t + 1}", c.Request("SETUP", Url + "/" + t, $"Transport: RTP/AVP/TCP;interleaved={t}-{t + 1}\r\n"));
        string r = c.Request("PLAY", Url, range);
        Assert.StartsWith("RTSP/1.0 200", r);
        Assert.Contains("RTP-Info: ", r);
        return Gateway.Requests(REQ_TYPE.MEDIA_OPEN).Last(); // tests run serially
    }

    static uint Id(RequestObj o) => ((MediaReq)o.m_lstData[0]).m_nMediaID;

    [Fact]
    public void Playback_Tcp_RecTime_Speed_Seek_Close()
    {
        using var c = new RtspClient();
        string sdp = c.Request("DESCRIBE", Url);
        // Splitting on the m=video prefix yields one more piece than there are matches, so 4
        // pieces mean three video descriptions.
        Assert.Equal(3, sdp.Split("m=video ").Length - 1);
        foreach (string s in new[] { "RTP/AVP 26\r\n", "rtpmap:98 H264/", "rtpmap:98 H265/", "m=audio 40852 RTP/AVP 0\r\n", "rtpmap:0 PCMU/" })
            Assert.Contains(s, sdp);
        // Only track 2 is set up, so packets read below arrive on channel 2.
        var open = Open(c, RANGE, 2);
        uint id = Id(open);

        byte[] p = c.ReadPacket();
        Assert.Equal(2, p[0]);
        Assert.True(Ext(p));
        Assert.Equal(T0, T(p));
        Assert.InRange(T(Next(c, q => T(q) > T0)), T0 + 1, T0 + 3);

        // Scale 2: only key frames (SPS first) from the first one on
        c.Request("PLAY", Url, RANGE + "Scale: 2\r\n");
        Speeds(id, 1, 2);
        var starts = new List<int>();
        bool start = true;
        // start is updated after each packet from the marker bit at p[2] (RTP byte 1), so the
        // packet after a marked one begins a new frame, and its NAL type at p[25] (payload byte 0)
        // is recorded.
        for (var w = Stopwatch.StartNew(); w.ElapsedMilliseconds < 1500; start = (p[2] & 0x80) != 0)
        {
            p = c.ReadPacket();
            if (start)
                starts.Add(p[25] & 0x1F);
        }
        // Frames before the first SPS may still come from normal-speed playback and are dropped;
        // the remaining frame starts must all be type 7.
        starts = starts.SkipWhile(t => t != 7).ToList();
        Assert.InRange(starts.Count, 2, 99);
        Assert.All(starts, t => Assert.Equal(7, t));

        // caps 1,2,4,8: 5 -> 4 (5/4 == 1), 16 -> 1
        c.Request("PLAY", Url, RANGE + "Scale: 5\r\n");
        Speeds(id, 1, 2, 4);
        c.Request("PLAY", Url, RANGE + "Scale: 16\r\n");
        Speeds(id, 1, 2, 4, 1);

        // A PLAY with a clock range one hour after T0 acts as a seek.
        Assert.StartsWith("RTSP/1.0 200", c.Request("PLAY", Url, S + "20260101T110000Z-20260101T110100Z\r\n"));
        Until(() => Ctrls(id, MEDIA_CONTROL.VIDEO_HANDLE_TIME).Any(m => m.m_tStart.ToDateTime() == new DateTime(2026, 1, 1, 11, 0, 0)), "seek");
        Assert.NotNull(Next(c, q => T(q) >= T0 + 3600));
        // The seek must not add another VIDEO_SPEED request.
        Speeds(id, 1, 2, 4, 1);

        // Closing the connection must produce a MEDIA_CLOSE for this media id and a
        // RELEASE_PASSWORD for the same session and camera.
        c.Dispose();
        Until(() => Gateway.Requests(REQ_TYPE.MEDIA_CLOSE).Any(r => Id(r) == id), "MEDIA_CLOSE");
        Until(() => Gateway.Requests(REQ_TYPE.MANAGE).Any(r => r.m_nSubCommand == SUB_REQ_TYPE.RELEASE_PASSWORD
            && r.m_nSessID == open.m_nSessID && ((SearchAuthority)r.m_lstData[0]).Uuid == Guid.Parse(Gateway.CAM)), "RELEASE_PASSWORD");
    }

    [Fact]
    public void AdditionalPassword_730WithoutIt_SdpWithIt()
    {
        using var c = new RtspClient();
        string u = Gateway.Url(Gateway.CAM_LISTEN, "1/Playback"), r;
        // This camera's playback DESCRIBE is refused with 730 unless a /Pw= segment is appended.
        Assert.StartsWith("RTSP/1.0 730", c.Request("DESCRIBE", u));
        r = c.Request("DESCRIBE", u + "/Pw=extra");
        Assert.StartsWith("RTSP/1.0 200", r);
        Assert.Contains("m=video ", r);
    }

    [Fact]
    public void RangeEnd_PastFramesAreEndFrameJpeg()
    {
        using var c = new RtspClient();
        // Start equals end, so any frame after the first instant lies past the range end.
        Open(c, S + "20260101T100000Z-20260101T100000Z\r\n", 0, 2);
        Assert.Equal(2, c.ReadPacket()[0]);  // 10:00:00.000: not past the end
        // The past-end frame arrives on channel 0 as payload type 26, with the extension and time
        // T0.
        byte[] j = Next(c, q => q[0] == 0);
        Assert.Equal(26, j[2] & 0x7F);
        Assert.True(Ext(j));
        Assert.Equal(T0, T(j));
    }

    [Fact]
    public void RangeScaleAndUrl_Parse()
    {
        RtspRequest P(string h, string path = "") => new RtspRequest("PLAY " + Url + path + " RTSP/1.0\r\nCSeq: 1\r\n" + h + "\r\n", false);
        SYSTEM_TIME D(int m, int ms = 0) => new SYSTEM_TIME(new DateTime(2026, 1, 1, 10, m, 0, ms));
        var r = P("Range: clock=20260101T100000Z-20260101T100100Z\r\nScale: 2.0\r\n");
        Assert.Equal(D(0), r.m_tStartTime);
        Assert.Equal(D(1), r.m_tEndTime);
        Assert.Equal(2, r.scale);
        // The fraction .5 becomes 500 ms, and without a Scale header scale is 1.
        r = P("Range: clock=20260101T100000.5Z-20260101T100100Z\r\n");
        Assert.Equal(D(0, 500), r.m_tStartTime);
        Assert.Equal(1, r.scale);
        r = P("Range: npt=0-\r\n");
        Assert.Equal(default, r.m_tStartTime);
        Assert.Equal(default, r.m_tEndTime);
        // Pw segments are collected in order, Transcode=3 sets the profile, and the last segment
        // is the track id.
        r = P("", "/Transcode=3/Pw=a/Pw=b/2");
        Assert.True(r.m_bPlayback);
        Assert.Equal((TRANSCODER_PROFILE_TYPE)3, r.transcoderProfile);
        Assert.Equal(new[] { "a", "b" }, r.arrStrMultiPw);
        Assert.Equal(2, r.trackID);
    }
}
