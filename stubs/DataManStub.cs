// Stand-in for the gateway's DATA manager (its data center and the cameras and recorders it commands).
// It answers from a plain data file (gateway.data) and streams real frames from the sample files in media/.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CommonLib;
using CommonLib.Channels.Entities;
using CommonLib.Control;
using CommonLib.IManager;
using DataCenterLib;
using DllRtspServerMan;

namespace GatewayHost
{
    public class ProfileData
    {
        public VideoProfileInfo m_Info = new VideoProfileInfo();
        public int m_nWidth;
        public int m_nHeight;
        public string m_strFile;
    }

    public class CameraData
    {
        public CameraEx m_Camera;
        public BaseComponent m_Device;
        public Dictionary<uint, ProfileData> m_dicProfile = new Dictionary<uint, ProfileData>();
        public string m_strAudioFile;
        public uint m_nSpeedCap;
        public string m_strPassword;
    }

    public class DataManStub : BaseMan
    {
        class Media
        {
            public MediaReq m_Req;
            public UInt32 m_nSessID;
            public CameraData m_Cam;
            public volatile bool m_bStop;
            public volatile bool m_bAudio;
            public volatile int m_nSpeed = 1;
            public DateTime m_tRecTime;
        }

        class DataInputSink : IManInputSink
        {
            public DataInputSink(BaseMan baseMan, MAN_TYPE nDestManType)
            {
                m_nManType = MAN_TYPE.DATA;
                m_nDestManType = nDestManType;
                m_BaseMan = baseMan;
            }

            public override int Request(ref RequestObj ReqObj)
            {
                return m_BaseMan.Request(ref ReqObj);
            }
        }

        public Dictionary<string, string> m_dicUser = new Dictionary<string, string>();
        public Dictionary<Guid, CameraData> m_dicCamera = new Dictionary<Guid, CameraData>();
        public List<RequestObj> m_lstRequest = new List<RequestObj>();
        Dictionary<uint, Media> m_dicMedia = new Dictionary<uint, Media>();
        string m_strMediaPath;
        int m_nLastMediaID = 0;

        // lines: "user NAME PASSWORD", "camera GUID AUDIO_FILE|- LISTEN|- SPEED_CAP PASSWORD|-",
        // "profile GUID NUMBER CODEC FRAME_RATE_CAP WIDTH HEIGHT FILE"
        public DataManStub(string strDataFile)
        {
            m_nManType = MAN_TYPE.DATA;
            m_strMediaPath = Path.Combine(Path.GetDirectoryName(strDataFile), "media");
            foreach (string strLine in File.ReadAllLines(strDataFile))
            {
                string[] f = strLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 3 && f[0] == "user")
                    m_dicUser[f[1]] = f[2];
                else if (f.Length == 6 && f[0] == "camera")
                {
                    CameraData _Cam = new CameraData();
                    _Cam.m_Device = new BaseComponent(Guid.NewGuid());
                    _Cam.m_Camera = new CameraEx(Guid.Parse(f[1]), _Cam.m_Device.Uuid);
                    _Cam.m_strAudioFile = f[2] == "-" ? null : f[2];
                    _Cam.m_Camera.m_bAudioOn = _Cam.m_strAudioFile != null;
                    _Cam.m_Camera.Capability = f[3] == "LISTEN" ? ENTITY_CAPABILITY.LISTEN : ENTITY_CAPABILITY.NONE;
                    _Cam.m_nSpeedCap = Convert.ToUInt32(f[4], 16);
                    _Cam.m_strPassword = f[5] == "-" ? null : f[5];
                    m_dicCamera[_Cam.m_Camera.Uuid] = _Cam;
                }
                else if (f.Length == 8 && f[0] == "profile")
                {
                    ProfileData _Profile = new ProfileData();
                    _Profile.m_Info.m_nVideoCodec = (CODEC_TYPE)Enum.Parse(typeof(CODEC_TYPE), f[3]);
                    _Profile.m_Info.m_nFrameRateCap = uint.Parse(f[4]);
                    _Profile.m_nWidth = int.Parse(f[5]);
                    _Profile.m_nHeight = int.Parse(f[6]);
                    _Profile.m_strFile = f[7];
                    CameraData _Cam = m_dicCamera[Guid.Parse(f[1])];
                    _Cam.m_dicProfile[uint.Parse(f[2])] = _Profile;
                    _Cam.m_Camera.m_dicVideoProfile[uint.Parse(f[2])] = _Profile.m_Info;
                }
            }
        }

