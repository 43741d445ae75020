/*
 * Listens for RTSP connections and builds one session for each accepted socket, of a type chosen
 * at construction.
 */
using System;
using System.Net;
using System.Net.Sockets;
using CommonLib;
using CommonLib.IManager;
using NetworkLib;

namespace DllRtspServerMan
{
    // accepts RTSP clients on the ListenIP setting and the given port
    class RtspAcceptor : BaseAcceptor
    {
        Type m_SessionType;
        DeleRequest D_Request;

        public RtspAcceptor(Type sessionType, PROTOCOL_TYPE nPtclType, int nPort, DeleRequest _Request)
            : base(nPtclType, new IPEndPoint(IPAddress.Parse(SystemConfig.GetValue("ListenIP", "0.0.0.0")), nPort))
        {
            m_SessionType = sessionType;
            D_Request = _Request;
        }

        protected override BaseSession CreateSession(Socket Sock)
        {
            // The session type needs a public constructor that takes a DeleRequest and then a
            // Socket, in that order; otherwise CreateInstance throws when a connection is
            // accepted.
            return (BaseSession)Activator.CreateInstance(m_SessionType, D_Request, Sock);
        }
    }
}
