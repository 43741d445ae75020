/*
 * Parses one RTSP request text into public fields. The headers after the first line are read
 * first. Then the request line is checked and, if it is valid, the URL path is split into the
 * camera GUID, the profile, options and a track ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CommonLib;

namespace DllRtspServerMan
{
    // one RTSP request: rtsp://HOST:PORT/{camera GUID}/{profile}[/Playback][/IFrame][/LimitNonKeyFrame][/Transcode={n}][/Pw={password}]...[/{track id}]
    public class RtspRequest
    {
        public string m_sCommand = "";
        public string m_sUri = "";
        public int m_nSeq;
        public string m_sSession = "";
        public List<string> m_lstPrefix = new List<string>();
        public bool validRequest;

        public bool authInfo;
        public string username = "";
        public string uri = "";
        public string response = "";

        public Guid cameraUID;
        public uint profile;
        public int trackID;
        public bool m_bRTPOnTcp;
        public bool m_bMulticast;
        public int m_nClientRtpPort;
        public int m_nClientRtcpPort;

        public bool m_bPlayback;
        public SYSTEM_TIME m_tStartTime;
        public SYSTEM_TIME m_tEndTime;
        public int scale = 1;
        public TRANSCODER_PROFILE_TYPE transcoderProfile = TRANSCODER_PROFILE_TYPE.NONE;
        public bool m_bLimitNonKeyFrame;
        public List<string> arrStrMultiPw = new List<string>();

        public string m_sReply;

        public RtspRequest(string packet, bool bAuthorized)
        {
            authInfo = bAuthorized;

            // Trailing NUL characters are removed; lines split on '\n' keep any '\r', which the
            // Trim calls below remove.
            string[] lines = packet.TrimEnd('\0').Split('\n');
            // Headers are parsed before the request line is checked, so m_nSeq and the other
            // header fields are set even for an invalid request.
            foreach (string line in lines.Skip(1))
            {
                int nPos = line.IndexOf(':');
                if (nPos > 0)
                    ParseHeader(line.Substring(0, nPos).Trim().ToLowerInvariant(), line.Substring(nPos + 1).Trim());
            }

            string[] requestLine = lines[0].Trim().Split(' ');
            validRequest = requestLine.Length == 3 && requestLine[1].StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) && requestLine[2].StartsWith("RTSP/");
            if (!validRequest)
                return;

            m_sCommand = requestLine[0];
            m_sUri = requestLine[1];
            // Splitting on '/' gives "rtsp:", "", "host:port", the GUID, the profile and so on, so
            // index 3 is the camera and index 4 the profile; a failed parse leaves Guid.Empty or
            // 0.
            m_lstPrefix = m_sUri.Split('/').ToList();

            if (m_lstPrefix.Count > 3)
                Guid.TryParse(m_lstPrefix[3], out cameraUID);
            if (m_lstPrefix.Count > 4)
                uint.TryParse(m_lstPrefix[4], out profile);

            // Options from index 5 on are matched in any case. A last segment that is not an
            // option is read as the track ID, and other unknown segments are ignored:
            // .../{GUID}/2/Playback/1 gives profile 2, playback on and track 1.
            for (int i = 5; i < m_lstPrefix.Count; i++)
            {
                string prefix = m_lstPrefix[i];
                if (string.Compare(prefix, "Playback", true) == 0)
                    m_bPlayback = true;
                else if (string.Compare(prefix, "LimitNonKeyFrame", true) == 0)
                    m_bLimitNonKeyFrame = true;
                else if (prefix.StartsWith("Transcode=", StringComparison.OrdinalIgnoreCase))
                    transcoderProfile = (TRANSCODER_PROFILE_TYPE)int.Parse(prefix.Substring(10));
                else if (prefix.StartsWith("Pw=", StringComparison.OrdinalIgnoreCase))
                    arrStrMultiPw.Add(Uri.UnescapeDataString(prefix.Substring(3)));
                else if (i == m_lstPrefix.Count - 1)
                    int.TryParse(prefix, out trackID);
            }
        }

        void ParseHeader(string name, string value)
        {
            switch (name)
            {
                case "cseq":
                    int.TryParse(value, out m_nSeq);
                    break;
                case "session":
                    // Drops parameters such as ;timeout=60 and keeps only the session ID.
                    m_sSession = value.Split(';')[0];
                    break;
                case "transport":
                    // TCP interleaving is detected from "/TCP" in any case; the multicast test is
                    // case-sensitive.
                    m_bRTPOnTcp = value.ToUpperInvariant().Contains("/TCP");
                    m_bMulticast = value.Contains(";multicast");
                    // client_port=5000-5001 gives RTP port 5000 and RTCP port 5001; without it,
                    // both stay 0.
                    Match ports = Regex.Match(value, @"client_port=(\d+)-(\d+)");
                    if (ports.Success)
                    {
                        m_nClientRtpPort = int.Parse(ports.Groups[1].Value);
                        m_nClientRtcpPort = int.Parse(ports.Groups[2].Value);
                    }
                    break;
                case "authorization":
                    if (!value.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                        break;
                    // A Digest header marks the request as carrying credentials, whatever flag the
                    // constructor got.
                    authInfo = true;
                    // A value may be quoted or bare; only username, uri and response are kept.
                    foreach (Match param in Regex.Matches(value.Substring(7), @"(\w+)\s*=\s*(?:""([^""]*)""|([^,\s]*))"))
                    {
                        string paramValue = param.Groups[2].Success ? param.Groups[2].Value : param.Groups[3].Value;
                        if (param.Groups[1].Value == "username")
                            username = paramValue;
                        else if (param.Groups[1].Value == "uri")
                            uri = paramValue;
                        else if (param.Groups[1].Value == "response")
                            response = paramValue;
                    }
                    break;
                case "range":
                    if (!value.StartsWith("clock="))
                        break;
                    // The part before the first '-' is the start and the part after it is the end;
                    // with no '-', the end time keeps its default.
                    string[] times = value.Substring(6).Split('-');
                    m_tStartTime = ParseClock(times[0]);
                    if (times.Length > 1)
                        m_tEndTime = ParseClock(times[1]);
                    break;
                case "scale":
                    double dScale;
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out dScale))
                        scale = (int)dScale;
                    break;
            }
        }

        static SYSTEM_TIME ParseClock(string value)
        {
            DateTime time;
            // Accepts yyyyMMddTHHmmssZ, optionally with up to three fraction digits before the Z,
            // which is matched as a literal, so no time zone conversion happens; anything else
            // gives a default SYSTEM_TIME.
            if (DateTime.TryParseExact(value.Trim(), new string[] { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss.FFF'Z'" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                return new SYSTEM_TIME(time);
            return new SYSTEM_TIME();
        }
    }

    // what the DATA manager checks a digest response with
    public class RtspAuthority
    {
        public string command;
        public string nonce;
        public string uri;
        public string realm;
        public string username;
        public string response;
    }

    // a camera and profile that a URL names
    public class RtspInfo
    {
        public Guid cameraUuid;
        public uint videoUID;
    }
}