        public override int AcceptInput(IManInput Input)
        {
            IManInputSink _InputSink = new DataInputSink(this, Input.ManType);
            AddInputSink(_InputSink);
            return _InputSink.AcceptInput(Input);
        }

        public override int Request(ref RequestObj ReqObj)
        {
            object _Data = ReqObj.m_lstData.Count > 0 ? ReqObj.m_lstData[0] : null;
            lock (m_lstRequest)
                m_lstRequest.Add(ReqObj);
            CameraData _Cam;
            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.SEARCH:
                    if (!m_dicCamera.TryGetValue(((BaseUnit)_Data).Uuid, out _Cam))
                        return (int)RES_CODE.ERR_NOTCONNECT;
                    ReqObj.m_lstData[0] = _Cam.m_Camera;
                    return 0;
                case REQ_TYPE.NOTIFY_IS_VALID_URL:
                    RtspInfo _Info = (RtspInfo)_Data;
                    return m_dicCamera.TryGetValue(_Info.cameraUuid, out _Cam) && _Cam.m_dicProfile.ContainsKey(_Info.videoUID) ? 0 : (int)RES_CODE.ERR_NOTCONNECT;
                case REQ_TYPE.CHECK_AUTHORITY:
                    return CheckDigest((RtspAuthority)_Data) ? 0 : (int)RES_CODE.ERR_NOTCONNECT;
                case REQ_TYPE.MANAGE:
                    if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.SEARCH_PASSWORD)
                    {
                        SearchAuthority _Auth = (SearchAuthority)_Data;
                        if (!m_dicCamera.TryGetValue(_Auth.Uuid, out _Cam))
                            ReqObj.m_nResCode = RES_CODE.ERR_NOTCONNECT;
                        else if (_Cam.m_strPassword != null && !_Auth.m_MultiPasswordInfo.AdditionalPasswordList.Contains(_Cam.m_strPassword))
                            ReqObj.m_nResCode = RES_CODE.NEED_ADDITIONAL_PW;
                        return Answer(ReqObj);
                    }
                    return 0;
                case REQ_TYPE.MEDIA_OPEN:
                    return MediaOpen(ReqObj, (MediaReq)_Data);
                case REQ_TYPE.MEDIA_PASS:
                    MediaPass((MediaCtrl)_Data);
                    return 0;
                case REQ_TYPE.MEDIA_CLOSE:
                    lock (m_dicMedia)
                    {
                        Media _Media;
                        if (m_dicMedia.Remove(((MediaReq)_Data).m_nMediaID, out _Media))
                            _Media.m_bStop = true;
                    }
                    return 0;
            }
            return 0;
        }

        // HTTP digest: MD5(MD5(user:realm:password):nonce:MD5(method:uri))
        bool CheckDigest(RtspAuthority Auth)
        {
            string _strPassword;
            if (Auth.username == null || !m_dicUser.TryGetValue(Auth.username, out _strPassword))
                return false;
            string _strHA1 = Md5(Auth.username + ":" + Auth.realm + ":" + _strPassword);
            string _strHA2 = Md5(Auth.command + ":" + Auth.uri);
            return string.Equals(Md5(_strHA1 + ":" + Auth.nonce + ":" + _strHA2), Auth.response, StringComparison.OrdinalIgnoreCase);
        }

        static string Md5(string strValue)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(strValue))).ToLowerInvariant();
        }

        // answers the manager on top of the requestor stack
        int Answer(RequestObj ResObj)
        {
            IManInputSink _Sink = GetInputSink(ResObj.PeekLastManType());
            return _Sink == null ? (int)RES_CODE.ERR_MANNOTINPUT : _Sink.OnResponse(ResObj);
        }

        int MediaOpen(RequestObj ReqObj, MediaReq Req)
        {
            CameraData _Cam;
            if (!m_dicCamera.TryGetValue(Req.Uuid, out _Cam) || !_Cam.m_dicProfile.ContainsKey(Req.m_nProfile))
            {
                ReqObj.m_nResCode = RES_CODE.ERR_NOTCONNECT;
                return Answer(ReqObj);
            }

            Media _Media = new Media();
            _Media.m_Req = Req;
            _Media.m_nSessID = ReqObj.m_nSessID;
            _Media.m_Cam = _Cam;
            _Media.m_bAudio = _Cam.m_Camera.m_bAudioOn && (_Cam.m_Camera.Capability & ENTITY_CAPABILITY.LISTEN) == 0;
            _Media.m_tRecTime = Req.m_lstTime.Count > 0 ? Req.m_lstTime[0].m_tStart.ToDateTime() : DateTime.Now;
            Req.m_nMediaID = (uint)Interlocked.Increment(ref m_nLastMediaID);
            Req.ParentUuid = _Cam.m_Device.Uuid;
            lock (m_dicMedia)
                m_dicMedia[Req.m_nMediaID] = _Media;

            ReqObj.m_nResCode = RES_CODE.SUCCESS;
            ReqObj.m_nParam = Req.m_nTranscoderProfile == TRANSCODER_PROFILE_TYPE.NONE ? 0 : 1;
            ReqObj.m_lstData.Add(_Cam.m_Device);
            ReqObj.m_lstData.Add(_Cam.m_Camera);
            if (Req.m_nStreamType == STREAM_TYPE.PLAYBACK)
                ReqObj.m_lstData.Add(new PlaybackVideoEntity(Guid.NewGuid(), Req.Uuid) { m_nSpeedCap = _Cam.m_nSpeedCap });
            else
                ReqObj.m_lstData.Add(new LiveVideoEntity(Guid.NewGuid(), Req.Uuid));
            Answer(ReqObj);

            new Thread(() => Feed(_Media)) { IsBackground = true }.Start();
            return 0;
        }

        void MediaPass(MediaCtrl Ctrl)
        {
            Media _Media;
            lock (m_dicMedia)
                if (!m_dicMedia.TryGetValue(Ctrl.m_nMediaID, out _Media))
                    return;
            lock (_Media)
            {
                if (Ctrl.m_nControl == MEDIA_CONTROL.LISTEN_START || Ctrl.m_nControl == MEDIA_CONTROL.LISTEN_STOP)
                    _Media.m_bAudio = _Media.m_Cam.m_Camera.m_bAudioOn && Ctrl.m_nControl == MEDIA_CONTROL.LISTEN_START;
                else if (Ctrl.m_nControl == MEDIA_CONTROL.VIDEO_SPEED && Ctrl.m_nSpeed != 0)
                    _Media.m_nSpeed = Ctrl.m_nSpeed;
                else if (Ctrl.m_nControl == MEDIA_CONTROL.VIDEO_HANDLE_TIME)
                    _Media.m_tRecTime = Ctrl.m_tStart.ToDateTime();
            }
        }

        // sends the profile's frames at its frame rate, and 20 ms audio frames while audio is on, until the media is closed
        void Feed(Media _Media)
        {
            ProfileData _Profile = _Media.m_Cam.m_dicProfile[_Media.m_Req.m_nProfile];
            List<VideoFrame> _lstVideo = MediaFile.LoadVideo(Path.Combine(m_strMediaPath, _Profile.m_strFile), _Profile.m_Info.m_nVideoCodec);
            List<AudioFrame> _lstAudio = _Media.m_Cam.m_strAudioFile == null ? new List<AudioFrame>() : MediaFile.LoadAudio(Path.Combine(m_strMediaPath, _Media.m_Cam.m_strAudioFile));
            double _dInterval = 1000000.0 / _Profile.m_Info.m_nFrameRateCap;
            double _dNextVideo = 0, _dNextAudio = 0;
            Stopwatch _Watch = Stopwatch.StartNew();

            for (int v = 0, a = 0; !_Media.m_bStop; Thread.Sleep(5))
            {
                double _dNow = _Watch.Elapsed.TotalMilliseconds;
                for (; _dNextVideo <= _dNow && !_Media.m_bStop; v++)
                {
                    VideoFrame _Src = _lstVideo[v % _lstVideo.Count];
                    VideoFrame _Frame = new VideoFrame { m_nCodecType = _Src.m_nCodecType, m_nFrameType = _Src.m_nFrameType, m_btFrame = _Src.m_btFrame, m_nWidth = _Profile.m_nWidth, m_nHeight = _Profile.m_nHeight, m_nTimeStamp = (uint)_dNextVideo };
                    lock (_Media)
                    {
                        _Frame.m_tRecTime = new SYSTEM_TIME(_Media.m_tRecTime);
                        _Media.m_tRecTime = _Media.m_tRecTime.AddMilliseconds(_dInterval * Math.Sign(_Media.m_nSpeed));
                        _dNextVideo += _dInterval / Math.Abs(_Media.m_nSpeed);
                    }
                    Send(_Media, _Frame);
                }
                for (; _dNextAudio <= _dNow && _lstAudio.Count > 0; a++, _dNextAudio += 20)
                {
                    if (!_Media.m_bAudio)
                        continue;
                    AudioFrame _Src = _lstAudio[a % _lstAudio.Count];
                    Send(_Media, new AudioFrame { m_nCodecType = _Src.m_nCodecType, m_btFrame = _Src.m_btFrame, m_nTimeStamp = (uint)_dNextAudio, m_tRecTime = new SYSTEM_TIME(_Media.m_tRecTime) });
                }
            }
        }

        void Send(Media _Media, BaseFrame Frame)
        {
            MediaObj _MedObj = new MediaObj { m_nSessID = _Media.m_nSessID, m_nMediaID = _Media.m_Req.m_nMediaID, m_nStreamType = _Media.m_Req.m_nStreamType, m_nMulticastPort = _Media.m_Req.m_nMulticastPort };
            _MedObj.m_lstFrame.Add(Frame);
            if (_Media.m_Req.D_OnMedia != null)
                _Media.m_Req.D_OnMedia(_MedObj);
        }
    }

    public static class MediaFile
    {
        // Annex-B access units (parameter sets kept with the following slice) or one JPEG a frame
        public static List<VideoFrame> LoadVideo(string strFile, CODEC_TYPE nCodec)
        {
            byte[] _btFile = File.ReadAllBytes(strFile);
            List<VideoFrame> _lstFrame = new List<VideoFrame>();
            List<int> _lstStart = new List<int>();
            for (int i = 0; i + 3 < _btFile.Length; i++)
            {
                if (nCodec == CODEC_TYPE.CODEC_JPEG ? _btFile[i] == 0xFF && _btFile[i + 1] == 0xD8 && _btFile[i + 2] == 0xFF : _btFile[i] == 0 && _btFile[i + 1] == 0 && _btFile[i + 2] == 1)
                    _lstStart.Add(i > 0 && _btFile[i - 1] == 0 && nCodec != CODEC_TYPE.CODEC_JPEG ? i - 1 : i);
            }
            _lstStart.Add(_btFile.Length);

            int _nAuStart = 0;
            bool _bKey = false;
            for (int n = 0; n + 1 < _lstStart.Count; n++)
            {
                int _nHeader = Array.IndexOf(_btFile, (byte)1, _lstStart[n]) + 1;
                int _nType = nCodec == CODEC_TYPE.CODEC_H265 ? (_btFile[_nHeader] >> 1) & 0x3F : _btFile[_nHeader] & 0x1F;
                bool _bVcl = nCodec == CODEC_TYPE.CODEC_JPEG || (nCodec == CODEC_TYPE.CODEC_H265 ? _nType < 32 : _nType >= 1 && _nType <= 5);
                _bKey |= nCodec == CODEC_TYPE.CODEC_JPEG || (nCodec == CODEC_TYPE.CODEC_H265 ? _nType >= 16 && _nType <= 23 : _nType == 5);
                if (!_bVcl)
                    continue;
                _lstFrame.Add(new VideoFrame { m_nCodecType = nCodec, m_nFrameType = _bKey ? FRAME_TYPE.I_FRAME : FRAME_TYPE.P_FRAME, m_btFrame = _btFile[_nAuStart.._lstStart[n + 1]] });
                _nAuStart = _lstStart[n + 1];
                _bKey = false;
            }
            return _lstFrame;
        }

        // 20 ms frames of a WAV file: mu-law (format 7) as G.711U, 16-bit PCM (format 1) as PCM
        public static List<AudioFrame> LoadAudio(string strFile)
        {
            byte[] _btFile = File.ReadAllBytes(strFile);
            int _nFormat = BitConverter.ToUInt16(_btFile, 20);
            int _nData = 12;
            while (Encoding.ASCII.GetString(_btFile, _nData, 4) != "data")
                _nData += 8 + BitConverter.ToInt32(_btFile, _nData + 4);
            int _nSize = _nFormat == 7 ? 160 : 320;
            List<AudioFrame> _lstFrame = new List<AudioFrame>();
            for (int i = _nData + 8; i + _nSize <= _btFile.Length; i += _nSize)
                _lstFrame.Add(new AudioFrame { m_nCodecType = _nFormat == 7 ? CODEC_TYPE.CODEC_G711U : CODEC_TYPE.CODEC_PCM, m_btFrame = _btFile[i..(i + _nSize)] });
            return _lstFrame;
        }
    }
}
