/*
 * Sends encoded media frames as RTP packets over UDP to the configured multicast group. The
 * constructor opens the socket, joins the group and marks the session connected. After that,
 * OnMedia can send, reached through the delegate that GetDeleOnMedia hands out. It reads the
 * destination port from each media object and packetizes the first frame with the H264 or MJPEG
 * helper. It keeps a running sequence number per port across calls and queues every packet with
 * BeginSend. OnSent then disposes each packet once its send completes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using CommonLib;
using NetworkLib;
using LogLib;
using RTPLib;

namespace DllRtspServerMan
{
    class RtpMulticastSession : BaseSession
    {
        /// <summary>
        /// Cached so that every call to GetDeleOnMedia returns the same delegate instance.
        /// </summary>
        private CommonLib.IManager.DeleOnMedia D_OnMedia = null;  // callback by main manager
        private List<uint> m_lstDropMID = new List<uint>();        // frame drop SeqID videoframe

        string m_strMulticastIP = "";

        /// <summary>
        /// Sequence counters are keyed by multicast port, with video and audio kept apart. A port's
        /// counter starts at 1 on its first frame, and the value the helper leaves in its ref
        /// argument is stored back, so the next frame on that port continues the numbering.
        /// </summary>
        Dictionary<ushort, ushort> m_dicSequenceNumberVideo = new Dictionary<ushort, ushort>();
        Dictionary<ushort, ushort> m_dicSequenceNumberAudio = new Dictionary<ushort, ushort>();

        public RtpMulticastSession()
        {
            m_nPtclType    = PROTOCOL_TYPE.PTC_MULTICAST;
            m_nSessType    = (UInt32)CommonLib.STREAM_TYPE.VIDEO_STREAM;

            // The group address is used both to join the group here and as the destination of
            // every packet in OnMedia. IPAddress.Parse throws on a malformed configured value,
            // which makes the constructor fail.
            m_strMulticastIP = CommonLib.SystemConfig.GetValue("MulticastIP", "224.0.0.1");

            m_Sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            m_Sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

            // Default TTL = 1, it means only subnet
            m_Sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
            m_Sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(m_strMulticastIP)));

            // No connect step is needed because each datagram carries its own endpoint, so the
            // session is usable as soon as the socket is set up.
            m_bConnected = true;

            m_Sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 1024 * 32 * 1024);
        }

        /// <summary>
        /// Every received packet is treated as complete.
        /// </summary>
        protected override bool IsDoneRecvPacket(RecvPacket packet)
        {
            return true;
        }

        public override void OnConnected(int nErrCode, object state)
        {
            nSendSockBufferSize = 1024 * 64;
            nRecvSockBufferSize = 1024 * 64;
        }

        public override void OnDisConnected()
        {

        }

        public override void OnReceived(RecvPacket packet)
        {

        }

        public override void OnSent(SendPacket packet)
        {
            // Releases each SendPacket created in OnMedia once its send finishes.
            packet.Dispose();
        }

        public override void OnBlockSendBuffer()
        {
        }

        public int OnResponse(CommonLib.RequestObj ResObj)
        {
            return 0;
        }

        public int OnMedia(CommonLib.MediaObj MedObj)
        {
            try
            {
                // The endpoint is built on each call from the port in the media object, so one
                // session can feed several ports.
                EndPoint ep = new IPEndPoint(IPAddress.Parse(m_strMulticastIP), MedObj.m_nMulticastPort);

                // Only the first frame in the list decides the media type and codec.
                BaseFrame frame = MedObj.m_lstFrame[0];

                List<byte[]> lstByte = null;

                UInt16 _nSeqNum;

                if (frame.nMediaType == MEDIA_TYPE.VIDEO)
                {
                    if (!m_dicSequenceNumberVideo.ContainsKey(MedObj.m_nMulticastPort))
                        m_dicSequenceNumberVideo[MedObj.m_nMulticastPort] = 1;

                    _nSeqNum = m_dicSequenceNumberVideo[MedObj.m_nMulticastPort];

                    if (frame.m_nCodecType == CODEC_TYPE.CODEC_H264)
                    {
                        lstByte = RtpH264Standard.GetH264(MedObj, ref _nSeqNum);
                    }
                    else if (frame.m_nCodecType == CODEC_TYPE.CODEC_JPEG)
                    {
                        lstByte = RtpMJpegStandard.GetMJPEG(MedObj, ref _nSeqNum);
                    }
                    
                    m_dicSequenceNumberVideo[MedObj.m_nMulticastPort] = _nSeqNum;

                }
                else
                {
                    if (!m_dicSequenceNumberAudio.ContainsKey(MedObj.m_nMulticastPort))
                        m_dicSequenceNumberAudio[MedObj.m_nMulticastPort] = 1;

                    _nSeqNum = m_dicSequenceNumberAudio[MedObj.m_nMulticastPort];

                    m_dicSequenceNumberAudio[MedObj.m_nMulticastPort] = _nSeqNum;
                }

                // lstByte stays null for codecs other than H264 and JPEG and for non-video frames,
                // so nothing is sent and -1 is returned.
                if (lstByte == null)
                    return -1;

                if (lstByte.Count > 0)
                    foreach (byte[] _Val in lstByte)
                    {
                        SendPacket _pack = new SendPacket(m_Sock, _Val, ep);
                        BeginSend(_pack, false);
                    }
            }
            catch (Exception e)
            {
                // Exceptions are logged only; the method still returns 0.
                LogManager.OutputDebugString("[EXCEPTION] MulticastSession.OnMedia : " + e.Message);
            }

            return 0;
        }

        private bool IsNeedFrameDrop(uint nUID)
        {
            return false;
        }

        public STREAM_TYPE nSessType
        {
            // Exposes the numeric session type as STREAM_TYPE flags, which the manager tests
            // bitwise when looking up a multicast session.
            get { return (STREAM_TYPE)m_nSessType; }
            set { m_nSessType = (UInt32)value; }
        }

        public IManager.DeleOnMedia GetDeleOnMedia()
        {
            if (D_OnMedia == null)
                D_OnMedia = new IManager.DeleOnMedia(OnMedia);
            return D_OnMedia;
        }
    }
}
