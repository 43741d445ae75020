/*
 * Writes log lines with a timestamp to standard error; one lock serializes the writes, so lines
 * from different threads do not interleave.
 */
using System;

namespace LogLib
{
    public enum LOG_TYPE
    {
        LOG_VERB,
        DETAIL_LOG,
        FULL
    }

    public enum SUB_LOG_TYPE
    {
        NONE,
        LOG_ERR
    }

    public static class LogManager
    {
        static readonly object m_Lock = new object();

        public static void OutputDebugString(string strLog)
        {
            lock (m_Lock)
            {
                Console.Error.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, strLog);
            }
        }

        public static void OutputDebugString(LOG_TYPE nLogType, object sender, string strLog)
        {
            OutputDebugString(nLogType, sender, strLog, SUB_LOG_TYPE.NONE);
        }

        public static void OutputDebugString(LOG_TYPE nLogType, object sender, string strLog, SUB_LOG_TYPE nSubLogType)
        {
            // Produces lines such as "[DETAIL_LOG/LOG_ERR] RtspSession : text". The sub-type is
            // left out for NONE, and the sender part is empty for null.
            OutputDebugString(string.Format("[{0}{1}] {2} : {3}", nLogType, nSubLogType == SUB_LOG_TYPE.NONE ? "" : "/" + nSubLogType, sender == null ? "" : sender.GetType().Name, strLog));
        }
    }
}
