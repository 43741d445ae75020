using System;
using System.Collections.Generic;
using CommonLib;
using CommonLib.Channels;

namespace DataCenterLib
{
    public class VideoProfileInfo
    {
        public CODEC_TYPE m_nVideoCodec;
        public uint m_nFrameRateCap;    // thousandths of a frame a second
    }

    // a camera as the data center holds it, with its video profiles
    public class CameraEx : Camera
    {
        public Dictionary<uint, VideoProfileInfo> m_dicVideoProfile = new Dictionary<uint, VideoProfileInfo>();

        public CameraEx(Guid uuid, Guid parentUuid)
            : base(uuid, parentUuid)
        {
        }

        public VideoProfileInfo GetVideoProfileInfo(uint nProfile)
        {
            VideoProfileInfo _Info;
            return m_dicVideoProfile.TryGetValue(nProfile, out _Info) ? _Info : null;
        }
    }
}
