/*
 * Defines the objects passed between managers and sessions: requests with a payload and a stack of
 * the managers they went through, batches of video or audio frames, a Win32-style time structure
 * that can be ordered, a time zone that turns local recording times into Unix seconds, a reader
 * for key=value configuration, and a process-wide sequence counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CommonLib
{
    public class RequestObj
    {
        public REQ_TYPE m_nCommand;
        public SUB_REQ_TYPE m_nSubCommand;
        public int m_nSeqID;
        public UInt32 m_nSessID;
        public RES_CODE m_nResCode;
        public int m_nParam;
        public List<object> m_lstData = new List<object>();

        /// <summary>
        /// Records the managers a request passed through; PeekLastManType reads the top without
        /// removing it and returns MAN_TYPE.NONE while the stack is empty.
        /// </summary>
        Stack<MAN_TYPE> m_stkRequestor = new Stack<MAN_TYPE>();

        public RequestObj()
        {
        }

        public RequestObj(REQ_TYPE nCommand)
        {
            m_nCommand = nCommand;
        }

        public RequestObj(REQ_TYPE nCommand, SUB_REQ_TYPE nSubCommand)
        {
            m_nCommand = nCommand;
            m_nSubCommand = nSubCommand;
        }

        public void PushRequestor(MAN_TYPE nManType)
        {
            m_stkRequestor.Push(nManType);
        }

        public MAN_TYPE PeekLastManType()
        {
            return m_stkRequestor.Count > 0 ? m_stkRequestor.Peek() : MAN_TYPE.NONE;
        }
    }

    public class EventObj
    {
    }

    public class MediaObj
    {
        public UInt32 m_nSessID;
        public uint m_nMediaID;
        public STREAM_TYPE m_nStreamType;
        public ushort m_nMulticastPort;
        public List<BaseFrame> m_lstFrame = new List<BaseFrame>();
    }

    public abstract class BaseFrame
    {
        public CODEC_TYPE m_nCodecType;
        public SYSTEM_TIME m_tRecTime;
        public uint m_nTimeStamp;       // milliseconds
        public byte[] m_btFrame;

        /// <summary>
        /// Lets a consumer branch on video or audio before it casts to the concrete frame type.
        /// </summary>
        public abstract MEDIA_TYPE nMediaType { get; }
    }

    public class VideoFrame : BaseFrame
    {
        public FRAME_TYPE m_nFrameType;
        public int m_nWidth;
        public int m_nHeight;

        public override MEDIA_TYPE nMediaType
        {
            get { return MEDIA_TYPE.VIDEO; }
        }
    }

    public class AudioFrame : BaseFrame
    {
        public int m_nSampling;         // AAC sampling frequency index
        public int m_nBitrate;          // kbps

        public override MEDIA_TYPE nMediaType
        {
            get { return MEDIA_TYPE.AUDIO; }
        }
    }

    public struct SYSTEM_TIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;

        public SYSTEM_TIME(DateTime t)
        {
            wYear = (ushort)t.Year;
            wMonth = (ushort)t.Month;
            wDayOfWeek = (ushort)t.DayOfWeek;
            wDay = (ushort)t.Day;
            wHour = (ushort)t.Hour;
            wMinute = (ushort)t.Minute;
            wSecond = (ushort)t.Second;
            wMilliseconds = (ushort)t.Millisecond;
        }

        public DateTime ToDateTime()
        {
            // A default value has year, month and day 0, which DateTime rejects with
            // ArgumentOutOfRangeException.
            return new DateTime(wYear, wMonth, wDay, wHour, wMinute, wSecond, wMilliseconds, DateTimeKind.Unspecified);
        }

        long Ticks()
        {
            // Packs the fields in mixed radix, so comparing the numbers orders the times; day of
            // week is left out. In the same year, month 3 day 5 minus month 2 day 31 is 32 + 5 -
            // 31 = 6 at the day level, so the first is later.
            return ((((((long)wYear * 13 + wMonth) * 32 + wDay) * 24 + wHour) * 60 + wMinute) * 60 + wSecond) * 1000 + wMilliseconds;
        }

        public static bool operator <(SYSTEM_TIME a, SYSTEM_TIME b)
        {
            return a.Ticks() < b.Ticks();
        }

        public static bool operator >(SYSTEM_TIME a, SYSTEM_TIME b)
        {
            return a.Ticks() > b.Ticks();
        }
    }

    // a device's time zone; the bias is in minutes, UTC = local time + bias (as in Win32)
    public class TimeZoneObj
    {
        public int m_nBias;

        public long ConvertSystemTimeToTimeT(SYSTEM_TIME tLocal)
        {
            // Reads the local clock as if it were UTC, takes whole seconds since the Unix epoch,
            // then adds the bias in seconds; with m_nBias = -540, the result is 32400 lower.
            return (long)(tLocal.ToDateTime() - DateTime.UnixEpoch).TotalSeconds + m_nBias * 60;
        }

        public int GetBias()
        {
            return m_nBias;
        }
    }

    // key=value lines of SystemConfig.ini beside the program
    public static class SystemConfig
    {
        public static string m_strPath = Path.Combine(AppContext.BaseDirectory, "SystemConfig.ini");

        public static string GetValue(string strKey, string strDefault)
        {
            if (!File.Exists(m_strPath))
                return strDefault;

            foreach (string strLine in File.ReadAllLines(m_strPath))
            {
                int nPos = strLine.IndexOf('=');
                // The first line whose trimmed key matches exactly (case-sensitive) wins. Lines
                // with no '=' or starting with '=' are skipped, and the value keeps any later '='.
                // The file is read again on every call.
                if (nPos > 0 && strLine.Substring(0, nPos).Trim() == strKey)
                    return strLine.Substring(nPos + 1).Trim();
            }
            return strDefault;
        }

        public static int GetValue(string strKey, int nDefault)
        {
            int nValue;
            // A missing key gives an empty string, which fails to parse and falls back to
            // nDefault.
            return int.TryParse(GetValue(strKey, ""), out nValue) ? nValue : nDefault;
        }
    }

    public static class CommUtil
    {
        static int m_nSeqID = 0;

        public static int GetNextSeqID()
        {
            // Atomic across threads; the first call returns 1.
            return Interlocked.Increment(ref m_nSeqID);
        }
    }
}
