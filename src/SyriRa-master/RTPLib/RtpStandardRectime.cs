/*
 * Wraps each standard packetizer so that every packet it returns also carries a recording time and
 * bias in the header extension added by RtpUtil.AddRecTime. Sequence numbers and RTP timestamps
 * are unchanged.
 */
using System;
using System.Collections.Generic;
using CommonLib;

namespace RTPLib
{
    public static class RtpH264StandardRectime
    {
        public static List<byte[]> GetH264(MediaObj MedObj, ref ushort nSeqNum, uint timestamp, Int16 timeBias)
        {
            // The timestamp argument goes only into the extension, while the RTP timestamp still
            // comes from the frame.
            return RtpUtil.AddRecTime(RtpH264Standard.GetH264(MedObj, ref nSeqNum), timestamp, timeBias);
        }
    }

    public static class RtpH265StandardRectime
    {
        public static List<byte[]> GetH265(MediaObj MedObj, ref ushort nSeqNum, uint timestamp, Int16 timeBias)
        {
            return RtpUtil.AddRecTime(RtpH265Standard.GetH265(MedObj, ref nSeqNum), timestamp, timeBias);
        }
    }

    public static class RtpMJpegStandardRectime
    {
        public static List<byte[]> GetMJPEG(MediaObj MedObj, ref ushort nSeqNum, uint timestamp, Int16 timeBias)
        {
            return RtpUtil.AddRecTime(RtpMJpegStandard.GetMJPEG(MedObj, ref nSeqNum), timestamp, timeBias);
        }
    }

    public static class RtpG711StandardRectime
    {
        public static List<byte[]> GetG711(MediaObj MedObj, ref ushort nSeqNum, uint timestamp, Int16 timeBias)
        {
            return RtpUtil.AddRecTime(RtpG711Standard.GetG711(MedObj, ref nSeqNum), timestamp, timeBias);
        }
    }
}
