/*
 * Sends one client's media as RTP datagrams over UDP. The session's OnMedia is handed out as the
 * DeleOnMedia callback; for each batch it filters the first frame, packetizes it for its codec and
 * sends the packets to the client's video or audio port. All sessions share one socket, opened by
 * the first constructor and closed when the last session closes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using CommonLib;
using CommonLib.IManager;
using LogLib;
using RTPLib;

namespace DllRtspServerMan
{
    // RTP over UDP to one client, sent from the server RTP port that all sessions share
    class RtpUdpSession
    {
        /// <summary>
        /// Guarded by s_Lock together with s_nRefCount. Only the constructor that finds the count
        /// at zero binds the socket, so a server port passed to a later constructor goes unused
        /// while the socket is open.
        /// </summary>
        static Socket s_Sock = null;
        static int s_nRefCount = 0;
        static readonly object s_Lock = new object();

        EndPoint m_VideoEP;
        EndPoint m_AudioEP;
        bool m_bAudioEnable = false;
        bool m_bLimitNonKeyFrame = false;
        bool m_bClosed = false;
        TimeZoneObj m_TimeZone = null;
        SYSTEM_TIME m_tEndTime;
        DeleOnMedia D_OnMedia = null;
        /// <summary>
        /// One RTP sequence counter per codec, so audio numbering and video numbering are kept
        /// apart.
        /// </summary>
        Dictionary<CODEC_TYPE, ushort> m_dicSequenceNumber = new Dictionary<CODEC_TYPE, ushort>();

        public RtpUdpSession(string strClientIP, int nServerRtpPort, int nClientVideoRtpPort, int nClientAudioRtpPort)
        {
            lock (s_Lock)
            {
                if (s_nRefCount == 0)
                {
                    s_Sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    s_Sock.Bind(new IPEndPoint(IPAddress.Parse(SystemConfig.GetValue("ListenIP", "0.0.0.0")), nServerRtpPort));
                }
                s_nRefCount++;
            }
            m_VideoEP = new IPEndPoint(IPAddress.Parse(strClientIP), nClientVideoRtpPort);
            m_AudioEP = new IPEndPoint(IPAddress.Parse(strClientIP), nClientAudioRtpPort);
        }

        public DeleOnMedia GetDeleOnMedia()
        {
            // Caches the delegate so every call returns the same instance.
            if (D_OnMedia == null)
                D_OnMedia = new DeleOnMedia(OnMedia);
            return D_OnMedia;
        }

        public void SetAudioEnable(bool bEnable)
        {
            m_bAudioEnable = bEnable;
        }

        public void SetLimitNonKeyFrame(bool bLimit)
        {
            m_bLimitNonKeyFrame = bLimit;
        }

        // from now on frames carry their recorded time; frames past the end time are not sent
        public void SetPlaybackInfo(TimeZoneObj timeZone, SYSTEM_TIME tEndTime)
        {
            m_TimeZone = timeZone;
            m_tEndTime = tEndTime;
        }

        public void Close()
        {
            lock (s_Lock)
            {
                // m_bClosed stops a second Close from lowering the shared count again.
                if (m_bClosed)
                    return;
                m_bClosed = true;
                if (--s_nRefCount == 0)
                    s_Sock.Close();
            }
        }

        public int OnMedia(MediaObj MedObj)
        {
            BaseFrame frame = MedObj.m_lstFrame[0];
            EndPoint ep = m_VideoEP;
            if (frame.nMediaType == MEDIA_TYPE.AUDIO)
            {
                if (!m_bAudioEnable || frame.m_nCodecType != CODEC_TYPE.CODEC_G711U)
                    return -1;
                ep = m_AudioEP;
            }
            else
            {
                VideoFrame video = (VideoFrame)frame;
                // Drops H.264 and H.265 non-I frames with more than 640*480 = 307200 pixels; a
                // 1280x720 P frame (921600 pixels) is dropped, a 640x480 one is kept.
                if (m_bLimitNonKeyFrame && video.m_nFrameType != FRAME_TYPE.I_FRAME && video.m_nWidth * video.m_nHeight > 640 * 480
                    && (frame.m_nCodecType == CODEC_TYPE.CODEC_H264 || frame.m_nCodecType == CODEC_TYPE.CODEC_H265))
                    return -1;
                // Active only after SetPlaybackInfo; a video frame recorded after the end time is
                // skipped.
                if (m_TimeZone != null && m_tEndTime < frame.m_tRecTime)
                    return -1;
            }

            ushort sequenceNumber;
            // A codec seen for the first time starts at 0. The packetizer gets the counter by ref,
            // and the updated value is stored back only when packets were produced.
            m_dicSequenceNumber.TryGetValue(frame.m_nCodecType, out sequenceNumber);
            List<byte[]> rtpPackets = GetPackets(MedObj, ref sequenceNumber);
            if (rtpPackets == null)
                return -1;
            m_dicSequenceNumber[frame.m_nCodecType] = sequenceNumber;

            try
            {
                // Holding s_Lock stops the shared socket from being closed between the packets of
                // one frame, and a closed session sends nothing.
                lock (s_Lock)
                {
                    if (m_bClosed)
                        return -1;
                    foreach (byte[] rtpPacket in rtpPackets)
                        s_Sock.SendTo(rtpPacket, ep);
                }
            }
            catch (Exception e)
            {
                LogManager.OutputDebugString("[EXCEPTION] RtpUdpSession.OnMedia : " + e.Message);
                return -1;
            }
            return 0;
        }

        List<byte[]> GetPackets(MediaObj MedObj, ref ushort sequenceNumber)
        {
            BaseFrame frame = MedObj.m_lstFrame[0];
            uint timestamp = 0;
            Int16 timeBias = 0;
            // Recorded time goes out as Unix seconds, with the bias negated into a 16-bit field: a
            // bias of -540 minutes is sent as 540.
            if (m_TimeZone != null)
            {
                timestamp = (uint)m_TimeZone.ConvertSystemTimeToTimeT(frame.m_tRecTime);
                timeBias = (Int16)(-1 * m_TimeZone.GetBias());
            }

            switch (frame.m_nCodecType)
            {
                case CODEC_TYPE.CODEC_H264:
                    return m_TimeZone == null ? RtpH264Standard.GetH264(MedObj, ref sequenceNumber) : RtpH264StandardRectime.GetH264(MedObj, ref sequenceNumber, timestamp, timeBias);
                case CODEC_TYPE.CODEC_H265:
                    return m_TimeZone == null ? RtpH265Standard.GetH265(MedObj, ref sequenceNumber) : RtpH265StandardRectime.GetH265(MedObj, ref sequenceNumber, timestamp, timeBias);
                case CODEC_TYPE.CODEC_JPEG:
                    return m_TimeZone == null ? RtpMJpegStandard.GetMJPEG(MedObj, ref sequenceNumber) : RtpMJpegStandardRectime.GetMJPEG(MedObj, ref sequenceNumber, timestamp, timeBias);
                case CODEC_TYPE.CODEC_G711U:
                    return m_TimeZone == null ? RtpG711Standard.GetG711(MedObj, ref sequenceNumber) : RtpG711StandardRectime.GetG711(MedObj, ref sequenceNumber, timestamp, timeBias);
            }
            // Any other codec gives null, which OnMedia turns into -1.
            return null;
        }
    }
}
