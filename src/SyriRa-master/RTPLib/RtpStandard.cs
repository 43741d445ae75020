/*
 * Turns the first frame of a MediaObj into a list of complete RTP packets for H.264, H.265, G.711
 * or Motion JPEG. The sequence number is passed by reference, so it keeps counting across calls,
 * and RtpUtil.Packet builds every packet with a fixed SSRC for each codec. Video timestamps are
 * m_nTimeStamp times 90 and audio timestamps are m_nTimeStamp times 8. An empty list means the
 * frame was empty or, for JPEG, couldn't be parsed.
 */
using System;
using System.Collections.Generic;
using CommonLib;

namespace RTPLib
{
    public static class RtpH264Standard
    {
        public static List<byte[]> GetH264(MediaObj MedObj, ref ushort nSeqNum)
        {
            return RtpUtil.PackNals(MedObj, 1, ref nSeqNum, 0x48323634);
        }
    }

    public static class RtpH265Standard
    {
        public static List<byte[]> GetH265(MediaObj MedObj, ref ushort nSeqNum)
        {
            return RtpUtil.PackNals(MedObj, 2, ref nSeqNum, 0x48323635);
        }
    }

    public static class RtpG711Standard
    {
        // PCMU, PT 0, 8 kHz; one byte per sample, so a split packet's timestamp advances by its offset
        public static List<byte[]> GetG711(MediaObj MedObj, ref ushort nSeqNum)
        {
            List<byte[]> lst = new List<byte[]>();
            BaseFrame _Frame = MedObj.m_lstFrame[0];
            byte[] bt = _Frame.m_btFrame;
            if (bt == null)
                return lst;
            for (int nPos = 0; nPos < bt.Length; nPos += RtpUtil.MAX_PAYLOAD)
            {
                int nSize = Math.Min(RtpUtil.MAX_PAYLOAD, bt.Length - nPos);
                // A 3000-byte frame at m_nTimeStamp 1000 gives packets of 1400, 1400 and 200 bytes
                // with timestamps 8000, 9400 and 10800, and only the last packet has the marker
                // set.
                uint nTS = _Frame.m_nTimeStamp * 8 + (uint)nPos;
                lst.Add(RtpUtil.Packet(0, nPos + nSize == bt.Length, ref nSeqNum, nTS, 0x47373131, null, bt, nPos, nSize));
            }
            return lst;
        }
    }

