/*
 * Feeds hand-built frames through the H.264, H.265, MJPEG and G.711 RTP packetizers and checks the
 * packets byte by byte. Media wraps the concatenated parts as one frame with timestamp 1000. Each
 * packetizer advances the caller's sequence number by reference. The cases cover single-NAL versus
 * fragmented packets, marker placement, sequence wrap, the JPEG payload header with its
 * quantization and restart headers, and the recording-time header extension.
 */
using System.Collections.Generic;
using System.Linq;
using CommonLib;
using RTPLib;
using Xunit;

namespace DllRtspServerMan.Tests
{
    public class RtpPacketizerTests
    {
        static MediaObj Media(BaseFrame f, params byte[][] parts)
        {
            f.m_btFrame = parts.SelectMany(b => b).ToArray();
            f.m_nTimeStamp = 1000;
            MediaObj m = new MediaObj();
            m.m_lstFrame.Add(f);
            return m;
        }

        static byte[] Fill(int n, byte v) => Enumerable.Repeat(v, n).ToArray();
        /// <summary>
        /// Produces 64 consecutive byte values from first, the size of one 8-bit quantization
        /// table.
        /// </summary>
        static IEnumerable<byte> Table(int first) => Enumerable.Range(first, 64).Select(x => (byte)x);
        static int Seq(byte[] p) => (p[2] << 8) | p[3];

        // SPS, IDR slice of 1 + 3999 bytes (3 FU-A: 1398, 1398, 1203), 2-byte slice
        static List<byte[]> H264(ref ushort seq) => RtpH264Standard.GetH264(Media(new VideoFrame(),
            new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0, 0x1F, 0, 0, 1, 0x65 }, Fill(3999, 0x22), new byte[] { 0, 0, 0, 1, 0x41, 0x9A }), ref seq);

        [Fact]
        public void H264_SmallNalSingle_LargeNalFuA_MarkerOnLastPacketOnly()
        {
            ushort seq = 10;
            List<byte[]> p = H264(ref seq);
            // The SPS and the 2-byte slice each fit one packet, while the IDR NAL takes three FU-A
            // packets: 5 packets, so seq goes from 10 to 15.
            Assert.Equal(5, p.Count);
            Assert.Equal(15, seq);
            // Start codes are stripped, so the payload from RTP offset 12 is the bare NAL.
            Assert.Equal(new byte[] { 0x41, 0x9A }, p[4].Skip(12).ToArray());
            Assert.Equal(new byte[] { 0x67, 0x42, 0, 0x1F }, p[0].Skip(12).ToArray());
            // FU headers are S plus type 5, type 5, then E plus type 5; the indicator 0x7C keeps
            // the IDR's NRI bits with type 28.
            byte[] fuHeaders = { 0x85, 0x05, 0x45 };
            for (int i = 0; i < 5; i++)
            {
                // V=2, marker only on the last, PT 98, seq, 1000 ms * 90
                Assert.Equal(new byte[] { 0x80, (byte)(i == 4 ? 0xE2 : 0x62), 0, (byte)(10 + i), 0, 1, 0x5F, 0x90 }, p[i].Take(8).ToArray());
                // 12 RTP bytes + 2 FU bytes + 1398 payload bytes = 1412, the largest packet here.
                Assert.True(p[i].Length <= 1412);
                if (i > 0 && i < 4)
                    Assert.Equal(new byte[] { 0x7C, fuHeaders[i - 1] }, p[i].Skip(12).Take(2).ToArray());
            }
            // The NAL header byte travels only in the FU bytes, so the fragments after their 14
            // header bytes rejoin to exactly the 3999 body bytes.
            Assert.Equal(Fill(3999, 0x22), p.Skip(1).Take(3).SelectMany(x => x.Skip(14)).ToArray());
        }

        [Fact]
        public void SequenceNumberWrapsFrom65535()
        {
            ushort seq = 65535;
            List<byte[]> p = H264(ref seq);
            // The first packet takes 65535, then the counter wraps to 0 and ends at 4.
            Assert.Equal(new[] { 65535, 0, 1, 2, 3 }, p.Select(Seq).ToArray());
            Assert.Equal(4, seq);
        }

        [Fact]
        public void H265_FuKeepsLayerIdAndTid()
        {
            ushort seq = 0;
            // IDR_W_RADL (19), LayerId 33, TID 2
            List<byte[]> p = RtpH265Standard.GetH265(Media(new VideoFrame(), new byte[] { 0, 0, 1, 0x27, 0x0A }, Fill(3000, 0x33)), ref seq);
            Assert.Equal(3, p.Count);
            byte[] fuHeaders = { 0x93, 0x13, 0x53 };
            for (int i = 0; i < 3; i++)
            {
                // 0x63 is type 49 shifted left with the LayerId high bit kept, and 0x0A passes
                // through unchanged; FU headers hold type 19 with S on the first and E on the
                // last.
                Assert.Equal(new byte[] { 0x63, 0x0A, fuHeaders[i] }, p[i].Skip(12).Take(3).ToArray());
                Assert.Equal(i == 2 ? 0xE2 : 0x62, p[i][1]);
            }
        }

