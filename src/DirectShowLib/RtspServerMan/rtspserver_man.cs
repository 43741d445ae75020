/*
 * Runs the RTSP server and routes its traffic to and from the data manager. StartService registers
 * a TCP acceptor on the configured port (default 4513) that creates RtspSession objects and feeds
 * their requests into Request. Request gives MEDIA_OPEN to Req_MediaOpen, which attaches a media
 * delegate, then RequestEx forwards the request to the DATA input, tagged with this manager's
 * type. Responses come back through ISystemInput into OnResponse and are handed to the RTSP
 * session with the matching ID. Media for multicast streams arrives in OnMedia and goes to an
 * RtpMulticastSession registered as a child of that RTSP session.
 */
using System;
using System.Collections.Generic;
using CommonLib;
using NetworkLib;
using LogLib;

namespace DllRtspServerMan
{
    public class RtspServerMan : IManager.BaseMan
    {
        NetServerMan m_ServerMan = new NetServerMan();

        public RtspServerMan()
        {
            m_nManType = MAN_TYPE.RTSPSERVER;

            // This input lets the data manager's responses, events and media reach this manager.
            IManager.IManInput _Input = new ISystemInput(this);
            AddInput(_Input);
        }

        ~RtspServerMan()
        {
            // The finalizer stops listening through Release even if StartService never ran.
            Release();
        }

        public void Release()
        {
            StopService();
        }

        public override int StartService()
        {
            m_nStatus = SERVICE_STATUS.PREPARING;

            int _nPort = CommonLib.SystemConfig.GetValue("RtspPort", 4513);

            try
            {
                // Each accepted TCP connection becomes an RtspSession whose requests enter this
                // manager's Request.
                RtspAcceptor _Acceptor = new RtspAcceptor(typeof(RtspSession), PROTOCOL_TYPE.PTC_TCP, _nPort, new CommonLib.IManager.DeleRequest(Request));

                m_ServerMan.AddAcceptor(_Acceptor);

                m_ServerMan.StartListen();
            }
            catch (Exception e)
            {
                // Failures are logged only; the method returns 0 either way and leaves the status
                // at PREPARING.
                LogManager.OutputDebugString("[EXCEPTION] RtspServerMan.StartService : " + e.Message);
            }

            return 0;
        }

        public override int StopService()
        {
            m_nStatus = SERVICE_STATUS.OFF;
            m_ServerMan.StopListen();

            return 0;
        }
        
        # region [Override functions]

        public override int AcceptInput(IManager.IManInput Input)
        {
            // Each accepted input gets its own sink tagged with that input's manager type, so
            // requests from that manager reach Request.
            IManager.IManInputSink _InputSink = new IViewInputSink(this, Input.ManType);
            AddInputSink(_InputSink);
            _InputSink.AcceptInput(Input);

            return 0;
        }

        public override int Request(ref CommonLib.RequestObj ReqObj)
        {
            REQ_TYPE _ReqType = ReqObj.m_nCommand;

            // Only MEDIA_OPEN needs a media delegate attached before forwarding; other commands
            // pass through unchanged.
            if (_ReqType == REQ_TYPE.MEDIA_OPEN)
                return Req_MediaOpen(ReqObj);
            
            return RequestEx(ref ReqObj);
        }

        public int RequestEx(ref CommonLib.RequestObj ReqObj)
        {
            // request to dataman
            IManager.IManInput _Input = GetInput(MAN_TYPE.DATA);
            // Without a DATA input, the request is refused and no requestor is pushed.
            if (_Input == null)
                return (int)RES_CODE.ERR_MANNOTINPUT;

            // Records this manager on the request's requestor chain before handing it on.
            ReqObj.PushRequestor(m_nManType);

            return _Input.Request(ref ReqObj);
        }

        public override int OnResponseEx(CommonLib.RequestObj ResObj)
        {
            // send to client
            BaseSession _Session = m_ServerMan.GetSession(ResObj.m_nSessID);
            // The type check is exact, so a session of a derived type also counts as no session,
            // and the response is dropped with ERR_NOTCONNECT.
            if (_Session == null || _Session.GetType() != typeof(RtspSession))
            {
                LogManager.OutputDebugString(
                    LOG_TYPE.LOG_VERB, this, string.Format("ERR_NOTCONNECT - no session  [CMD({0}/{1}),SEQ({2}),ReqMan({3})]",
                        ResObj.m_nCommand, ResObj.m_nSubCommand, ResObj.m_nSeqID, ResObj.PeekLastManType()), SUB_LOG_TYPE.LOG_ERR);

                return (int)RES_CODE.ERR_NOTCONNECT;
            }

            return (_Session as RtspSession).OnResponse(ResObj);
        }

        public override int OnResponse(CommonLib.RequestObj ResObj)
        {            
            REQ_TYPE _ReqType = ResObj.m_nCommand;
            // Unlike OnResponseEx, Res_MediaOpen returns 0 even when the session is gone.
            if (_ReqType == REQ_TYPE.MEDIA_OPEN)
                return Res_MediaOpen(ResObj);
            
            return OnResponseEx(ResObj);
        }

        public override int OnEvent(CommonLib.EventObj EvtObj)
        {

            return 0;
        }

        public override int OnMedia(CommonLib.MediaObj MedObj)
        {
            RtpMulticastSession _Sess = GetRtpMulticastSession(MedObj.m_nSessID, MedObj.m_nStreamType);
            // Multicast media without a matching child session is rejected with
            // ERR_NOTVALIDSESSION.
            if (_Sess == null)
                return (int)RES_CODE.ERR_NOTVALIDSESSION;

            return _Sess.OnMedia(MedObj);
        }

