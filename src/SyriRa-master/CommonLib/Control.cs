/*
 * Holds the messages used to open, steer and search media streams. MediaReq says what to open and
 * carries the D_OnMedia callback that receives the frames. MediaCtrl addresses a stream that is
 * already open through m_nMediaID. SearchAuthority pairs a unit GUID with extra passwords.
 */
using System;
using System.Collections.Generic;
using CommonLib.IManager;

namespace CommonLib.Control
{
    public class MediaReq : BaseObj
    {
        public class TimeInfo
        {
            public SYSTEM_TIME m_tStart;
            public SYSTEM_TIME m_tEnd;
        }

        public Guid Uuid;
        public Guid ParentUuid;
        public uint m_nProfile;
        public uint m_nMediaID;
        public uint m_nAgentMID;
        public int m_nTrackID;
        public STREAM_TYPE m_nStreamType;
        public MEDIA_PROTOCOL_TYPE m_nPtclType;
        public TRANSCODER_PROFILE_TYPE m_nTranscoderProfile;
        public bool m_bPause;
        public ushort m_nMulticastPort;
        public DeleOnMedia D_OnMedia;
        /// <summary>
        /// Starts empty; each entry holds one pair of start and end times.
        /// </summary>
        public List<TimeInfo> m_lstTime = new List<TimeInfo>();
    }

    public class MediaCtrl
    {
        public uint m_nMediaID;
        public Guid Uuid;
        public Guid ParentUuid;
        public uint m_nProfile;
        public int m_nTrackID;
        public SYSTEM_TIME m_tStart;
        public MEDIA_CONTROL m_nControl;
        public int m_nSpeed;
    }

    public class MultiPasswordInfo
    {
        public List<string> AdditionalPasswordList = new List<string>();
    }

    public class SearchAuthority
    {
        public Guid Uuid;
        public MultiPasswordInfo m_MultiPasswordInfo = new MultiPasswordInfo();
    }
}
