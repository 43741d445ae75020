/*
 * Runs the control side of one RTSP connection and turns media frames into RTP for it. Requests
 * are framed by IsDoneRecvPacket and parsed in OnReceived. Until the D_Request callback accepts
 * the digest credentials once, each request must carry them. Replies are built as text and sent
 * through OnResponseEx. PLAY sends a MEDIA_OPEN request, and its result arrives later in
 * OnResponse, which sends the PLAY reply and caches the device, channel and entity objects. Frames
 * then reach OnMedia, which filters them, packetizes them per codec and prefixes each RTP packet
 * with a 4-byte interleaved header before queueing it on the socket. SETUP must come before PLAY,
 * because Req_MediaOpen reads the transport flags and client ports that ReplySetup stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;

using NetworkLib;
using CommonLib;
using CommonLib.IManager;
using CommonLib.Control;
using RTPLib;
using CommonLib.Channels;
using CommonLib.Channels.Entities;
using System.IO;
using System.Reflection;
using LogLib;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DataCenterLib;

namespace DllRtspServerMan
{
    partial class RtspSession : BaseSession
    {
        /// <summary>
        /// Delegate handed out by GetDeleOnMedia; GetDeleUdpOnMedia may overwrite it with the UDP
        /// session's delegate.
        /// </summary>
        DeleOnMedia D_OnMedia = null;
        /// <summary>
        /// Callback into the owning manager; every search, authority check and media open, close or
        /// control request goes through it, and GetAuthority and isValidUrl treat its int result as
        /// a status where 0 means success.
        /// </summary>
        DeleRequest D_Request = null;
        /// <summary>
        /// Realm and nonce are sent in the 401 Digest challenge and passed again to the authority
        /// check, so both stay fixed for the life of the session; the nonce is created once in the
        /// constructor.
        /// </summary>
        string realm;
        string nonce;
        /// <summary>
        /// Set by ReplyDescribe when a URL prefix at index 3 or later equals "IFrame"
        /// (case-insensitive); OnMedia then drops H.264/H.265 non-key frames and sends at most one
        /// JPEG I-frame per seconds value.
        /// </summary>
        bool iFrame = false;

        /// <summary>
        /// Stays true until a SETUP names the audio track; while true OnMedia drops audio frames,
        /// and the UDP session is told the inverse.
        /// </summary>
        bool audioOff = true;

        List<string> url;
        /// <summary>
        /// Record time of the last JPEG frame let through by the per-second throttle; only its
        /// wSecond field is compared.
        /// </summary>
        SYSTEM_TIME lastSendTime = new SYSTEM_TIME();
        /// <summary>
        /// Current playback scale; any value other than 1 makes OnMedia pass only I-frames in
        /// playback.
        /// </summary>
        int nSpeed = 1;

        #region E/D Library
        /// <summary>
        /// Placeholder JPEG images loaded by the static constructor; an array stays null if its
        /// file could not be read, and ChangeImage sends whatever array it is given.
        /// </summary>
        static byte[] hdImageArray = null;
        static byte[] endFrameImageArray = null;
        static byte[] notSupportCodecImageArray = null;

        /// <summary>
        /// Native audio codec entry points, all using the cdecl convention; a handle from
        /// DEC_CreateAudio is released with DEC_Release, and the decode/encode calls report the
        /// produced length through the ref parameter.
        /// </summary>
        [DllImport("DecoderLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DEC_CreateAudio(int nDecType);
        [DllImport("DecoderLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DEC_Release(IntPtr hDecID);
        [DllImport("DecoderLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DEC_DecodeAudio(IntPtr hDecID, int nKbps, int nHz, IntPtr pInBuf, int nInLength, IntPtr pOutBuf, ref int pnOutLength);
        [DllImport("DecoderLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DEC_EncodeAudio(IntPtr hDecID, IntPtr pInBuf, int nInLength, IntPtr pOutBuf, ref int pnOutLength);

        /// <summary>
        /// Each image is read in its own try block, so a missing or unreadable file only leaves
        /// that one array null and logs the exception. The files are looked up in an "image" folder
        /// next to the executing assembly.
        /// </summary>
        static RtspSession()
        {
            string curPath = Assembly.GetExecutingAssembly().Location;
            string path = Path.GetDirectoryName(curPath);
            try
            {
                string hdImagePath = Path.Combine(path, "image", "HD_MSG.jpg");
                FileStream _FileStream = new FileStream(hdImagePath, FileMode.Open);
                BinaryReader _BinaryReader = new BinaryReader(_FileStream);
                hdImageArray = _BinaryReader.ReadBytes((int)_FileStream.Length);
                _BinaryReader.Close();
                _FileStream.Close();
            }
            catch (Exception ex)
            {
                LogManager.OutputDebugString("Error : " + ex.ToString());
            }
            try
            {
                string endFrameImagePath = Path.Combine(path, "image", "EndFrame_MSG.jpg");
                FileStream _FileStream = new FileStream(endFrameImagePath, FileMode.Open);
                BinaryReader _BinaryReader = new BinaryReader(_FileStream);
                endFrameImageArray = _BinaryReader.ReadBytes((int)_FileStream.Length);
                _BinaryReader.Close();
                _FileStream.Close();
            }
            catch (Exception ex)
            {
                LogManager.OutputDebugString("Error : " + ex.ToString());
            }
            try
            {
                string notSupportCodecImagePath = Path.Combine(path, "image", "NotSupportCodec_MSG.jpg");
                FileStream _FileStream = new FileStream(notSupportCodecImagePath, FileMode.Open);
                BinaryReader _BinaryReader = new BinaryReader(_FileStream);
                notSupportCodecImageArray = _BinaryReader.ReadBytes((int)_FileStream.Length);
                _BinaryReader.Close();
                _FileStream.Close();
            }
            catch (Exception ex)
            {
                LogManager.OutputDebugString("Error : " + ex.ToString());
            }
        }


        /// <summary>
        /// Native codec handles and scratch buffers for audio transcoding; IntPtr.Zero means no
        /// native object has been created.
        /// </summary>
        IntPtr m_pADecID = IntPtr.Zero;
        IntPtr m_pAEncID = IntPtr.Zero;
        CODEC_TYPE m_DecCodecAudio;
        int m_nBitrate;
        byte[] m_btTmpDecFrame;
        byte[] m_btTmpEncFrame;
        #endregion

        /// <summary>
        /// Codec of the most recent video frame that OnMedia packetized; OnBlockSendBuffer picks
        /// its queue-pruning rule from it, and the back-pressure check in OnMedia runs only for
        /// H.264/H.265.
        /// </summary>
        CODEC_TYPE m_nVideoCodec;
        STREAM_TYPE m_nStreamType = STREAM_TYPE.VIDEO_AUDIO;
        /// <summary>
        /// Set when the send queue had no room for a frame. While it is set, H.264/H.265 frames are
        /// dropped until the next I-frame, so the stream resumes on a key frame.
        /// </summary>
        bool m_bSkip = false;
        /// <summary>
        /// Set by PLAY in playback. It switches every packetizer to its Rectime variant, which
        /// takes the device-local recording time and time-zone bias; frames are dropped while
        /// deviceObj is still null.
        /// </summary>
        bool m_bSendRectime = false;
        /// <summary>
        /// Random starting RTP sequence numbers announced in the RTP-Info header by ReplyPlay;
        /// OnMedia seeds m_dicSequenceNumber from them the first time each track sends.
        /// </summary>
        ushort m_nFirstVideoSeqID = 0;
        ushort m_nFirstAudioSeqID = 0;

        //UDP
        int m_nRtpPort;
        /// <summary>
        /// Server RTCP port, always the RTP port plus one. The client ports below are recorded per
        /// track by ReplySetup from each SETUP's transport request.
        /// </summary>
        int m_nRtcpPort;
        int m_nClientVideoRtpPort;
        int m_nClientVideoRtcpPort;
        int m_nClientAudioRtpPort;
        int m_nClientAudioRtcpPort;
        /// <summary>
        /// Transport flags copied from the latest SETUP, so the last SETUP decides the protocol
        /// that Req_MediaOpen asks for.
        /// </summary>
        bool m_bRTPOnTcp = false;
        bool m_bMulticast = false;
        /// <summary>
        /// Next RTP sequence number per track: key 0 is JPEG, 1 H.264, 2 H.265 and 3 audio. The
        /// packetizers advance the value by ref, and it is stored back so numbering continues
        /// across frames.
        /// </summary>
        Dictionary<ushort, ushort> m_dicSequenceNumber = new Dictionary<ushort, ushort>();

        /// <summary>
        /// Once true, later requests skip the credential check; Req_ReleaseAuthority resets it.
        /// </summary>
        bool m_bGetAuthority = false;

        /// <summary>
        /// Copied from the PLAY request in Req_MediaOpen. Frames above 1920x1080 are replaced by
        /// the HD image, and above 640x480 H.264/H.265 non-key frames are dropped.
        /// </summary>
        bool m_bLimitNonKeyFrame = false;

        /// <summary>
        /// Created only for unicast UDP transport in Req_MediaOpen, and closed in Req_MediaClose.
        /// </summary>
        RtpUdpSession m_RtpUdpSession;

        /// <summary>
        /// Keeps the socket and request callback, and creates the nonce that every 401 challenge
        /// and authority check of this session will use.
        /// </summary>
        public RtspSession(DeleRequest _Request, Socket Sock)
        {
            m_Sock = Sock;
            D_Request = _Request;
            nonce = CreateNonce();
            realm = "MediaGateway";
            url = new List<string>();
            iFrame = false;

            m_RemoteEP = Sock.RemoteEndPoint;
            // Queue capacity that OnMedia compares against the number of RTP packets in a frame
            // before queueing it.
            m_nMaxQueueCount = 512;

            m_nRtpPort = SystemConfig.GetValue("RtpUdpPort", 4520);
            // With the default configuration the server advertises 4520-4521 as its RTP/RTCP pair.
            m_nRtcpPort = m_nRtpPort + 1;
        }

        /// <summary>
        /// Fills 16 bytes from the cryptographic RNG and renders them as 32 hex digits;
        /// BitConverter.ToString gives pairs separated by dashes, and the dashes are removed.
        /// </summary>
        private static string CreateNonce()
        {
            byte[] bytes = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// A message counts as complete only by how the received bytes end: with CRLFCRLF, the
        /// blank line ending an RTSP header block, or with eight zero bytes. On a match the whole
        /// received length becomes the packet length; otherwise reception continues.
        /// </summary>
        protected override bool IsDoneRecvPacket(RecvPacket packet)
        {
            if (packet.RecvLength == 0)
                return false;

            if (packet.RecvLength < 4)
                return false;

            if (packet.Buffer[packet.RecvLength - 4].Equals(0x0d)
                && packet.Buffer[packet.RecvLength - 3].Equals(0x0a)
                && packet.Buffer[packet.RecvLength - 2].Equals(0x0d)
                && packet.Buffer[packet.RecvLength - 1].Equals(0x0a))
            {
                packet.PacketLength = packet.RecvLength;
                return true;
            }

            // The eight-zero check needs at least 8 bytes and is reached only when the CRLFCRLF
            // test failed.
            if (packet.RecvLength < 8)
                return false;

            if (packet.Buffer[packet.RecvLength - 8].Equals(0x00)
                && packet.Buffer[packet.RecvLength - 7].Equals(0x00)
                && packet.Buffer[packet.RecvLength - 6].Equals(0x00)
                && packet.Buffer[packet.RecvLength - 5].Equals(0x00)
                && packet.Buffer[packet.RecvLength - 4].Equals(0x00)
                && packet.Buffer[packet.RecvLength - 3].Equals(0x00)
                && packet.Buffer[packet.RecvLength - 2].Equals(0x00)
                && packet.Buffer[packet.RecvLength - 1].Equals(0x00)
                )
            {
                packet.PacketLength = packet.RecvLength;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only enlarges the socket send and receive buffers to 64 KiB; the error code and state
        /// are not examined.
        /// </summary>
        public override void OnConnected(int nErrCode, object state)
        {
            base.nSendSockBufferSize = 65536;
            base.nRecvSockBufferSize = 65536;
        }

        /// <summary>
        /// Releases the media stream on disconnect, and for playback sessions also gives back the
        /// password authority obtained through Req_SearchAuthority.
        /// </summary>
        public override void OnDisConnected()
        {
            Req_MediaClose();

            if(m_nStreamType == STREAM_TYPE.PLAYBACK)
                Req_ReleaseAuthority();
        }

        /// <summary>
        /// Parses one complete request, checks credentials, and dispatches by method name; methods
        /// not listed in the switch get no reply.
        /// </summary>
        public override void OnReceived(RecvPacket packet)
        {
            // A packet whose last four bytes are this fixed pattern is dropped without a reply or
            // a log entry.
            if (packet.Buffer[packet.RecvLength - 4].Equals(0xe6)
                 && packet.Buffer[packet.RecvLength - 3].Equals(0x1e)
                 && packet.Buffer[packet.RecvLength - 2].Equals(0x00)
                 && packet.Buffer[packet.RecvLength - 1].Equals(0x00))
            {
                return;
            }
            string rtspPacket = Encoding.UTF8.GetString(packet.Buffer);
            // The parser is told whether the session is already authorized.
            RtspRequest rtspRequest = new RtspRequest(rtspPacket, m_bGetAuthority);

            LogManager.OutputDebugString(LOG_TYPE.DETAIL_LOG, this, string.Format("RTSP REQUEST CMD({0}) URI({1}) Valid({2}) ExistAuthInfo({3})", rtspRequest.m_sCommand, rtspRequest.m_sUri, rtspRequest.validRequest, rtspRequest.authInfo));
            LogManager.OutputDebugString(LOG_TYPE.FULL, this, string.Format("-----Request from {0}:{1} -----", ((IPEndPoint)m_RemoteEP).Address.ToString(), ((IPEndPoint)m_RemoteEP).Port));
            LogManager.OutputDebugString(LOG_TYPE.FULL, this, rtspPacket);
            LogManager.OutputDebugString(LOG_TYPE.FULL, this, string.Format("-----Request from {0}:{1} -----", ((IPEndPoint)m_RemoteEP).Address.ToString(), ((IPEndPoint)m_RemoteEP).Port));

            // A request the parser could not understand is answered with 404.
            if(!rtspRequest.validRequest)
            {
                ReplyError(rtspRequest, 404, "Not Found");
                return;
            }

            // Until GetAuthority has succeeded once, a request without auth info or with rejected
            // credentials gets 401 with the Digest challenge; a rejected PLAY also tears down any
            // media opened so far.
            if (!m_bGetAuthority)
            {
                if (!rtspRequest.authInfo || !GetAuthority(rtspRequest))
                {
                    ReplyError(rtspRequest, 401, "Unauthorized");
                    if(rtspRequest.m_sCommand == "PLAY")
                    {
                        Req_MediaClose();
                    }
                    return;
                }
            }

            switch (rtspRequest.m_sCommand)
            {
                case "OPTIONS":
                    ReplyOption(rtspRequest);
                    break;
                // A DESCRIBE for a URL the manager rejects (non-zero result) is answered with 404.
                // Otherwise the camera, profile and playback flag are kept for the later
                // MEDIA_OPEN and MEDIA_CLOSE requests.
                case "DESCRIBE":
                    if(isValidUrl(rtspRequest) != 0)
                    {
                        ReplyError(rtspRequest, 404, "Not Found");
                        return;
                    }
                    CamUuid = rtspRequest.cameraUID;
                    nVideoUID = rtspRequest.profile;
                    bPlayback = rtspRequest.m_bPlayback;

                    // For playback the DESCRIBE reply is deferred: Req_SearchAuthority asks for
                    // password access, and OnResponse answers with the SDP, 730 or 701 once the
                    // MANAGE result arrives.
                    if (bPlayback)
                    {
                        m_nStreamType = STREAM_TYPE.PLAYBACK;
                        Req_SearchAuthority(rtspRequest);
                    }
                    else
                    {
                        // A live DESCRIBE searches the device synchronously. The cast below
                        // requires the callback to have replaced the first data item with a
                        // CameraEx.
                        RequestObj request = new RequestObj(REQ_TYPE.SEARCH, SUB_REQ_TYPE.DEVICE);
                        request.m_lstData.Add(new BaseUnit(rtspRequest.cameraUID, Guid.Empty, CHANNEL_TYPE.CAMERA));
                        request.m_nSessID = m_nSessID;
                        D_Request(ref request);

                        CameraEx camera = (CameraEx)request.m_lstData[0];

                        VideoProfileInfo videoinfo = camera.GetVideoProfileInfo(rtspRequest.profile);

                        ReplyDescribe(rtspRequest, camera, videoinfo);
                    }
                    break;
                case "SETUP":
                    ReplySetup(rtspRequest);
                    break;
                // In playback, PLAY turns on record-time packetization. When a stream is already
                // open (nMediaID > 0), PLAY acts as a speed or seek control and is answered at
                // once; otherwise the stream is opened, and OnResponse sends the reply when
                // MEDIA_OPEN completes.
                case "PLAY":
                    if(bPlayback)
                    {
                        m_bSendRectime = true;
                    }

                    if(bPlayback)
                    {
                        if(nMediaID > 0)
                        {
                            ReplyPlay(rtspRequest);
                            // Req_MediaControl compares the stored rtspReq, the previous PLAY,
                            // with the new request, so rtspReq may only be replaced after that
                            // call.
                            Req_MediaControl(rtspRequest);
                            rtspReq = rtspRequest;
                        }
                        else
                        {
                            rtspReq = rtspRequest;
                            Req_MediaOpen(rtspRequest);
                        }
                    }
                    else
                    {
                        rtspReq = rtspRequest;
                        Req_MediaOpen(rtspRequest);
                    }
                    
                    break;
                case "GET_PARAMETER":
                    ReplyGetParameter(rtspRequest);
                    break;
                // TEARDOWN produces no reply; media is released when the connection drops.
                case "TEARDOWN":
                    break;
            }
        }

        /// <summary>
        /// Builds an error status line with Date/Expires headers. For 401 it adds the Digest
        /// challenge carrying this session's realm and nonce. The CSeq placeholder is replaced with
        /// the request's sequence number, and the reply travels inside the RtspRequest to
        /// OnResponseEx.
        /// </summary>
        public void ReplyError(RtspRequest rtspRequest, int errCode, string errName)
        {
            RequestObj ReqPassObj = new RequestObj();
            string strDate;
            // Formats local time with en-US day and month abbreviations and appends a GMT label;
            // the time is not converted to UTC.
            strDate = DateTime.Now.ToString(@"ddd MMM d HH:mm:ss yyyy ", new System.Globalization.CultureInfo("en-US", false).DateTimeFormat) + "GMT";

            rtspRequest.m_sReply = "RTSP/1.0 " + errCode + " " + errName + "\r\nCSeq: CSeqValue\r\nDate: " + strDate + "\r\nExpires: " + strDate + "\r\nCache-Control: must-revalidate\r\n";

            if(errCode == 401)
            {
                rtspRequest.m_sReply += "WWW-Authenticate: Digest realm=\"" + realm + "\", nonce=\"" + nonce + "\"\r\n";
            }
            rtspRequest.m_sReply += "\r\n";

            rtspRequest.m_sReply = rtspRequest.m_sReply.Replace("CSeqValue", rtspRequest.m_nSeq.ToString());

            ReqPassObj.m_lstData.Add(rtspRequest);
            this.OnResponseEx(ReqPassObj);
        }


        /// <summary>
        /// Answers OPTIONS with a fixed Public method list.
        /// </summary>
        public void ReplyOption(RtspRequest rtspRequest)
        {
            RequestObj ReqPassObj = new RequestObj();
            string strDate;
            strDate = DateTime.Now.ToString(@"ddd MMM d HH:mm:ss yyyy ", new System.Globalization.CultureInfo("en-US", false).DateTimeFormat) + "GMT";

            rtspRequest.m_sReply = "RTSP/1.0 200 OK\r\nCSeq: CSeqValue\r\nDate: " + strDate + "\r\nExpires: " + strDate + "\r\nCache-Control: must-revalidate\r\nPublic: DESCRIBE, SETUP, TEARDOWN, PLAY, PAUSE, OPTIONS, GET_PARAMETER, SET_PARAMETER\r\n\r\n";

            rtspRequest.m_sReply = rtspRequest.m_sReply.Replace("CSeqValue", rtspRequest.m_nSeq.ToString());

            ReqPassObj.m_lstData.Add(rtspRequest);
            this.OnResponseEx(ReqPassObj);
        }

        /// <summary>
        /// Builds the RTSP header with a Content-Length placeholder, then the SDP body. Each media
        /// section's control URL is the request URI plus "/" and a MEDIA_STREM_TYPE value, and
        /// ReplySetup later parses that same number from the last path segment. With no profile
        /// info the codec stays at its default and the frame rates keep their fallbacks.
        /// </summary>
        public void ReplyDescribe(RtspRequest rtspRequest, Camera camChannel, VideoProfileInfo videoProfileInfo)
        {
            RequestObj ReqPassObj = new RequestObj();
            string strDate;
            strDate = DateTime.Now.ToString(@"ddd MMM d HH:mm:ss yyyy ", new System.Globalization.CultureInfo("en-US", false).DateTimeFormat) + "GMT";

            string MJpegFrameRate = "5.0";
            string H264FrameRate = "20.0";
            string H265FrameRate = "20.0";
            CODEC_TYPE codec = default(CODEC_TYPE);
            if (videoProfileInfo != null)
            {
                codec = videoProfileInfo.m_nVideoCodec;
                // The profile stores the frame-rate cap in thousandths: 25000 gives "25", and
                // 12500 gives "12.5".
                float FrameRateCap = (float)videoProfileInfo.m_nFrameRateCap / 1000.0f;
                if (codec == CODEC_TYPE.CODEC_JPEG)
                {
                    MJpegFrameRate = string.Format("{0}", FrameRateCap);
                }
                else if (codec == CODEC_TYPE.CODEC_H264)
                {
                    H264FrameRate = string.Format("{0}", FrameRateCap);
                }
                else if (codec == CODEC_TYPE.CODEC_H265)
                {
                    H265FrameRate = string.Format("{0}", FrameRateCap);
                }

            }

            rtspRequest.m_sReply = "RTSP/1.0 200 OK\r\nCSeq: CSeqValue\r\nDate: " + strDate + "\r\nExpires: " + strDate + "\r\nContent-Base: "
                + rtspRequest.m_sUri + "\r\nContent-Type: application/sdp\r\nContent-Length: LengthValue"
                + "\r\nx-Accept-Retransmit: our-retransmit\r\nx-Accept-Dynamic-Rate: 1\r\nCache-Control: must-revalidate\r\n\r\n";

            // Session-level SDP shared by every answer; the open-ended npt range leaves the stream
            // without a fixed duration.
            String strSDPM = "v=0\r\n"
                         + "o=- 0 0 IN IP4 203.0.113.25\r\n"
                         + "s=Media Presentation\r\n"
                         + "i=quavilor\r\n"
                         + "c=IN IP4 0.0.0.0\r\n"
                         + "b=AS:5192\r\n"
                         + "t=0 0\r\n"
                         + "a=control:" + rtspRequest.m_sUri + "\r\n"
                         + "a=range:npt=now-\r\n";

            // Each section uses a fixed port, bandwidth and frame size. JPEG uses static payload
            // type 26, H.264 and H.265 both use dynamic type 98 with an rtpmap line, and PCMU uses
            // static type 0.
            String CAM_VIDEO_MJPEG_PAYLOAD = "m=video 40848 RTP/AVP 26\r\n"
                         + "b=AS:10240\r\n"
                         + "a=rtpmap:26 JPEG/90000\r\na=control:"
                         + rtspRequest.m_sUri + "/" + (int)MEDIA_STREM_TYPE.MAIN
                         + "\r\n"
                         + "a=cliprect:0,0,176,320"
                         + "\r\n"
                         + "a=framesize:26 320-176"
                         + "\r\n"
                         + "a=framerate:" + MJpegFrameRate
                         + "\r\n"
                         ;


            String CAM_VIDEO_H264_PAYLOAD = "m=video 40850 RTP/AVP 98\r\n"
                 + "b=AS:5120\r\n"
                 + "a=rtpmap:98 H264/90000\r\na=control:"
                 + rtspRequest.m_sUri + "/" + (int)MEDIA_STREM_TYPE.PREVIEW
                 + "\r\n"
                 + "a=cliprect:0,0,240,320"
                 + "\r\n"
                 + "a=framesize:98 320-240"
                 + "\r\n"
                 + "a=framerate:" + H264FrameRate
                 + "\r\n"
                 ;

            String CAM_VIDEO_H265_PAYLOAD = "m=video 40456 RTP/AVP 98\r\n"
                 + "b=AS:1024\r\n"
                 + "a=rtpmap:98 H265/90000\r\n"
                 + "a=control:"
                 + rtspRequest.m_sUri + "/" + (int)MEDIA_STREM_TYPE.PICTURE
                 + "\r\n"
                 + "a=cliprect:0,0,600,800"
                 + "\r\n"
                 + "a=framesize:98 800-600"
                 + "\r\n"
                 + "a=framerate:" + H265FrameRate
                 + "\r\n"
                 ;

            String CAM_AUDIO_PCMU_PAYLOAD = "m=audio 40852 RTP/AVP 0\r\n"
                 + "b=AS:64\r\n"
                 + "a=rtpmap:0 PCMU/8000\r\n"
                 + "a=control:"
                 + rtspRequest.m_sUri + "/" + (int)MEDIA_STREM_TYPE.AUDIO
                 + "\r\n"
                 + "a=recvonly\r\n"
                 ;
            // Playback always offers all three video sections plus audio. Live offers only the
            // profile's codec, or all three when the codec is unknown, and adds audio when there
            // is no camera or the camera has audio on.
            if(rtspRequest.m_bPlayback)
            {
                strSDPM = strSDPM + CAM_VIDEO_MJPEG_PAYLOAD + CAM_VIDEO_H264_PAYLOAD + CAM_VIDEO_H265_PAYLOAD;
                strSDPM += CAM_AUDIO_PCMU_PAYLOAD;
            }
            else
            {
                if (codec == CODEC_TYPE.CODEC_JPEG)
                    strSDPM += CAM_VIDEO_MJPEG_PAYLOAD;
                else if (codec == CODEC_TYPE.CODEC_H264)
                    strSDPM += CAM_VIDEO_H264_PAYLOAD;
                else if (codec == CODEC_TYPE.CODEC_H265)
                    strSDPM += CAM_VIDEO_H265_PAYLOAD;
                else
                {
                    strSDPM = strSDPM + CAM_VIDEO_MJPEG_PAYLOAD + CAM_VIDEO_H264_PAYLOAD + CAM_VIDEO_H265_PAYLOAD;
                }

                if ((camChannel != null && camChannel.m_bAudioOn) || camChannel == null)
                {
                    strSDPM += CAM_AUDIO_PCMU_PAYLOAD;
                }
            }
            

            rtspRequest.m_sReply += strSDPM;

            // Content-Length is the character count of the SDP string, which matches the UTF-8
            // byte count only while the URI is ASCII.
            rtspRequest.m_sReply = rtspRequest.m_sReply.Replace("CSeqValue", rtspRequest.m_nSeq.ToString()).Replace("LengthValue", strSDPM.Length.ToString());

            ReqPassObj.m_lstData.Add(rtspRequest);

            // The "IFrame" option is looked for from prefix index 3 on; the flag is set before the
            // reply is sent, so it holds for every frame of the later stream.
            for (int i = 3; i < rtspRequest.m_lstPrefix.Count; i++)
            {
                string prefix = rtspRequest.m_lstPrefix[i];
                if (string.Compare(prefix, "IFrame", true) == 0)
                {
                    iFrame = true;
                    break;
                }
            }

            this.OnResponseEx(ReqPassObj);
        }



        /// <summary>
        /// Answers SETUP in one of three transport forms and records per-track client ports. The
        /// Session header is always the fixed value 3 with a 60-second timeout.
        /// </summary>
        public void ReplySetup(RtspRequest rtspRequest)
        {
            RequestObj ReqPassObj = new RequestObj();
            string strDate;
            strDate = DateTime.Now.ToString(@"ddd MMM d HH:mm:ss yyyy ", new System.Globalization.CultureInfo("en-US", false).DateTimeFormat) + "GMT";

            rtspRequest.m_sReply = "RTSP/1.0 200 OK\r\nCSeq: CSeqValue\r\nDate: " + strDate + "\r\nExpires: " + strDate + "\r\nSession: SessionValue;timeout=60\r\nCache-Control: must-revalidate\r\n";

            if (rtspRequest.m_bRTPOnTcp)
            {
                // The interleaved pair is n and n+1, taken from the last URL segment: a segment of
                // "3" gives interleaved=3-4. Convert.ToInt32 throws on a non-numeric segment.
                rtspRequest.m_sReply += "Transport: RTP/AVP/TCP;unicast;interleaved="
                    + System.Convert.ToString(System.Convert.ToInt32(rtspRequest.m_lstPrefix[rtspRequest.m_lstPrefix.Count - 1])) + "-" + 
                    System.Convert.ToString(System.Convert.ToInt32(rtspRequest.m_lstPrefix[rtspRequest.m_lstPrefix.Count - 1]) + 1) + "\r\n\r\n";
            }
            else if (rtspRequest.m_bMulticast)
            {
                // Multicast ports are derived from the server RTP port and the track id: with 4520
                // and track 1 the client is told 4521-4522.
                rtspRequest.m_nClientRtpPort = m_nRtpPort + rtspRequest.trackID;
                rtspRequest.m_nClientRtcpPort = rtspRequest.m_nClientRtpPort + 1;
                rtspRequest.m_sReply += "Transport: RTP/AVP;multicast;destination=" + SystemConfig.GetValue("MulticastIP", "224.0.0.1")
                        + ";port=" + rtspRequest.m_nClientRtpPort + "-" + rtspRequest.m_nClientRtcpPort + ";ttl=2\r\n\r\n";
            }
            else
            {
                rtspRequest.m_sReply += "Transport: RTP/AVP;unicast" + ";client_port="
                        + rtspRequest.m_nClientRtpPort
                        + "-"
                        + rtspRequest.m_nClientRtcpPort
                        + ";server_port=" + m_nRtpPort + "-" + m_nRtcpPort
                        + "\r\n\r\n";
            }

            rtspRequest.m_sReply = rtspRequest.m_sReply.Replace("CSeqValue", rtspRequest.m_nSeq.ToString()).Replace("SessionValue", "3");

            // A numeric last segment equal to the AUDIO value enables audio and stores the audio
            // ports; any other number is treated as video. A non-numeric segment stores no ports.
            uint trackId = 0;
            if (uint.TryParse(rtspRequest.m_lstPrefix[rtspRequest.m_lstPrefix.Count - 1], out trackId))
            {
                if (trackId == (uint)MEDIA_STREM_TYPE.AUDIO)
                {
                    audioOff = false;
                    m_nClientAudioRtpPort = rtspRequest.m_nClientRtpPort;
                    m_nClientAudioRtcpPort = rtspRequest.m_nClientRtcpPort;
                }
                else
                {
                    m_nClientVideoRtpPort = rtspRequest.m_nClientRtpPort;
                    m_nClientVideoRtcpPort = rtspRequest.m_nClientRtcpPort;
                }
            }

            m_bRTPOnTcp = rtspRequest.m_bRTPOnTcp;
            m_bMulticast = rtspRequest.m_bMulticast;
            ReqPassObj.m_lstData.Add(rtspRequest);
            this.OnResponseEx(ReqPassObj);
        }


        /// <summary>
        /// Keep-alive reply with only the standard headers.
        /// </summary>
        public void ReplyGetParameter(RtspRequest rtspRequest)
        {
            RequestObj ReqPassObj = new RequestObj();
            string strDate;
            strDate = DateTime.Now.ToString(@"ddd MMM d HH:mm:ss yyyy ", new System.Globalization.CultureInfo("en-US", false).DateTimeFormat) + "GMT";

            rtspRequest.m_sReply = "RTSP/1.0 200 OK\r\nCSeq: CSeqValue\r\nDate: " + strDate + "\r\nExpires: " + strDate + "\r\nCache-Control: must-revalidate\r\n\r\n";

            rtspRequest.m_sReply = rtspRequest.m_sReply.Replace("CSeqValue", rtspRequest.m_nSeq.ToString()).Replace("SessionValue", rtspRequest.m_sSession);

            ReqPassObj.m_lstData.Add(rtspRequest);
            this.OnResponseEx(ReqPassObj);
        }

        /// <summary>
        /// Draws new first sequence numbers for video and audio each time it runs, from 0 to 32766,
        /// and announces them in RTP-Info. The status line is always 200; a non-200 code goes into
        /// Additional-Info, so 720 gives "TC-RES=720;Message=Exceeded-Transcoding-Usage".
        /// </summary>
        public void ReplyPlay(RtspRequest rtspRequest, int errCode = 200, string errName = "OK")
        {
            RequestObj ReqPassObj = new RequestObj();
            string strDate;
            strDate = DateTime.Now.ToString(@"ddd MMM d HH:mm:ss yyyy ", new System.Globalization.CultureInfo("en-US", false).DateTimeFormat) + "GMT";

            Random random = new Random();

            m_nFirstVideoSeqID = (ushort)random.Next(short.MaxValue);
            m_nFirstAudioSeqID = (ushort)random.Next(short.MaxValue);

            rtspRequest.m_sReply = "RTSP/1.0 200 OK\r\nCSeq: CSeqValue\r\nDate: " + strDate + "\r\nExpires: " + strDate + "\r\nSession: SessionValue\r\nCache-Control: must-revalidate\r\n"
                + "RTP-Info: url=" + rtspRequest.m_sUri + "/trackID=v;seq=" + m_nFirstVideoSeqID + ",url=" + rtspRequest.m_sUri + "/trackID=a;seq=" + m_nFirstAudioSeqID  + "\r\n";

            if(errCode != 200)
            {
                rtspRequest.m_sReply += "Additional-Info: TC-RES=" + errCode.ToString() + ";Message=" + errName + "\r\n";
            }

            rtspRequest.m_sReply += "\r\n";
            rtspRequest.m_sReply = rtspRequest.m_sReply.Replace("CSeqValue", rtspRequest.m_nSeq.ToString()).Replace("SessionValue", rtspRequest.m_sSession);

            ReqPassObj.m_lstData.Add(rtspRequest);
            this.OnResponseEx(ReqPassObj);
        }

        public override void OnSent(SendPacket packet)
        {

        }

        /// <summary>
        /// Prunes the send queue when sending falls behind; OnMedia also calls it when a frame does
        /// not fit. Under the queue lock the queue is drained into an array and a subset is queued
        /// again. The choice uses byte 4 of each packet, the first byte after the 4-byte
        /// interleaved header, and the last video codec; for any other codec value the queue is
        /// left empty.
        /// </summary>
        public override void OnBlockSendBuffer()
        {
            LogManager.OutputDebugString(string.Format("OnBlockSendBuffer() SessID({0}), SendQueueCount({1}), RemoteEP({2}:{3})", m_nSessID, m_SendQueue.Count, ((IPEndPoint)m_RemoteEP).Address.ToString(), ((IPEndPoint)m_RemoteEP).Port));
            lock (m_SendQueue)
            {
                SendPacket[] packets = m_SendQueue.ToArray();
                m_SendQueue.Clear();

                if (m_nVideoCodec == CODEC_TYPE.CODEC_JPEG)
                {
                    // Collects the indices of packets whose byte 4 is 0x9a. With two or more such
                    // indices, three rules apply. Packets up to and including the first index are
                    // kept unless the byte is 0x80. Packets from the last index on drop 0x1a, 0x9a
                    // and 0x80. Packets in between drop 0x9a and 0x80. With indices [2, 7],
                    // packets 0-2 get the first rule and 7 onward the second.
                    List<int> iFrameList = new List<int>();
                    for (int i = 0; i < packets.Length; i++)
                    {
                        if (packets[i].Buffer[4] == 0x9a)
                        {
                            iFrameList.Add(i);
                        }
                    }

                    // IFrame이 있으면,, 한 프레임을 루프 도는 이슈 때문에,, (MotherDaughter 또는 FishEye Camera에서 주로 이슈 발생)
                    if (iFrameList.Count > 1)
                    {
                        // IFrame이 있다 하더라도 뭉쳐서(?) 전송하는 것을 방지 (뷰어에서 전체 영상이 표출되지 않고, IFrame부터 다음 IFrame의 마지막가지만 렌더링되는 이슈)
                        for (int i = 0; i < packets.Length; i++)
                        {
                            // 첫 번째 IFrame 전의 프로파일 탐색
                            if (iFrameList[0] >= i)
                            {
                                if (packets[i].Buffer[4] != 0x80)
                                {
                                    m_SendQueue.Enqueue(packets[i]);
                                }
                            }
                            // 마지막 IFrame 후의 프로파일 탐색
                            else if (iFrameList[iFrameList.Count - 1] <= i)
                            {
                                if (packets[i].Buffer[4] != 0x1a && packets[i].Buffer[4] != 0x9a && packets[i].Buffer[4] != 0x80)
                                {
                                    m_SendQueue.Enqueue(packets[i]);
                                }
                            }
                                // 플레이어의 strict 옵션에 따른 전송 처리 (IFrame 있으면 해당 IFrame + 다음 IFrame 전까지 전송 시에만 디코딩 할 수 있도록 처리)
                                // ** IFrame 있을 시에만 한 프레임을 루프 도는 이슈 발생하지 않도록 처리.
                            else
                            {
                                if (packets[i].Buffer[4] != 0x9a && packets[i].Buffer[4] != 0x80)
                                {
                                    m_SendQueue.Enqueue(packets[i]);
                                }
                            }
                        }
                    }
                    // 프레임 안에 IFrame이 없으면,, 풀 프레임 전송
                    else
                    {
                        // With fewer than two marked packets, every packet except those with 0x80
                        // is kept.
                        for (int i = 0; i < packets.Length; i++)
                        {
                            if (packets[i].Buffer[4] != 0x80)
                            {
                                m_SendQueue.Enqueue(packets[i]);
                            }
                        }
                    }
                }
                else if (m_nVideoCodec == CODEC_TYPE.CODEC_H264)
                {
                    // Until a packet with byte 4 equal to 0xe2 is seen, only 0x80 packets are
                    // kept, so that packet itself is not kept. After it, packets with 0x62 or 0xe2
                    // are dropped and all others are kept.
                    bool isIFrame = false;
                    for (int i = 0; i < packets.Length; i++)
                    {
                        if (!isIFrame)
                        {
                            if (packets[i].Buffer[4] == 0x80)
                            {
                                m_SendQueue.Enqueue(packets[i]);
                            }
                        }
                        else
                        {
                            if (packets[i].Buffer[4] == 0x62 || packets[i].Buffer[4] == 0xe2)
                            {
                                continue;
                            }

                            m_SendQueue.Enqueue(packets[i]);
                        }

                        if (packets[i].Buffer[4] == 0xe2)
                        {
                            isIFrame = true;
                        }
                    }
                }
                else if (m_nVideoCodec == CODEC_TYPE.CODEC_H265)
                {
                    // Same scheme as the H.264 branch, but the switch is triggered by 0xe0, while
                    // the dropped values after it are still 0x62 and 0xe2.
                    bool isIFrame = false;
                    for (int i = 0; i < packets.Length; i++)
                    {
                        if (!isIFrame)
                        {
                            if (packets[i].Buffer[4] == 0x80)
                            {
                                m_SendQueue.Enqueue(packets[i]);
                            }
                        }
                        else
                        {
                            if (packets[i].Buffer[4] == 0x62 || packets[i].Buffer[4] == 0xe2)
                            {
                                continue;
                            }

                            m_SendQueue.Enqueue(packets[i]);
                        }

                        if (packets[i].Buffer[4] == 0xe0)
                        {
                            isIFrame = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// MEDIA_OPEN results are ignored here because OnResponse handles them. For anything else
        /// the first data item must be an RtspRequest, and its m_sReply is sent as UTF-8 on the
        /// control socket.
        /// </summary>
        public int OnResponseEx(RequestObj ResObj)
        {
            if(ResObj.m_nCommand == REQ_TYPE.MEDIA_OPEN)
            {
                return 0;
            }

            if (ResObj.m_lstData.Count > 0)
            {
                RtspRequest rtspRequest = (RtspRequest)ResObj.m_lstData[0];


                if (bPlayback)
                {
                    // In playback, queued media packets are discarded before every reply is sent.
                    lock (m_SendQueue)
                    {
                        m_SendQueue.Clear();
                        LogManager.OutputDebugString(string.Format("OnResponseEx() : SendQueue Clear - SessID({0}), SendQueueCount({1}), RemoteEP({2}:{3}), ", m_nSessID, m_SendQueue.Count, ((IPEndPoint)m_RemoteEP).Address.ToString(), ((IPEndPoint)m_RemoteEP).Port));
                    }
                }


                LogManager.OutputDebugString(LOG_TYPE.DETAIL_LOG, this, string.Format("RTSP RESPONSE CMD({0}) URI({1})", rtspRequest.m_sCommand, rtspRequest.m_sUri));
                LogManager.OutputDebugString(LOG_TYPE.FULL, this, string.Format("-----Response to {0}:{1} -----", ((IPEndPoint)m_RemoteEP).Address.ToString(), ((IPEndPoint)m_RemoteEP).Port));
                LogManager.OutputDebugString(LOG_TYPE.FULL, this, rtspRequest.m_sReply);
                LogManager.OutputDebugString(LOG_TYPE.FULL, this, string.Format("-----Response to {0}:{1} -----", ((IPEndPoint)m_RemoteEP).Address.ToString(), ((IPEndPoint)m_RemoteEP).Port));

                byte[] bytes = Encoding.UTF8.GetBytes(rtspRequest.m_sReply);
                SendPacket packet = new SendPacket(m_Sock, bytes);

                BeginSend(packet, true);
            }

            return 0;
        }

        public int OnEvent(EventObj EvtObj)
        {
            return 0;
        }

        /// <summary>
        /// Replaces the caller's media object and frame, through the ref parameters, with a new
        /// one-frame JPEG I-frame carrying the given image bytes. Timestamp, record time, media id
        /// and session id are kept, so later checks in OnMedia see a JPEG frame. The incoming frame
        /// must be a VideoFrame.
        /// </summary>
        public int ChangeImage(ref MediaObj MedObj, ref BaseFrame frame, byte[] btImage)
        {
            MediaObj _MediaObj = new MediaObj();
            _MediaObj.m_nMediaID = MedObj.m_nMediaID;
            _MediaObj.m_nSessID = MedObj.m_nSessID;
            _MediaObj.m_lstFrame.Clear();

            VideoFrame _VideoFrame = new VideoFrame();

            _VideoFrame.m_nTimeStamp = ((VideoFrame)frame).m_nTimeStamp;
            _VideoFrame.m_tRecTime = frame.m_tRecTime;
            _VideoFrame.m_nCodecType = CODEC_TYPE.CODEC_JPEG;
            _VideoFrame.m_nFrameType = FRAME_TYPE.I_FRAME;
            _VideoFrame.m_btFrame = btImage;

            _MediaObj.m_lstFrame.Add(_VideoFrame);

            MedObj = _MediaObj;
            frame = _VideoFrame;
            return 0;
        }

        /// <summary>
        /// Handles the first frame of each media object. Video frames may be replaced by
        /// placeholder images, are filtered by speed, I-frame and resolution rules, and are
        /// packetized per codec; audio frames are packetized as G.711. Each frame's RTP packets are
        /// joined into one interleaved buffer and sent. The method returns -1 when a frame is
        /// filtered out or yields no payload, and 0 otherwise, including after a logged exception.
        /// </summary>
        public int OnMedia(MediaObj MedObj)
        {
            try
            {
                BaseFrame _BaseFrame = MedObj.m_lstFrame[0];

                List<byte[]> rtpPayloadList = null;

                List<byte[]> rtpPackets = new List<byte[]>();

                if (_BaseFrame.nMediaType == MEDIA_TYPE.VIDEO)
                {
                    if (_BaseFrame.m_nCodecType != CODEC_TYPE.CODEC_H264
                        && _BaseFrame.m_nCodecType != CODEC_TYPE.CODEC_H265
                        && _BaseFrame.m_nCodecType != CODEC_TYPE.CODEC_JPEG)
                    {
                        // A codec other than H.264, H.265 or JPEG is replaced by the "not
                        // supported" image, which then takes the JPEG path.
                        ChangeImage(ref MedObj, ref _BaseFrame, notSupportCodecImageArray);
                    }

                    if(m_bLimitNonKeyFrame)
                    {
                        // The limit is 1920*1080 = 2,073,600 pixels, so a 2560x1440 frame
                        // (3,686,400) becomes the HD image.
                        if(((VideoFrame)_BaseFrame).m_nWidth * ((VideoFrame)_BaseFrame).m_nHeight > 1920 * 1080)
                        {
                            ChangeImage(ref MedObj, ref _BaseFrame, hdImageArray);
                        }
                    }

                    // In playback at a speed other than 1, only I-frames pass, and JPEG frames are
                    // further cut to one per distinct seconds value. Frames recorded after the
                    // requested end time are swapped for the end-frame image.
                    if (rtspReq != null && m_nStreamType == STREAM_TYPE.PLAYBACK)
                    {
                        if(nSpeed != 1)
                        {
                            if (((VideoFrame)_BaseFrame).m_nFrameType != FRAME_TYPE.I_FRAME)
                            {
                                return -1;
                            }

                            if (_BaseFrame.m_nCodecType == CODEC_TYPE.CODEC_JPEG)
                            {
                                if (lastSendTime.wSecond != _BaseFrame.m_tRecTime.wSecond)
                                {
                                    lastSendTime = _BaseFrame.m_tRecTime;
                                }
                                else
                                {
                                    return -1;
                                }
                            }
                        }

                        if (rtspReq.m_tEndTime < _BaseFrame.m_tRecTime)
                        {
                            ChangeImage(ref MedObj, ref _BaseFrame, endFrameImageArray);
                        }
                    }
                    
                    // VGA is 640*480 = 307,200 pixels; a 1280x720 frame (921,600) counts as
                    // larger.
                    bool bGreaterThanVGA = false;
                    if ( (((VideoFrame)_BaseFrame).m_nWidth * ((VideoFrame)_BaseFrame).m_nHeight) > (640 * 480))                    
                    {
                        bGreaterThanVGA = true;
                    }

                    // With the IFrame option, or the limit flag on a frame larger than VGA,
                    // H.264/H.265 non-key frames are dropped; JPEG frames are not dropped here.
                    if (iFrame || (m_bLimitNonKeyFrame && bGreaterThanVGA))
                    {
                        if (((VideoFrame)_BaseFrame).m_nFrameType != FRAME_TYPE.I_FRAME)
                        {
                            if (_BaseFrame.m_nCodecType == CODEC_TYPE.CODEC_H264 || _BaseFrame.m_nCodecType == CODEC_TYPE.CODEC_H265)
                            {
                                return -1;
                            }
                        }
                    }

                    // Under the same condition, live JPEG I-frames are throttled by the seconds
                    // field: two frames both stamped at second 17 let only the first through.
                    // Playback is skipped here because it is throttled above when the speed is not
                    // 1.
                    if (iFrame || (m_bLimitNonKeyFrame && bGreaterThanVGA))
                    {
                        if (_BaseFrame.m_nCodecType == CODEC_TYPE.CODEC_JPEG && ((VideoFrame)_BaseFrame).m_nFrameType == FRAME_TYPE.I_FRAME)
                        {
                            if (m_nStreamType != STREAM_TYPE.PLAYBACK)
                            {
                                if (lastSendTime.wSecond != _BaseFrame.m_tRecTime.wSecond)
                                {
                                    lastSendTime = _BaseFrame.m_tRecTime;
                                }
                                else
                                {
                                    return -1;
                                }
                            }
                        }
                    }

                    // The H.264 sequence number is seeded from m_nFirstVideoSeqID on the first
                    // frame, advanced by the packetizer through ref, and written back below.
                    if (_BaseFrame.m_nCodecType == CODEC_TYPE.CODEC_H264)
                    {
                        m_nVideoCodec = CODEC_TYPE.CODEC_H264;

                        if (!m_dicSequenceNumber.ContainsKey(1))
                            m_dicSequenceNumber[1] = m_nFirstVideoSeqID;
                        ushort sequenceNumber = m_dicSequenceNumber[1];
                        // Record-time mode converts the frame's recording time to time_t through
                        // the device time zone and passes the negated bias truncated to Int16;
                        // without a device object the frame is dropped.
                        if (m_bSendRectime)
                        {
                            if (deviceObj == null)
                            {
                                return -1;
                            }

                            uint timestamp = (uint)deviceObj.m_TimeZone.ConvertSystemTimeToTimeT(MedObj.m_lstFrame[0].m_tRecTime);
                            Int16 timeBias = (Int16)(-1 * deviceObj.m_TimeZone.GetBias());
                            rtpPayloadList = RtpH264StandardRectime.GetH264(MedObj, ref sequenceNumber, timestamp, timeBias);
                        }
                        else
                        {
                            rtpPayloadList = RtpH264Standard.GetH264(MedObj, ref sequenceNumber);
                        }                        

                        m_dicSequenceNumber[1] = sequenceNumber;

                        // Each RTP packet needs 4 extra bytes of interleaved header: payloads of
                        // 1400 and 600 bytes make a 2008-byte buffer.
                        int iLength = 0;
                        foreach (byte[] innerArray in rtpPayloadList)
                        {
                            iLength += innerArray.Length + 4;
                        }

                        byte[] makeupPacket = new byte[iLength];
                        int iIndex = 0;
                        for (int i = 0; i < rtpPayloadList.Count; i++)
                        {
                            // The header is 0x24 ('$'), a channel byte, and a 16-bit big-endian
                            // length. The channel byte is the track's MEDIA_STREM_TYPE value, the
                            // same number that ends its SDP control URL. On a little-endian host
                            // arrLen[1] is the high byte, so 1400 (0x0578) is written as 05 78.
                            makeupPacket[iIndex] = 0x24;
                            makeupPacket[iIndex + 1] = (byte)MEDIA_STREM_TYPE.PREVIEW;

                            byte[] arrLen = BitConverter.GetBytes(rtpPayloadList[i].Length);
                            makeupPacket[iIndex + 2] = arrLen[1];
                            makeupPacket[iIndex + 3] = arrLen[0];

                            Buffer.BlockCopy(rtpPayloadList[i], 0, makeupPacket, iIndex + 4, rtpPayloadList[i].Length);

                            iIndex = iIndex + rtpPayloadList[i].Length + 4;
                        }

                        
                        // All RTP packets of one frame go out as a single SendPacket.
                        rtpPackets.Add(makeupPacket);

                    }
                    else if (_BaseFrame.m_nCodecType == CODEC_TYPE.CODEC_H265)
                    {
                        // H.265 uses sequence key 2 and channel PICTURE; otherwise it matches the
                        // H.264 path.
                        m_nVideoCodec = _BaseFrame.m_nCodecType;

                        if (!m_dicSequenceNumber.ContainsKey(2))
                            m_dicSequenceNumber[2] = m_nFirstVideoSeqID;
                        ushort sequenceNumber = m_dicSequenceNumber[2];

                        if (m_bSendRectime)
                        {
                            if (deviceObj == null)
                            {
                                return -1;
                            }

                            uint timestamp = (uint)deviceObj.m_TimeZone.ConvertSystemTimeToTimeT(MedObj.m_lstFrame[0].m_tRecTime);
                            Int16 timeBias = (Int16)(-1 * deviceObj.m_TimeZone.GetBias());
                            rtpPayloadList = RtpH265StandardRectime.GetH265(MedObj, ref sequenceNumber, timestamp, timeBias);
                        }
                        else
                        {
                            rtpPayloadList = RtpH265Standard.GetH265(MedObj, ref sequenceNumber);
                        }                        

                        m_dicSequenceNumber[2] = sequenceNumber;

                        int iLength = 0;
                        foreach (byte[] innerArray in rtpPayloadList)
                        {
                            iLength += innerArray.Length + 4;
                        }

                        byte[] makeupPacket = new byte[iLength];
                        int iIndex = 0;
                        for (int i = 0; i < rtpPayloadList.Count; i++)
                        {
                            makeupPacket[iIndex] = 0x24;
                            makeupPacket[iIndex + 1] = (byte)MEDIA_STREM_TYPE.PICTURE;

                            byte[] arrLen = BitConverter.GetBytes(rtpPayloadList[i].Length);
                            makeupPacket[iIndex + 2] = arrLen[1];
                            makeupPacket[iIndex + 3] = arrLen[0];

                            Buffer.BlockCopy(rtpPayloadList[i], 0, makeupPacket, iIndex + 4, rtpPayloadList[i].Length);

                            iIndex = iIndex + rtpPayloadList[i].Length + 4;
                        }
                        rtpPackets.Add(makeupPacket);
                    }
                    else if (_BaseFrame.m_nCodecType == CODEC_TYPE.CODEC_JPEG)
                    {
                        // JPEG uses sequence key 0 and channel MAIN.
                        m_nVideoCodec = CODEC_TYPE.CODEC_JPEG;

                        if (!m_dicSequenceNumber.ContainsKey(0))
                            m_dicSequenceNumber[0] = m_nFirstVideoSeqID;
                        ushort sequenceNumber = m_dicSequenceNumber[0];
                        if (m_bSendRectime)
                        {
                            if (deviceObj == null)
                            {
                                return -1;
                            }

                            uint timestamp = (uint)deviceObj.m_TimeZone.ConvertSystemTimeToTimeT(MedObj.m_lstFrame[0].m_tRecTime);
                            Int16 timeBias = (Int16)(-1 * deviceObj.m_TimeZone.GetBias());
                            rtpPayloadList = RtpMJpegStandardRectime.GetMJPEG(MedObj, ref sequenceNumber, timestamp, timeBias);
                        }
                        else
                        {
                            rtpPayloadList = RtpMJpegStandard.GetMJPEG(MedObj, ref sequenceNumber);
                        }                        

                        m_dicSequenceNumber[0] = sequenceNumber;

                        int iLength = 0;
                        foreach (byte[] innerArray in rtpPayloadList)
                        {
                            iLength += innerArray.Length + 4;
                        }

                        byte[] makeupPacket = new byte[iLength];
                        int iIndex = 0;
                        for (int i = 0; i < rtpPayloadList.Count; i++)
                        {
                            makeupPacket[iIndex] = 0x24;
                            makeupPacket[iIndex + 1] = (byte)MEDIA_STREM_TYPE.MAIN;

                            byte[] arrLen = BitConverter.GetBytes(rtpPayloadList[i].Length);
                            makeupPacket[iIndex + 2] = arrLen[1];
                            makeupPacket[iIndex + 3] = arrLen[0];

                            Buffer.BlockCopy(rtpPayloadList[i], 0, makeupPacket, iIndex + 4, rtpPayloadList[i].Length);

                            iIndex = iIndex + rtpPayloadList[i].Length + 4;
                        }

                        rtpPackets.Add(makeupPacket);
                    }



                }
                else if (_BaseFrame.nMediaType == MEDIA_TYPE.AUDIO)
                {
                    // Audio is dropped until a SETUP has selected the audio track. Non-G.711U
                    // audio goes through TranscodeAudio first; an exception there is logged and
                    // the frame still goes on to packetization.
                    if (audioOff)
                    {
                        return -1;
                    }

                    if (_BaseFrame.m_nCodecType != CODEC_TYPE.CODEC_G711U)
                    {
                        try
                        {
                            AudioFrame _AudioFrame = (AudioFrame)_BaseFrame;
                            TranscodeAudio(ref _AudioFrame);
                        }
                        catch (Exception e)
                        {
                            LogManager.OutputDebugString("[EXCEPTION] RtspSession.OnMedia - Transcoding() : " + e.Message);
                            LogManager.OutputDebugString("[EXCEPTION] RtspSession.OnMedia - Transcoding() : " + e.StackTrace);
                        }
                    }

                    // Audio numbering is seeded from m_nFirstAudioSeqID under key 3.
                    if (!m_dicSequenceNumber.ContainsKey(3))
                        m_dicSequenceNumber[3] = m_nFirstAudioSeqID;
                    ushort sequenceNumber = m_dicSequenceNumber[3];
                    if (m_bSendRectime)
                    {
                        if (deviceObj == null)
                        {
                            return -1;
                        }

                        uint timestamp = (uint)deviceObj.m_TimeZone.ConvertSystemTimeToTimeT(MedObj.m_lstFrame[0].m_tRecTime);
                        Int16 timeBias = (Int16)(-1 * deviceObj.m_TimeZone.GetBias());
                        rtpPayloadList = RtpG711StandardRectime.GetG711(MedObj, ref sequenceNumber, timestamp, timeBias);
                    }
                    else
                    {
                        rtpPayloadList = RtpG711Standard.GetG711(MedObj, ref sequenceNumber);
                    }                        

                    m_dicSequenceNumber[3] = sequenceNumber;

                    int iLength = 0;
                    foreach (byte[] innerArray in rtpPayloadList)
                    {
                        iLength += innerArray.Length + 4;
                    }

                    byte[] makeupPacket = new byte[iLength];
                    int iIndex = 0;
                    for (int i = 0; i < rtpPayloadList.Count; i++)
                    {
                        makeupPacket[iIndex] = 0x24;
                        makeupPacket[iIndex + 1] = (byte)MEDIA_STREM_TYPE.AUDIO;

                        byte[] arrLen = BitConverter.GetBytes(rtpPayloadList[i].Length);
                        makeupPacket[iIndex + 2] = arrLen[1];
                        makeupPacket[iIndex + 3] = arrLen[0];

                        Buffer.BlockCopy(rtpPayloadList[i], 0, makeupPacket, iIndex + 4, rtpPayloadList[i].Length);

                        iIndex = iIndex + rtpPayloadList[i].Length + 4;
                    }

                    rtpPackets.Add(makeupPacket);
                }

                // A media type that is neither video nor audio leaves the list null; that frame,
                // and one that yields no RTP packets, return -1.
                if (rtpPayloadList == null)
                    return -1;
                if (rtpPayloadList.Count == 0)
                    return -1;

                // Back-pressure for H.264/H.265. While skipping, frames are dropped until an
                // I-frame arrives. Then, if the free slots (512 minus the queued packets) are
                // fewer than this frame's RTP packet count, the queue is pruned, skipping starts,
                // and the frame is dropped: with 500 queued and 20 packets, 12 < 20 drops it.
                if (_BaseFrame.nMediaType == MEDIA_TYPE.VIDEO)
                {
                    if (m_nVideoCodec == CODEC_TYPE.CODEC_H264 || m_nVideoCodec == CODEC_TYPE.CODEC_H265)
                    {
                        if (m_bSkip)
                        {
                            if (((VideoFrame)_BaseFrame).m_nFrameType == FRAME_TYPE.I_FRAME)
                            {
                                m_bSkip = false;
                                LogManager.OutputDebugString(LOG_TYPE.DETAIL_LOG, this, string.Format("[INFO] RtspSession::OnMedia - H.264 IFrame, Set bSkip False ~~!"));
                            }
                            else
                            {
                                return 0;
                            }
                        }

                        int sendQueueSize = 0;
                        lock(m_SendQueue)
                        {
                            sendQueueSize = m_SendQueue.Count;
                        }
                        if(m_nMaxQueueCount - sendQueueSize < rtpPayloadList.Count)
                        {
                            LogManager.OutputDebugString(LOG_TYPE.DETAIL_LOG, this, string.Format("[WARN] RtspSession::OnMedia - H.264 OnBlockSendBuffer QueueSize({0}), ImageSIze({1}), Set bSkip true", sendQueueSize, rtpPayloadList.Count));
                            OnBlockSendBuffer();
                            m_bSkip = true;
                            return 0;
                        }
                    }
                }

                foreach (byte[] rtpPacket in rtpPackets)
                {
                    SendPacket packet = new SendPacket(m_Sock, rtpPacket);

                    BeginSend(packet, false);
                }
            }
            catch (Exception e)
            {
                LogManager.OutputDebugString("[EXCEPTION] RtspSession.OnMedia : " + e.Message);
            }
            return 0;
        }

        int SendEx(SendPacket packet)
        {
            return 0;
        }

        /// <summary>
        /// Maps the MPEG-4 audio sampling-frequency index (0-12) to Hz; any other index gives 0.
        /// </summary>
        int Get_AAC_SampleFrequency(AudioFrame frame)
        {
            switch(frame.m_nSampling)
            {
                case 0:
                    return 96000;
                case 1:
                    return 88200;
                case 2:
                    return 64000;
                case 3:
                    return 48000;
                case 4:
                    return 44100;
                case 5:
                    return 32000;
                case 6:
                    return 24000;
                case 7:
                    return 22050;
                case 8:
                    return 16000;
                case 9:
                    return 12000;
                case 10:
                    return 11025;
                case 11:
                    return 8000;
                case 12:
                    return 7350;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns the cached result once authorized. Otherwise it sends the method, URI, username
        /// and Digest response together with this session's nonce and realm in a CHECK_AUTHORITY
        /// request; a callback result of 0 grants authority for the rest of the session.
        /// </summary>
        bool GetAuthority(RtspRequest rtspRequest)
        {
            if (m_bGetAuthority)
                return m_bGetAuthority;

            RequestObj ReqPassObj = new RequestObj(REQ_TYPE.CHECK_AUTHORITY);
            ReqPassObj.m_nSeqID = CommUtil.GetNextSeqID();

            RtspAuthority rtspAuth = new RtspAuthority();
            rtspAuth.command = rtspRequest.m_sCommand;
            rtspAuth.nonce = nonce;
            rtspAuth.uri = rtspRequest.uri;
            rtspAuth.realm = realm;
            rtspAuth.username = rtspRequest.username;
            rtspAuth.response = rtspRequest.response;

            ReqPassObj.m_lstData.Add(rtspAuth);

            int result = D_Request(ref ReqPassObj);
            if (result == 0)
                m_bGetAuthority = true;
            else
                m_bGetAuthority = false;

            return m_bGetAuthority;
        }

        /// <summary>
        /// Returns the callback's result for the camera and profile; OnReceived treats any non-zero
        /// value as an unknown URL.
        /// </summary>
        int isValidUrl(RtspRequest rtspRequest)
        {
            RequestObj ReqPassObj = new RequestObj(REQ_TYPE.NOTIFY_IS_VALID_URL);

            RtspInfo rtspInfo = new RtspInfo();
            rtspInfo.cameraUuid = rtspRequest.cameraUID;
            rtspInfo.videoUID = rtspRequest.profile;

            ReqPassObj.m_lstData.Add(rtspInfo);

            return D_Request(ref ReqPassObj);
        }

        /// <summary>
        /// Bits 0-7 of m_nSpeedCap allow forward speeds 1, 2, ..., 128, and bits 8-15 allow reverse
        /// speeds -1 ... -128. An exact match is kept. Otherwise the first allowed speed with
        /// reqSpeed / cap == 1 in integer division is used, so 6 with caps {1, 2, 4} becomes 4. A
        /// request with no such cap, including 0, becomes 1. Returns false, leaving the requested
        /// speed, when the camera or playback entity is not known yet.
        /// </summary>
        bool TryGetSupportSpeed(int reqSpeed, out int supportSpeed)
        {
            supportSpeed = reqSpeed;

            if (cameraObj != null && playbackVideoEntity != null)
            {
                bool bForwardDir = reqSpeed >= 0;

                List<int> speedCapList = new List<int>();

                if (bForwardDir)
                {
                    for (int i = 1; i <= 128; i <<= 1)
                    {
                        if (((int)playbackVideoEntity.m_nSpeedCap & i) == i)
                        {
                            speedCapList.Add(i);
                        }
                    }
                }
                else
                {
                    for (int i = 256; i <= (128 * 256); i <<= 1)
                    {
                        if (((int)playbackVideoEntity.m_nSpeedCap & i) == i)
                        {
                            // Reverse bits are shifted down by 8 and negated: bit 512 gives -2.
                            speedCapList.Add((i >> 8) * -1);
                        }
                    }
                }

                bool bContainedSpeedCap = false;
                foreach (int speedCap in speedCapList)
                {
                    if (reqSpeed == speedCap)
                    {
                        bContainedSpeedCap = true;
                        break;
                    }
                }

                if (!bContainedSpeedCap)
                {
                    // 2배속씩 이동이므로, 속도가 범위를 넘어간 경우 2배속 또는 사용 가능한 속도로만 전환
                    foreach (int speedCap in speedCapList)
                    {
                        if (reqSpeed / speedCap == 1)
                        {
                            supportSpeed = speedCap;
                            LogManager.OutputDebugString(string.Format("[ERROR] Not Support Speed Value, Recommend Support Value [{0} -> {1}]", reqSpeed, supportSpeed));
                            bContainedSpeedCap = true;
                            break;
                        }
                    }

                    // 아무 것도 없는 경우 이동하지 않음.
                    if (!bContainedSpeedCap)
                    {
                        supportSpeed = 1;
                        LogManager.OutputDebugString(string.Format("[ERROR] Not Support Speed Range, Recommend Support Value [{0} -> {1}]", reqSpeed, supportSpeed));
                    }
                }

                return true;
            }
            else
            {
                LogManager.OutputDebugString(string.Format("[ERROR] Camera[null? => {0}] or playbackEntity[null? => {1}] is null", cameraObj == null, playbackVideoEntity == null));
                return false;
            }
        }

        /// <summary>
        /// Compares a control PLAY with the stored rtspReq. A changed (normalized) scale sends
        /// VIDEO_SPEED and updates rtspReq.scale and nSpeed. A start time differing in hour, minute
        /// or second sends a VIDEO_HANDLE_TIME seek and stores the new start and end; date fields
        /// are not compared.
        /// </summary>
        public void Req_MediaControl(RtspRequest rtspRequest)
        {
           RequestObj ReqObj = new RequestObj(REQ_TYPE.MEDIA_PASS);
           RequestObj ReqObj2 = new RequestObj(REQ_TYPE.MEDIA_PASS);
            ReqObj.m_nSeqID = CommUtil.GetNextSeqID();

            MediaCtrl medCtrl = new MediaCtrl();
            medCtrl.m_nMediaID = nMediaID;
            medCtrl.Uuid = rtspRequest.cameraUID;
            medCtrl.m_nProfile = rtspRequest.profile;

            int nSupportSpeed = 0;
            if (TryGetSupportSpeed(rtspRequest.scale, out nSupportSpeed))
            {
                rtspRequest.scale = nSupportSpeed;
            }

            if (rtspReq.scale != rtspRequest.scale)
            {
                medCtrl.m_nControl = MEDIA_CONTROL.VIDEO_SPEED;
                medCtrl.m_nSpeed = rtspRequest.scale;

                rtspReq.scale = rtspRequest.scale;
                ReqObj.m_nSessID = m_nSessID;
                ReqObj.m_lstData.Add(medCtrl);
                if (D_Request != null)
                    D_Request(ref ReqObj);

                nSpeed = rtspRequest.scale;
            }

            if (rtspReq.m_tStartTime.wHour != rtspRequest.m_tStartTime.wHour ||
                rtspReq.m_tStartTime.wMinute != rtspRequest.m_tStartTime.wMinute ||
                rtspReq.m_tStartTime.wSecond != rtspRequest.m_tStartTime.wSecond)
            {
                // The seek request reuses the same MediaCtrl instance that the speed request
                // carried; its control code is overwritten only after the speed request has been
                // dispatched.
                medCtrl.m_nControl = MEDIA_CONTROL.VIDEO_HANDLE_TIME;
                medCtrl.m_tStart = rtspRequest.m_tStartTime;

                rtspReq.m_tStartTime = rtspRequest.m_tStartTime;
                rtspReq.m_tEndTime = rtspRequest.m_tEndTime;

                ReqObj2.m_nSessID = m_nSessID;
                ReqObj2.m_lstData.Add(medCtrl);
                if (D_Request != null)
                    D_Request(ref ReqObj2);
            }
        }

        /// <summary>
        /// After a playback stream opens, this requests normal speed from the start of the first
        /// time range; the list must not be empty, and Req_MediaOpen adds one entry for playback.
        /// </summary>
        public void Req_MediaStart(MediaReq medReq)
        {
            RequestObj ReqObj = new RequestObj(REQ_TYPE.MEDIA_PASS);
            ReqObj.m_nSeqID = CommUtil.GetNextSeqID();

            MediaCtrl medCtrl = new MediaCtrl();
            medCtrl.m_nMediaID = medReq.m_nMediaID;
            medCtrl.Uuid = medReq.Uuid;
            medCtrl.ParentUuid = medReq.ParentUuid;
            medCtrl.m_nProfile = medReq.m_nProfile;
            medCtrl.m_nTrackID = medReq.m_nTrackID;
            medCtrl.m_tStart = medReq.m_lstTime[0].m_tStart;
            medCtrl.m_nControl = MEDIA_CONTROL.VIDEO_SPEED;
            medCtrl.m_nSpeed = 1;

            ReqObj.m_nSessID = m_nSessID;
            ReqObj.m_lstData.Add(medCtrl);
            if (D_Request != null)
                D_Request(ref ReqObj);
        }

        /// <summary>
        /// Starts audio listening with the stream's identifiers; an empty time list sends a default
        /// SYSTEM_TIME as the start.
        /// </summary>
        public void Req_ListenStart(MediaReq medReq)
        {
            RequestObj ReqObj = new RequestObj(REQ_TYPE.MEDIA_PASS);
            ReqObj.m_nSeqID = CommUtil.GetNextSeqID();

            MediaCtrl medCtrl = new MediaCtrl();
            medCtrl.m_nMediaID = medReq.m_nMediaID;
            medCtrl.Uuid = medReq.Uuid;
            medCtrl.ParentUuid = medReq.ParentUuid;
            medCtrl.m_nProfile = medReq.m_nProfile;
            medCtrl.m_nTrackID = medReq.m_nTrackID;
            if (medReq.m_lstTime.Count > 0)
                medCtrl.m_tStart = medReq.m_lstTime[0].m_tStart;
            else
                medCtrl.m_tStart = new SYSTEM_TIME();
            medCtrl.m_nControl = MEDIA_CONTROL.LISTEN_START;
            medCtrl.m_nSpeed = 1;

            ReqObj.m_nSessID = m_nSessID;
            ReqObj.m_lstData.Add(medCtrl);
            if (D_Request != null)
                D_Request(ref ReqObj);
        }

        /// <summary>
        /// Uses the ids cached by OnResponse, and dereferences cameraObj, so callers must check it
        /// first, as Req_MediaClose does.
        /// </summary>
        public void Req_ListenStop()
        {
            RequestObj ReqObj = new RequestObj(REQ_TYPE.MEDIA_PASS);
            ReqObj.m_nSeqID = CommUtil.GetNextSeqID();

            MediaCtrl medCtrl = new MediaCtrl();
            medCtrl.m_nMediaID = nMediaID;
            medCtrl.Uuid = CamUuid;
            medCtrl.ParentUuid = cameraObj.ParentUuid;
            medCtrl.m_nProfile = nVideoUID;
            medCtrl.m_nTrackID = nTrackID;
            medCtrl.m_nControl = MEDIA_CONTROL.LISTEN_STOP;
            medCtrl.m_nSpeed = 1;

            ReqObj.m_nSessID = m_nSessID;
            ReqObj.m_lstData.Add(medCtrl);

            if (D_Request != null)
                D_Request(ref ReqObj);
        }

        /// <summary>
        /// Asks for a new stream (media id 0) for the camera and profile stored at DESCRIBE. The
        /// protocol follows the latest SETUP; the transcoder profile is taken from the request only
        /// in playback. The reply comes back through OnResponse.
        /// </summary>
        public void Req_MediaOpen(RtspRequest rtspRequest)
        {
            RequestObj ReqObj = new RequestObj(REQ_TYPE.MEDIA_OPEN);
            ReqObj.m_nSeqID = CommUtil.GetNextSeqID();

            MediaReq medReq = new MediaReq();
            medReq.Uuid = CamUuid;
            medReq.m_nProfile = nVideoUID;
            medReq.m_nMediaID = 0;
            if (bPlayback)
            {
                medReq.m_nTranscoderProfile = rtspRequest.transcoderProfile;
            }
            else
            {
                medReq.m_nTranscoderProfile = TRANSCODER_PROFILE_TYPE.NONE;
            }
            medReq.m_nStreamType = m_nStreamType;
            medReq.m_nTrackID = rtspRequest.trackID;
            medReq.m_bPause = false;

            this.m_bLimitNonKeyFrame = rtspRequest.m_bLimitNonKeyFrame;

            if (m_bRTPOnTcp)
            {
                medReq.m_nPtclType = MEDIA_PROTOCOL_TYPE.TCP;
            }
            else if (m_bMulticast)
            {
                medReq.m_nPtclType = MEDIA_PROTOCOL_TYPE.PTC_RTPMULTICAST;
                medReq.m_nMulticastPort = (ushort)m_nClientVideoRtpPort;
            }
            else
            {
                // For unicast UDP a dedicated RtpUdpSession sends to the client's address and
                // SETUP ports, and its delegate replaces OnMedia as the frame sink for this
                // stream.
                medReq.m_nPtclType = MEDIA_PROTOCOL_TYPE.UDP;

                m_RtpUdpSession = new RtpUdpSession(((IPEndPoint)m_Sock.RemoteEndPoint).Address.ToString(),
                                                     m_nRtpPort,
                                                         m_nClientVideoRtpPort,
                                                             m_nClientAudioRtpPort
                                                     );
                medReq.D_OnMedia = m_RtpUdpSession.GetDeleOnMedia();
                m_RtpUdpSession.SetAudioEnable(!audioOff);
                m_RtpUdpSession.SetLimitNonKeyFrame(m_bLimitNonKeyFrame);
            }

            // Playback sends one time entry whose start and end are both the requested start time,
            // and copies start, end and scale into rtspReq for later control comparisons.
            if (bPlayback)
            {
                MediaReq.TimeInfo timeInfo = new MediaReq.TimeInfo();
                timeInfo.m_tStart = rtspRequest.m_tStartTime;
                timeInfo.m_tEnd = rtspRequest.m_tStartTime;
                medReq.m_lstTime.Add(timeInfo);

                rtspReq.m_tStartTime = rtspRequest.m_tStartTime;
                rtspReq.m_tEndTime = rtspRequest.m_tEndTime;
                rtspReq.scale = rtspRequest.scale;
                
            }

            ReqObj.m_nSessID = m_nSessID;
            ReqObj.m_lstData.Add(medReq);
            if (D_Request != null)
                D_Request(ref ReqObj);
        }

        /// <summary>
        /// Stops listening when the camera has the LISTEN capability, closes any UDP session, and
        /// sends MEDIA_CLOSE for the current media id, which is still 0 if no stream was opened.
        /// </summary>
        public void Req_MediaClose()
        {
            if (cameraObj != null && (cameraObj.Capability & ENTITY_CAPABILITY.LISTEN) == ENTITY_CAPABILITY.LISTEN)
            {
                Req_ListenStop();
            }

            RequestObj ReqObj = new RequestObj(REQ_TYPE.MEDIA_CLOSE);
            ReqObj.m_nSeqID = CommUtil.GetNextSeqID();

            MediaReq medReq = new MediaReq();
            medReq.Uuid = CamUuid;
            medReq.m_nProfile = nVideoUID;
            medReq.m_nMediaID = nMediaID;
            medReq.m_nStreamType = m_nStreamType;
            medReq.m_nTrackID = -1;
            medReq.m_bPause = false;
            medReq.m_nPtclType = MEDIA_PROTOCOL_TYPE.TCP;

            ReqObj.m_nSessID = m_nSessID;
            ReqObj.m_lstData.Add(medReq);

            if (m_RtpUdpSession != null)
                m_RtpUdpSession.Close();

            if (D_Request != null)
                D_Request(ref ReqObj);
        }

        /// <summary>
        /// Stores the request so OnResponse can send the deferred DESCRIBE, and forwards every
        /// non-empty extra password from the request.
        /// </summary>
        public void Req_SearchAuthority(RtspRequest rtspRequest)
        {
            rtspReq = rtspRequest;
            RequestObj ReqObj = new RequestObj(REQ_TYPE.MANAGE, SUB_REQ_TYPE.SEARCH_PASSWORD);
            ReqObj.m_nSeqID = CommUtil.GetNextSeqID();

            SearchAuthority serAuth = new SearchAuthority();
            serAuth.Uuid = CamUuid;

            foreach (string strPW in rtspRequest.arrStrMultiPw)
            {
                if (!string.IsNullOrEmpty(strPW))
                    serAuth.m_MultiPasswordInfo.AdditionalPasswordList.Add(strPW);
            }

            ReqObj.m_nSessID = m_nSessID;
            ReqObj.m_lstData.Add(serAuth);
            if (D_Request != null)
                D_Request(ref ReqObj);
        }

        /// <summary>
        /// Clears the authority flag, so the next request must authenticate again, and returns the
        /// password access for the camera.
        /// </summary>
        public void Req_ReleaseAuthority()
        {
            m_bGetAuthority = false;
            RequestObj ReqObj = new RequestObj(REQ_TYPE.MANAGE, SUB_REQ_TYPE.RELEASE_PASSWORD);
            ReqObj.m_nSeqID = CommUtil.GetNextSeqID();

            SearchAuthority serAuth = new SearchAuthority();
            serAuth.Uuid = CamUuid;

            ReqObj.m_nSessID = m_nSessID;
            ReqObj.m_lstData.Add(serAuth);
            if (D_Request != null)
                D_Request(ref ReqObj);
        }

        /// <summary>
        /// Maps a CODEC_TYPE to the integer type the native library takes; codecs without an entry
        /// give 0.
        /// </summary>
        public int AudioCodecConv(CODEC_TYPE nCodecType)
        {
            int nDecType;
            switch (nCodecType)
            {
                case CODEC_TYPE.CODEC_ADPCM_8K:
                case CODEC_TYPE.CODEC_ADPCM:
                    nDecType = 0x1000; break;
                case CODEC_TYPE.CODEC_MP3:
                    nDecType = 0x100D; break;
                case CODEC_TYPE.CODEC_AAC:
                    nDecType = 0x1006; break;
                case CODEC_TYPE.CODEC_AMR:
                    nDecType = 0x100A; break;
                case CODEC_TYPE.CODEC_G726:
                    nDecType = 0x1005; break;
                case CODEC_TYPE.CODEC_G726_40K:
                    nDecType = 0x1008; break;
                case CODEC_TYPE.CODEC_G726_32K:
                    nDecType = 0x1007; break;
                case CODEC_TYPE.CODEC_G726_24K:
                    nDecType = 0x1006; break;
                case CODEC_TYPE.CODEC_G726_16K:
                    nDecType = 0x1004; break;
                case CODEC_TYPE.CODEC_G729:
                    nDecType = 0x1009; break;
                case CODEC_TYPE.CODEC_G722:
                    nDecType = 0x1001; break;
                case CODEC_TYPE.CODEC_PCM:
                    nDecType = 0x1002; break;
                case CODEC_TYPE.CODEC_G711U:
                    nDecType = 0x1003; break;
                default:
                    nDecType = 0; break;
            }
            return nDecType;
        }

        /// <summary>
        /// Filled in by OnResponse from a MEDIA_OPEN result and read by later control, listen and
        /// close requests.
        /// </summary>
        BaseChannel cameraObj = null;
        BaseComponent deviceObj = null;

        LiveVideoEntity liveVideoEntity = null;
        PlaybackVideoEntity playbackVideoEntity = null;

        uint nAgentMID;
        Guid CamUuid;
        uint nVideoUID;
        uint nMediaID;
        int nTrackID;
        bool bPlayback;
        /// <summary>
        /// The last DESCRIBE or PLAY request; asynchronous replies are written into it, and control
        /// PLAYs are compared against it.
        /// </summary>
        RtspRequest rtspReq;

        /// <summary>
        /// Handles results from the manager. For MEDIA_OPEN success, m_nParam 0 or 255 sends a
        /// plain 200 PLAY reply, 1 sends 200 with code 720 in Additional-Info, and any other value
        /// sends no reply; playback then starts at normal speed. Failure sends 701 and closes the
        /// session. Ids and objects are cached in both cases.
        /// </summary>
        public int OnResponse(RequestObj ResObj)
        {
            switch (ResObj.m_nCommand)
            {
                case REQ_TYPE.MEDIA_OPEN:
                    MediaReq medReq = (MediaReq)ResObj.m_lstData[0];

                    if (ResObj.m_nResCode == RES_CODE.SUCCESS)
                    {
                        if (ResObj.m_nParam == 0 || ResObj.m_nParam == 255)
                        {
                            this.ReplyPlay(rtspReq, 200, "OK");
                        }
                        else if (ResObj.m_nParam == 1)
                        {
                            this.ReplyPlay(rtspReq, 720, "Exceeded-Transcoding-Usage");
                        }
                        
                        if (medReq.m_nStreamType == STREAM_TYPE.PLAYBACK)
                        {
                            Req_MediaStart(medReq);
                        }
                    }
                    else
                    {
                        this.ReplyError(rtspReq, 701, "Restricted Access");
                        this.Close();
                    }

                    nAgentMID = medReq.m_nAgentMID;
                    nMediaID = medReq.m_nMediaID;
                    nTrackID = medReq.m_nTrackID;

                    // Each returned data item is sorted by its DataType into the device, channel,
                    // live-video or playback-video field; later items of the same kind overwrite
                    // earlier ones.
                    foreach (BaseObj unit in ResObj.m_lstData)
                    {
                        if (unit.DataType == DATA_TYPE.COMP_INFO)
                        {
                            deviceObj = (BaseComponent)unit;
                        }
                        else if (unit.DataType == DATA_TYPE.CH_INFO)
                        {
                            cameraObj = (BaseChannel)unit;
                        }
                        else if(unit.DataType == DATA_TYPE.ENTITY)
                        {
                            BaseEntity entity = (BaseEntity)unit;

                            if(entity.Type == ENTITY_TYPE.LIVEVIDEO)
                            {
                                liveVideoEntity = (LiveVideoEntity)entity;
                            }
                            else if (entity.Type == ENTITY_TYPE.PLAYBACKVIDEO)
                            {
                                playbackVideoEntity = (PlaybackVideoEntity)entity;
                            }
                        }
                    }

                    // Unicast UDP with record-time playback also passes the device time zone and
                    // end time to the UDP session, which Req_MediaOpen created for this transport.
                    if (!m_bRTPOnTcp && !m_bMulticast && m_bSendRectime && deviceObj != null)
                    {
                        m_RtpUdpSession.SetPlaybackInfo(deviceObj.m_TimeZone, rtspReq.m_tEndTime);
                    }

                    if (cameraObj != null && (cameraObj.Capability & ENTITY_CAPABILITY.LISTEN) == ENTITY_CAPABILITY.LISTEN)
                    {
                        Req_ListenStart(medReq);
                    }
                    else
                    {
                        LogManager.OutputDebugString(LOG_TYPE.DETAIL_LOG, this, string.Format("[ERROR] OnResponse : CMD({0}/{1}) Seq({2}) SessID({3}) - CameraObj null?({4}) Contain Listen Cap({5})", ResObj.m_nCommand, ResObj.m_nSubCommand, ResObj.m_nSeqID, ResObj.m_nSessID, cameraObj == null, cameraObj != null && (cameraObj.Capability & ENTITY_CAPABILITY.LISTEN) == ENTITY_CAPABILITY.LISTEN));
                    }
                    break;
                // Result of the password search from Req_SearchAuthority. Failure sends 730 when
                // another password is needed and 701 otherwise. Success sends the DESCRIBE with no
                // camera or profile, so the SDP lists all three video sections and audio.
                case REQ_TYPE.MANAGE:

                    if (ResObj.m_nResCode != RES_CODE.SUCCESS)
                    {
                        if(ResObj.m_nResCode == RES_CODE.NEED_ADDITIONAL_PW)
                        {
                            this.ReplyError(rtspReq, 730, "Additional Password Required");
                        }
                        else
                        {
                            this.ReplyError(rtspReq, 701, "Restricted Access");
                        }
                    }
                    else    // 영상은 없지만, DESCRIBE 응답 보내줌
                    {
                        this.ReplyDescribe(rtspReq, null, null);
                    }
                    break;
            }
            return 0;
        }

        public int SendPacket(byte[] btPacket)
        {
            return 0;
        }

        /// <summary>
        /// Exposes the stream type, which also decides whether disconnect releases password
        /// authority.
        /// </summary>
        public STREAM_TYPE nSessType
        {
            get
            {
                return m_nStreamType;
            }
            set
            {
                m_nStreamType = value;
            }
        }

        /// <summary>
        /// Creates the delegate to OnMedia once and returns the same instance afterwards.
        /// </summary>
        public DeleOnMedia GetDeleOnMedia()
        {
            if (D_OnMedia == null)
                D_OnMedia = this.OnMedia;
            return D_OnMedia;
        }

        /// <summary>
        /// Returns the UDP session's delegate once that session exists; before that it returns
        /// whatever D_OnMedia holds, which may be null or the OnMedia delegate.
        /// </summary>
        public DeleOnMedia GetDeleUdpOnMedia()
        {
            if (m_RtpUdpSession != null)
                D_OnMedia = m_RtpUdpSession.GetDeleOnMedia();
            return D_OnMedia;
        }
    }
}
