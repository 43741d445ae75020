/*
 * Builds RTP packets for the codec packetizers. Packet writes the fixed header and copies one
 * slice of a frame. PackNals splits an Annex-B frame into NAL units through SplitAnnexB and AddNal
 * and sends each NAL whole or as fragmentation units. AddRecTime rewrites finished packets to
 * insert a header extension.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using CommonLib;

namespace RTPLib
{
    internal static class RtpUtil
    {
        public const int MAX_PAYLOAD = 1400;

        // 12-byte RTP header + optional payload-specific prefix + btSrc[nOff..nOff+nLen)
        public static byte[] Packet(byte nPT, bool bMarker, ref ushort nSeqNum, uint nTS, uint nSSRC, byte[] btPrefix, byte[] btSrc, int nOff, int nLen)
        {
            int nPre = btPrefix == null ? 0 : btPrefix.Length;
            byte[] bt = new byte[12 + nPre + nLen];
            // Version 2 with no padding, extension or CSRCs, which AddRecTime relies on when it
            // takes the header as exactly 12 bytes.
            bt[0] = 0x80;
            bt[1] = (byte)((bMarker ? 0x80 : 0) | nPT);
            // Advances the caller's counter once per packet, wrapping from 65535 to 0.
            BinaryPrimitives.WriteUInt16BigEndian(bt.AsSpan(2), nSeqNum++);
            BinaryPrimitives.WriteUInt32BigEndian(bt.AsSpan(4), nTS);
            BinaryPrimitives.WriteUInt32BigEndian(bt.AsSpan(8), nSSRC);
            if (nPre > 0)
                Buffer.BlockCopy(btPrefix, 0, bt, 12, nPre);
            Buffer.BlockCopy(btSrc, nOff, bt, 12 + nPre, nLen);
            return bt;
        }

        // Annex-B NAL units as (offset, length); no start code -> the whole buffer is one NAL
        static List<int[]> SplitAnnexB(byte[] bt)
        {
            List<int[]> lst = new List<int[]>();
            int nStart = -1, i = 0;
            // A four-byte start code leaves its leading zero at the end of the previous NAL, where
            // AddNal trims it, and bytes before the first start code are dropped.
            while (i + 2 < bt.Length)
            {
                if (bt[i] == 0 && bt[i + 1] == 0 && bt[i + 2] == 1)
                {
                    if (nStart >= 0)
                        AddNal(lst, bt, nStart, i);
                    i += 3;
                    nStart = i;
                }
                else
                    i++;
            }
            AddNal(lst, bt, Math.Max(nStart, 0), bt.Length);
            return lst;
        }

        static void AddNal(List<int[]> lst, byte[] bt, int nStart, int nEnd)
        {
            while (nEnd > nStart && bt[nEnd - 1] == 0)      // a NAL never ends in 0x00 (zero_byte / trailing zeros)
                nEnd--;
            if (nEnd > nStart)
                lst.Add(new int[] { nStart, nEnd - nStart });
        }

        // H.264 (nHdr 1, FU-A, RFC 6184) and H.265 (nHdr 2, FU type 49, RFC 7798), PT 98, 90 kHz
        public static List<byte[]> PackNals(MediaObj MedObj, int nHdr, ref ushort nSeqNum, uint nSSRC)
        {
            List<byte[]> lst = new List<byte[]>();
            BaseFrame _Frame = MedObj.m_lstFrame[0];
            byte[] bt = _Frame.m_btFrame;
            if (bt == null || bt.Length == 0)
                return lst;
            uint nTS = _Frame.m_nTimeStamp * 90;
            List<int[]> lstNal = SplitAnnexB(bt);
            for (int n = 0; n < lstNal.Count; n++)
            {
                int nOff = lstNal[n][0], nLen = lstNal[n][1];
                bool bLastNal = n == lstNal.Count - 1;
                // The marker goes only on the frame's last packet.
                if (nLen <= MAX_PAYLOAD)
                {
                    lst.Add(Packet(98, bLastNal, ref nSeqNum, nTS, nSSRC, null, bt, nOff, nLen));
                    continue;
                }
                // The NAL header itself isn't copied, because its bits move into the FU bytes and
                // the data starts after it.
                byte[] btFu = new byte[nHdr + 1];
                int nType;
                // H.264 keeps F and NRI and sets type 28; H.265 keeps F and the top layer-ID bit,
                // sets type 49 and copies the second header byte.
                if (nHdr == 1)
                {
                    nType = bt[nOff] & 0x1F;
                    btFu[0] = (byte)((bt[nOff] & 0xE0) | 28);
                }
                else
                {
                    nType = (bt[nOff] >> 1) & 0x3F;
                    btFu[0] = (byte)((bt[nOff] & 0x81) | (49 << 1));
                    btFu[1] = bt[nOff + 1];
                }
                int nPos = nOff + nHdr, nEnd = nOff + nLen;
                while (nPos < nEnd)
                {
                    // A 3000-byte H.264 NAL leaves 2999 bytes after its header, which are sent as
                    // 1398, 1398 and 203, with the start bit on the first and the end bit on the
                    // last.
                    int nSize = Math.Min(MAX_PAYLOAD - nHdr - 1, nEnd - nPos);
                    bool bEnd = nPos + nSize == nEnd;
                    btFu[nHdr] = (byte)((nPos == nOff + nHdr ? 0x80 : 0) | (bEnd ? 0x40 : 0) | nType);
                    lst.Add(Packet(98, bLastNal && bEnd, ref nSeqNum, nTS, nSSRC, btFu, bt, nPos, nSize));
                    nPos += nSize;
                }
            }
            return lst;
        }

        // RFC 3550 5.3.1 extension: id 0x5254, 2 words: uint32 time_t, int16 bias, 2 zero bytes
        public static List<byte[]> AddRecTime(List<byte[]> lst, uint nTimeT, short nBias)
        {
            for (int n = 0; n < lst.Count; n++)
            {
                byte[] bt = lst[n];
                // The 12 new bytes go between the fixed header and the payload, and bytes 22-23
                // stay zero. The list is changed in place.
                byte[] btExt = new byte[bt.Length + 12];
                Buffer.BlockCopy(bt, 0, btExt, 0, 12);
                btExt[0] |= 0x10;
                BinaryPrimitives.WriteUInt16BigEndian(btExt.AsSpan(12), 0x5254);
                BinaryPrimitives.WriteUInt16BigEndian(btExt.AsSpan(14), 2);
                BinaryPrimitives.WriteUInt32BigEndian(btExt.AsSpan(16), nTimeT);
                BinaryPrimitives.WriteInt16BigEndian(btExt.AsSpan(20), nBias);
                Buffer.BlockCopy(bt, 12, btExt, 24, bt.Length - 12);
                lst[n] = btExt;
            }
            return lst;
        }
    }
}