        # endregion

        private RtspSession GetRtspSession(UInt32 nSessID)
        {
            BaseSession _Sess = m_ServerMan.GetSession(nSessID);
            if (_Sess != null && _Sess.GetType() == typeof(RtspSession))
                return _Sess as RtspSession;
            return null;
        }

        private RtpMulticastSession GetRtpMulticastSession(UInt32 nSessID, STREAM_TYPE nStreamType)
        {
            // A child matches only if it is exactly RtpMulticastSession and its type has every bit
            // of the requested stream type. For example, a child flagged A|B matches a request for
            // A, but a child flagged A alone does not match a request for A|B.
            List<BaseSession> _lstSessValues = m_ServerMan.GetSessionListWithParentSessID(nSessID);

            foreach (BaseSession _Val in _lstSessValues)
                if (_Val.GetType() == typeof(RtpMulticastSession) &&
                    (((RtpMulticastSession)_Val).nSessType & nStreamType) == nStreamType)
                    return _Val as RtpMulticastSession;

            return null;
        }
        
        # region [Callback request or response]

        private int Req_MediaOpen(CommonLib.RequestObj ReqObj)
        {
            // The first data item must be a MediaReq, or the cast throws.
            CommonLib.Control.MediaReq _Req = (CommonLib.Control.MediaReq)ReqObj.m_lstData[0];
            if (_Req.m_nPtclType == CommonLib.MEDIA_PROTOCOL_TYPE.TCP)
            {
                RtspSession _Sess = GetRtspSession(ReqObj.m_nSessID);
                // For TCP and UDP, a missing RTSP session returns -1 without forwarding the
                // request.
                if (_Sess == null)
                    return -1;

                // set callback object - on media handler         
                _Req.D_OnMedia = _Sess.GetDeleOnMedia();
            }
            else if (_Req.m_nPtclType == CommonLib.MEDIA_PROTOCOL_TYPE.UDP)
            {
                RtspSession _Sess = GetRtspSession(ReqObj.m_nSessID);
                if (_Sess == null)
                    return -1;

                _Req.D_OnMedia = _Sess.GetDeleUdpOnMedia();
            }
            else if (_Req.m_nPtclType == MEDIA_PROTOCOL_TYPE.PTC_RTPMULTICAST)
            {
                RtspSession _Rtsp = GetRtspSession(ReqObj.m_nSessID);
                // A multicast child is created only for a live, non-PLAYBACK RTSP session that has
                // no matching child yet, so repeated opens reuse one child.
                if (_Rtsp != null && _Rtsp.nSessType != STREAM_TYPE.PLAYBACK && GetRtpMulticastSession(ReqObj.m_nSessID, _Req.m_nStreamType) == null)
                    m_ServerMan.AddSession(new RtpMulticastSession() { nSessType = _Req.m_nStreamType }, ReqObj.m_nSessID);

                RtpMulticastSession _Sess = GetRtpMulticastSession(ReqObj.m_nSessID, _Req.m_nStreamType);
                // With no child (no RTSP session, or a playback session), an ERR_NOTCONNECT
                // response goes back to the client instead of forwarding.
                if (_Sess == null)
                {
                    ReqObj.m_nResCode = RES_CODE.ERR_NOTCONNECT;
                    return OnResponseEx(ReqObj);
                }
                _Req.D_OnMedia = _Sess.GetDeleOnMedia();
            }

            // Protocol types not handled above are forwarded without a delegate.
            return RequestEx(ref ReqObj);
        }

        private int Res_MediaOpen(CommonLib.RequestObj ResObj)
        {
            BaseSession _Sess = m_ServerMan.GetSession(ResObj.m_nSessID);
            if (_Sess != null && _Sess.GetType() == typeof(RtspSession))
                (_Sess as RtspSession).OnResponse(ResObj);

            return 0;
        }

        private int Req_MediaClose(CommonLib.RequestObj ReqObj)
        {
            return RequestEx(ref ReqObj);
        }
        # endregion
    }


    /// <summary>
    /// Passes responses, events and media to the owning manager, so the RTSP server handles them as
    /// its own.
    /// </summary>
    class ISystemInput : IManager.IManInput
    {
        public ISystemInput(IManager.BaseMan baseMan)
        {
            m_nManType = MAN_TYPE.RTSPSERVER;
            m_nDestManType = MAN_TYPE.DATA;
            m_BaseMan = baseMan;
        }

        public override int OnResponse(CommonLib.RequestObj ResObj)
        {
            return m_BaseMan.OnResponse(ResObj);
        }

        public override int OnEvent(CommonLib.EventObj EvtObj)
        {
            return m_BaseMan.OnEvent(EvtObj);
        }

        public override int OnMedia(CommonLib.MediaObj MedObj)
        {
            return m_BaseMan.OnMedia(MedObj);
        }
    }
    /// <summary>
    /// Passes requests from another manager into the owning manager's Request, where MEDIA_OPEN
    /// handling applies as for local requests.
    /// </summary>
    public class IViewInputSink : IManager.IManInputSink
    {
        public IViewInputSink(IManager.BaseMan baseMan, MAN_TYPE nDestManType)
        {
            m_nManType = MAN_TYPE.RTSPSERVER;
            m_nDestManType = nDestManType;
            m_BaseMan = baseMan;
        }

        ~IViewInputSink()
        {

        }

        # region [override functions]

        public override int Request(ref CommonLib.RequestObj ReqObj)
        {
            return m_BaseMan.Request(ref ReqObj);
        }

        # endregion
    }
}