    public static class RtpMJpegStandard
    {
        // RFC 2435, PT 26, Q=255 (tables in-band in the first packet)
        public static List<byte[]> GetMJPEG(MediaObj MedObj, ref ushort nSeqNum)
        {
            List<byte[]> lst = new List<byte[]>();
            BaseFrame _Frame = MedObj.m_lstFrame[0];
            byte[] bt = _Frame.m_btFrame;
            if (bt == null || bt.Length < 4 || bt[0] != 0xFF || bt[1] != 0xD8)
                return lst;

            // btQ holds quantization tables by their 2-bit table ID, and nScan stays -1 until
            // start of scan, when it becomes the offset where entropy-coded data begins.
            byte[][] btQ = new byte[4][];
            int nLumaQ = 0, nChromaQ = 0, nWidth = 0, nHeight = 0, nType = 0, nDri = 0, nScan = -1;
            int i = 2;
            // Walks marker segments from just past start of image, and a segment's length counts
            // its own two length bytes, so it ends 2 + nLen bytes after its 0xFF.
            while (nScan < 0 && i + 4 <= bt.Length)
            {
                if (bt[i] != 0xFF)
                    return lst;
                byte nMarker = bt[i + 1];
                if (nMarker == 0xFF)
                {
                    i++;
                    continue;
                }
                int nLen = (bt[i + 2] << 8) | bt[i + 3], p = i + 4, nSegEnd = i + 2 + nLen;
                if (nSegEnd > bt.Length)
                    return lst;
                if (nMarker == 0xDB)
                {
                    while (p < nSegEnd)
                    {
                        // The high nibble of a table's first byte is its precision, where 0 gives
                        // 64 one-byte values and anything else gives 128 bytes, and a table that
                        // runs past the segment aborts the parse.
                        int nSize = (bt[p] >> 4) == 0 ? 64 : 128;
                        if (p + 1 + nSize > nSegEnd)
                            return lst;
                        btQ[bt[p] & 3] = bt.AsSpan(p + 1, nSize).ToArray();
                        p += 1 + nSize;
                    }
                }
                else if (nMarker == 0xC0)
                {
                    // Baseline frame header: height at p+1, width at p+3, component count at p+5,
                    // then 3 bytes per component, so p+7 and p+8 are Y's and p+11 is Cb's.
                    nHeight = (bt[p + 1] << 8) | bt[p + 2];
                    nWidth = (bt[p + 3] << 8) | bt[p + 4];
                    nType = (bt[p + 7] & 0x0F) == 2 ? 1 : 0;   // Y 2x2 -> 4:2:0, else 4:2:2
                    nLumaQ = bt[p + 8] & 3;                     // tables used by Y and Cb
                    nChromaQ = bt[p + 5] > 1 ? bt[p + 11] & 3 : nLumaQ;
                }
                else if (nMarker == 0xDD)
                    nDri = (bt[p] << 8) | bt[p + 1];
                else if (nMarker == 0xDA)
                    nScan = nSegEnd;
                // Start of scan ends the walk, so anything after it is not parsed.
                i = nSegEnd;
            }
            byte[] btLuma = btQ[nLumaQ], btChroma = btQ[nChromaQ];
            if (nScan < 0 || nWidth == 0 || btLuma == null || btChroma == null)
                return lst;

            int nEnd = bt.Length;
            // Trims end of image so it isn't sent; a 10000-byte image ending in FF D9 with its
            // scan at 600 gives nEnd 9998.
            while (nEnd - 2 > nScan && !(bt[nEnd - 2] == 0xFF && bt[nEnd - 1] == 0xD9))
                nEnd--;
            if (nEnd - 2 > nScan)
                nEnd -= 2;
            else
                nEnd = bt.Length;

            // The prefix is an 8-byte main header, a 4-byte restart header when DRI is set, and
            // then a zero byte, precision flags, a 2-byte length and the tables.
            int nHdr = nDri > 0 ? 12 : 8;
            int nQLen = btLuma.Length + btChroma.Length;
            byte[] btHdr = new byte[nHdr + 4 + nQLen];
            btHdr[4] = (byte)(nType | (nDri > 0 ? 64 : 0));
            btHdr[5] = 255;
            // Sizes over 2040 don't fit the one-byte 8-pixel field and are sent as 0, while
            // 1920x1080 gives 240 and 135.
            btHdr[6] = (byte)(nWidth > 2040 ? 0 : (nWidth + 7) >> 3);
            btHdr[7] = (byte)(nHeight > 2040 ? 0 : (nHeight + 7) >> 3);
            if (nDri > 0)
            {
                btHdr[8] = (byte)(nDri >> 8);
                btHdr[9] = (byte)nDri;
                btHdr[10] = 0xFF;                           // F=1, L=1, restart count 0x3FFF
                btHdr[11] = 0xFF;
            }
            // Bit 0 marks a 128-byte luma table and bit 1 a 128-byte chroma table, so two 64-byte
            // tables give 0.
            btHdr[nHdr + 1] = (byte)((btLuma.Length >> 7) | (btChroma.Length >> 6 & 2));   // 16-bit table flags
            btHdr[nHdr + 2] = (byte)(nQLen >> 8);
            btHdr[nHdr + 3] = (byte)nQLen;
            btLuma.CopyTo(btHdr, nHdr + 4);
            btChroma.CopyTo(btHdr, nHdr + 4 + btLuma.Length);

            uint nTS = _Frame.m_nTimeStamp * 90;
            for (int nPos = nScan; nPos < nEnd; )
            {
                int nOffset = nPos - nScan;
                // Only the first packet carries the tables, and later packets copy just the main
                // and restart headers, each with its own 24-bit offset into the scan.
                byte[] btPre = nOffset == 0 ? btHdr : btHdr.AsSpan(0, nHdr).ToArray();
                btPre[1] = (byte)(nOffset >> 16);
                btPre[2] = (byte)(nOffset >> 8);
                btPre[3] = (byte)nOffset;
                // With two 64-byte tables and no DRI, the first packet carries 1400 - 140 = 1260
                // scan bytes and later packets carry 1392.
                int nSize = Math.Min(RtpUtil.MAX_PAYLOAD - btPre.Length, nEnd - nPos);
                lst.Add(RtpUtil.Packet(26, nPos + nSize == nEnd, ref nSeqNum, nTS, 0x4A504547, btPre, bt, nPos, nSize));
                nPos += nSize;
            }
            return lst;
        }
    }
}
