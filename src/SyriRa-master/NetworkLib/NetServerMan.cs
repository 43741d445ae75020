/*
 * Accepts TCP clients on local endpoints and keeps each resulting session in a table keyed by a
 * numeric ID. An acceptor must go through AddAcceptor before StartListen, because its accept
 * thread registers sessions through the m_ServerMan set there. Each accepted socket becomes a
 * session through the derived CreateSession, is registered with parent ID 0, gets OnConnected and
 * then its own background receive thread. Removing a session closes the sessions that name it as
 * parent. The acceptor list and the session table are each guarded by locking the collection
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LogLib;

namespace NetworkLib
{
    // listens on one port and makes a session for each client
    public abstract class BaseAcceptor
    {
        public PROTOCOL_TYPE m_nPtclType;
        public IPEndPoint m_LocalEP;
        public NetServerMan m_ServerMan;

        TcpListener m_Listener;

        protected BaseAcceptor(PROTOCOL_TYPE nPtclType, IPEndPoint localEP)
        {
            m_nPtclType = nPtclType;
            m_LocalEP = localEP;
        }

        protected abstract BaseSession CreateSession(Socket Sock);

        public void Start()
        {
            m_Listener = new TcpListener(m_LocalEP);
            m_Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start(m_Listener);
        }

        public void Stop()
        {
            if (m_Listener != null)
                m_Listener.Stop();
            m_Listener = null;
        }

        void Accept(object state)
        {
            TcpListener _Listener = (TcpListener)state;
            while (true)
            {
                Socket _Sock;
                try
                {
                    _Sock = _Listener.AcceptSocket();
                }
                catch (Exception)
                {
                    // Stopping the listener makes the blocking AcceptSocket throw, and that ends
                    // this thread.
                    return;
                }
                try
                {
                    BaseSession _Session = CreateSession(_Sock);
                    _Session.m_bConnected = true;
                    // Registering before OnConnected means the session already has its ID and
                    // m_ServerMan inside that callback.
                    m_ServerMan.AddSession(_Session, 0);
                    _Session.OnConnected(0, this);
                    new Thread(_Session.Receive) { IsBackground = true }.Start();
                }
                catch (Exception e)
                {
                    LogManager.OutputDebugString("[EXCEPTION] BaseAcceptor.Accept : " + e.Message);
                    _Sock.Close();
                }
            }
        }
    }

    public class NetServerMan
    {
        List<BaseAcceptor> m_lstAcceptor = new List<BaseAcceptor>();
        Dictionary<UInt32, BaseSession> m_dicSession = new Dictionary<UInt32, BaseSession>();
        /// <summary>
        /// Pre-incremented in AddSession, so the first session gets ID 1 and 0 never names a
        /// session.
        /// </summary>
        UInt32 m_nLastSessID = 0;

        public void AddAcceptor(BaseAcceptor Acceptor)
        {
            Acceptor.m_ServerMan = this;
            lock (m_lstAcceptor)
                m_lstAcceptor.Add(Acceptor);
        }

        public void StartListen()
        {
            lock (m_lstAcceptor)
                foreach (BaseAcceptor _Acceptor in m_lstAcceptor)
                    _Acceptor.Start();
        }

        // stops and forgets the acceptors and closes every session
        public void StopListen()
        {
            lock (m_lstAcceptor)
            {
                foreach (BaseAcceptor _Acceptor in m_lstAcceptor)
                    _Acceptor.Stop();
                m_lstAcceptor.Clear();
            }
            List<BaseSession> _lstSession;
            // Sessions are closed from a copy taken under the lock, so the lock isn't held during
            // Close and changes to the table meanwhile can't disturb the loop.
            lock (m_dicSession)
                _lstSession = new List<BaseSession>(m_dicSession.Values);
            foreach (BaseSession _Session in _lstSession)
                _Session.Close();
        }

        public UInt32 AddSession(BaseSession Session, UInt32 nParentSessID)
        {
            lock (m_dicSession)
            {
                Session.m_nSessID = ++m_nLastSessID;
                Session.m_nParentSessID = nParentSessID;
                Session.m_ServerMan = this;
                m_dicSession[Session.m_nSessID] = Session;
            }
            return Session.m_nSessID;
        }

        // forgets a session and closes its children
        public void RemoveSession(BaseSession Session)
        {
            // Children are found while this session is still listed and are closed only after the
            // lock is released.
            List<BaseSession> _lstChild = GetSessionListWithParentSessID(Session.m_nSessID);
            lock (m_dicSession)
                m_dicSession.Remove(Session.m_nSessID);
            foreach (BaseSession _Child in _lstChild)
                _Child.Close();
        }

        public BaseSession GetSession(UInt32 nSessID)
        {
            BaseSession _Session;
            lock (m_dicSession)
                return m_dicSession.TryGetValue(nSessID, out _Session) ? _Session : null;
        }

        public List<BaseSession> GetSessionListWithParentSessID(UInt32 nParentSessID)
        {
            // Returns a new list, usable after the lock is released; a session that lists itself
            // as its own parent is left out.
            lock (m_dicSession)
                return new List<BaseSession>(m_dicSession.Values).FindAll(x => x.m_nParentSessID == nParentSessID && x.m_nSessID != nParentSessID);
        }
    }
}