        // baseline 64x48 4:2:0: DQT(luma, chroma) SOF0 [DRI] SOS, 3000 bytes of scan, EOI
        static byte[] Jpeg(bool dri)
        {
            // DQT length 132 covers two tables, each an index byte (0, then 1) followed by 64
            // entries.
            List<byte> b = new List<byte> { 0xFF, 0xD8, 0xFF, 0xDB, 0, 132, 0 };
            b.AddRange(Table(1));
            b.Add(1);
            b.AddRange(Table(101));
            // SOF0 with height 48, width 64 and three components: the first is sampled 2x2 with
            // table 0, the other two are 1x1 with table 1.
            b.AddRange(new byte[] { 0xFF, 0xC0, 0, 17, 8, 0, 48, 0, 64, 3, 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1 });
            if (dri)
                b.AddRange(new byte[] { 0xFF, 0xDD, 0, 4, 0, 4 });
            b.AddRange(new byte[] { 0xFF, 0xDA, 0, 12, 3, 1, 0, 2, 0x11, 3, 0x11, 0, 63, 0 });
            b.AddRange(Fill(3000, 0x44));
            b.AddRange(new byte[] { 0xFF, 0xD9 });
            return b.ToArray();
        }

        [Fact]
        public void MJpeg_Rfc2435HeadersAndQuantTablesInFirstPacketOnly()
        {
            ushort seq = 0;
            List<byte[]> p = RtpMJpegStandard.GetMJPEG(Media(new VideoFrame(), Jpeg(false)), ref seq);
            // Offsets count only scan bytes: the first packet carries 1260, the second 1392 and
            // the third the remaining 348.
            int[] offsets = { 0, 1260, 2652 };
            Assert.Equal(3, p.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(i == 2 ? 0x9A : 0x1A, p[i][1]);
                // JPEG header fields: type-specific 0, 24-bit fragment offset, type 1, Q 255, and
                // width 8 and height 6 in 8-pixel blocks.
                Assert.Equal(new byte[] { 0, (byte)(offsets[i] >> 16), (byte)(offsets[i] >> 8), (byte)offsets[i], 1, 255, 8, 6 }, p[i].Skip(12).Take(8).ToArray());
            }
            // Q 255 makes the first packet carry a quantization header of length 128 plus both
            // tables, so its scan data starts at 12 + 8 + 4 + 128 = 152.
            Assert.Equal(new byte[] { 0, 0, 0, 128 }, p[0].Skip(20).Take(4).ToArray());
            Assert.Equal(Table(1).Concat(Table(101)), p[0].Skip(24).Take(128));
            Assert.Equal(Fill(3000, 0x44), p[0].Skip(152).Concat(p[1].Skip(20)).Concat(p[2].Skip(20)).ToArray());

            p = RtpMJpegStandard.GetMJPEG(Media(new VideoFrame(), Jpeg(true)), ref seq);
            // With DRI the type becomes 65, and a restart header (interval 4, F and L set, count
            // 0x3FFF) comes before the quantization header.
            Assert.Equal(new byte[] { 65, 255, 8, 6, 0, 4, 0xFF, 0xFF, 0, 0, 0, 128 }, p[0].Skip(16).Take(12).ToArray());
        }

        [Fact]
        public void Rectime_InsertsHeaderExtensionBeforePayload()
        {
            ushort s1 = 7, s2 = 7;
            MediaObj m = Media(new AudioFrame(), Fill(100, 0x55));
            List<byte[]> std = RtpG711Standard.GetG711(m, ref s1);
            List<byte[]> ext = RtpG711StandardRectime.GetG711(m, ref s2, 0x65A1B2C3, -540);
            Assert.Single(ext);
            // 0x90 is version 2 with the X bit set; the other fixed header bytes must match the
            // plain packet.
            Assert.Equal(0x90, ext[0][0]);
            Assert.Equal(std[0].Skip(1).Take(11), ext[0].Skip(1).Take(11));
            // The extension has id bytes 0x52 0x54, a length of 2 words, the 32-bit time, -540 as
            // 16-bit two's complement 0xFDE4 and two zero padding bytes.
            Assert.Equal(new byte[] { 0x52, 0x54, 0, 2, 0x65, 0xA1, 0xB2, 0xC3, 0xFD, 0xE4, 0, 0 }, ext[0].Skip(12).Take(12).ToArray());
            Assert.Equal(std[0].Skip(12), ext[0].Skip(24));
        }
    }
}
