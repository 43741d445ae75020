/*
 * Base class for network sessions. Receive runs a blocking read loop that cuts the byte stream
 * into packets, using the subclass's IsDoneRecvPacket. BeginSend queues outgoing packets, and a
 * single thread pool worker sends them in order. Both paths and outside callers share Close, which
 * tears down only once, removes the session from its server manager and raises OnDisConnected.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LogLib;

namespace NetworkLib
{
    public abstract class BaseSession
    {
        public UInt32 m_nSessID;
        public UInt32 m_nParentSessID;
        public Socket m_Sock;
        public EndPoint m_RemoteEP;
        /// <summary>
        /// Starts false: BeginSend drops every packet until something sets this, and Close uses it
        /// to run only once.
        /// </summary>
        public bool m_bConnected;
        public PROTOCOL_TYPE m_nPtclType = PROTOCOL_TYPE.PTC_TCP;
        public UInt32 m_nSessType;
        public int m_nMaxQueueCount;
        public Queue<SendPacket> m_SendQueue = new Queue<SendPacket>();
        public NetServerMan m_ServerMan;

        /// <summary>
        /// True while a worker is draining m_SendQueue; read and written only under the queue lock,
        /// so at most one worker runs.
        /// </summary>
        bool m_bSending = false;

        public int nSendSockBufferSize
        {
            get { return m_Sock.SendBufferSize; }
            set { m_Sock.SendBufferSize = value; }
        }

        public int nRecvSockBufferSize
        {
            get { return m_Sock.ReceiveBufferSize; }
            set { m_Sock.ReceiveBufferSize = value; }
        }

        protected abstract bool IsDoneRecvPacket(RecvPacket packet);
        public abstract void OnConnected(int nErrCode, object state);
        public abstract void OnDisConnected();
        public abstract void OnReceived(RecvPacket packet);
        public abstract void OnSent(SendPacket packet);
        public abstract void OnBlockSendBuffer();

        // reads the connection until it ends; bytes build up in one packet until IsDoneRecvPacket says it is whole
        public void Receive()
        {
            byte[] _btRecv = new byte[65536];
            RecvPacket _Packet = new RecvPacket();
            try
            {
                int _nRead;
                while ((_nRead = m_Sock.Receive(_btRecv)) > 0)
                {
                    for (int i = 0; i < _nRead; i++)
                    {
                        // Bytes are fed one at a time, so a read that holds the end of one packet
                        // and the start of the next is split correctly.
                        _Packet.Append(_btRecv[i]);
                        if (!IsDoneRecvPacket(_Packet))
                            continue;

                        // The buffer is trimmed to the completed length, and a new packet is
                        // started for the following bytes.
                        Array.Resize(ref _Packet.Buffer, _Packet.PacketLength);
                        _Packet.RecvLength = _Packet.PacketLength;
                        OnReceived(_Packet);
                        _Packet = new RecvPacket();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors raised after Close has already run are not logged.
                if (m_bConnected)
                    LogManager.OutputDebugString("[EXCEPTION] BaseSession.Receive : " + e.Message);
            }
            Close();
        }

        // queues a packet; unless bForce, a packet is dropped while the queue is full
        public void BeginSend(SendPacket packet, bool bForce)
        {
            lock (m_SendQueue)
            {
                if (!m_bConnected)
                    return;
                // A limit of zero or less means no limit.
                if (!bForce && m_nMaxQueueCount > 0 && m_SendQueue.Count >= m_nMaxQueueCount)
                    return;
                m_SendQueue.Enqueue(packet);
                if (m_bSending)
                    return;
                m_bSending = true;
            }
            // Only the caller that turned m_bSending on starts a worker; later callers just
            // enqueue.
            ThreadPool.QueueUserWorkItem(_ => SendQueued());
        }

        void SendQueued()
        {
            while (true)
            {
                SendPacket _Packet;
                lock (m_SendQueue)
                {
                    if (m_SendQueue.Count == 0 || !m_bConnected)
                    {
                        m_bSending = false;
                        return;
                    }
                    _Packet = m_SendQueue.Dequeue();
                }
                try
                {
                    // A packet with a RemoteEP is sent as one datagram; otherwise the stream send
                    // loops until every byte is written.
                    if (_Packet.RemoteEP != null)
                        _Packet.Sock.SendTo(_Packet.Buffer, _Packet.RemoteEP);
                    else
                        for (int _nSent = 0; _nSent < _Packet.Buffer.Length; )
                            _nSent += _Packet.Sock.Send(_Packet.Buffer, _nSent, _Packet.Buffer.Length - _nSent, SocketFlags.None);
                    OnSent(_Packet);
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString("[EXCEPTION] BaseSession.SendQueued : " + e.Message);
                    // Any send failure ends the session.
                    lock (m_SendQueue)
                        m_bSending = false;
                    Close();
                    return;
                }
            }
        }

        public void Close()
        {
            lock (m_SendQueue)
            {
                if (!m_bConnected)
                    return;
                // Clearing the queue under the lock makes a running worker find it empty and stop.
                m_bConnected = false;
                m_SendQueue.Clear();
            }
            try
            {
                // Shutdown applies only to TCP, and its errors are ignored so that the socket is
                // still closed.
                if (m_Sock.ProtocolType == ProtocolType.Tcp)
                    m_Sock.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            m_Sock.Close();
            if (m_ServerMan != null)
                m_ServerMan.RemoveSession(this);
            OnDisConnected();
        }
    }
}
