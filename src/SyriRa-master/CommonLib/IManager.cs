/*
 * Links managers to one another through pairs of objects: a requesting IManInput and an answering
 * IManInputSink. IManInputSink.AcceptInput joins a pair; after that, requests go from the input to
 * the sink, and responses and media come back from the sink to the input. BaseMan keeps its inputs
 * and sinks in lists that are searched by destination manager type. Every virtual handler returns
 * 0 unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;

namespace CommonLib.IManager
{
    /// <summary>
    /// ReqObj is passed by ref, so a handler may replace the request object that the caller holds.
    /// </summary>
    public delegate int DeleRequest(ref RequestObj ReqObj);
    public delegate int DeleOnMedia(MediaObj MedObj);

    public abstract class BaseMan
    {
        public MAN_TYPE m_nManType;
        public SERVICE_STATUS m_nStatus;

        List<IManInput> m_lstInput = new List<IManInput>();
        List<IManInputSink> m_lstInputSink = new List<IManInputSink>();

        public void AddInput(IManInput Input)
        {
            lock (m_lstInput)
                m_lstInput.Add(Input);
        }

        /// <summary>
        /// Returns the first input added for that destination, or null when none matches; if two
        /// share a destination, the later one is never found.
        /// </summary>
        public IManInput GetInput(MAN_TYPE nDestManType)
        {
            lock (m_lstInput)
                return m_lstInput.Find(x => x.m_nDestManType == nDestManType);
        }

        public void AddInputSink(IManInputSink InputSink)
        {
            lock (m_lstInputSink)
                m_lstInputSink.Add(InputSink);
        }

        public IManInputSink GetInputSink(MAN_TYPE nDestManType)
        {
            lock (m_lstInputSink)
                return m_lstInputSink.Find(x => x.m_nDestManType == nDestManType);
        }

        public virtual int StartService() { return 0; }
        public virtual int StopService() { return 0; }
        public virtual int AcceptInput(IManInput Input) { return 0; }
        public virtual int Request(ref RequestObj ReqObj) { return 0; }
        public virtual int OnResponse(RequestObj ResObj) { return 0; }
        public virtual int OnResponseEx(RequestObj ResObj) { return 0; }
        public virtual int OnEvent(EventObj EvtObj) { return 0; }
        public virtual int OnMedia(MediaObj MedObj) { return 0; }
    }

    // the requesting side of a link between two managers
    public abstract class IManInput
    {
        public MAN_TYPE m_nManType;
        public MAN_TYPE m_nDestManType;
        public BaseMan m_BaseMan;
        public IManInputSink m_InputSink;

        public MAN_TYPE ManType
        {
            get { return m_nManType; }
        }

        /// <summary>
        /// Returns ERR_MANNOTINPUT until a sink has accepted this input; after that, the sink's
        /// return code is passed straight back.
        /// </summary>
        public int Request(ref RequestObj ReqObj)
        {
            if (m_InputSink == null)
                return (int)RES_CODE.ERR_MANNOTINPUT;
            return m_InputSink.Request(ref ReqObj);
        }

        public virtual int OnResponse(RequestObj ResObj) { return 0; }
        public virtual int OnEvent(EventObj EvtObj) { return 0; }
        public virtual int OnMedia(MediaObj MedObj) { return 0; }
    }

    // the answering side of a link between two managers
    public abstract class IManInputSink
    {
        public MAN_TYPE m_nManType;
        public MAN_TYPE m_nDestManType;
        public BaseMan m_BaseMan;
        public IManInput m_Input;

        /// <summary>
        /// Sets both directions of the link; until this call, the input's Request and this sink's
        /// OnResponse and OnMedia return ERR_MANNOTINPUT.
        /// </summary>
        public int AcceptInput(IManInput Input)
        {
            m_Input = Input;
            Input.m_InputSink = this;
            return 0;
        }

        public virtual int Request(ref RequestObj ReqObj) { return 0; }

        public int OnResponse(RequestObj ResObj)
        {
            return m_Input == null ? (int)RES_CODE.ERR_MANNOTINPUT : m_Input.OnResponse(ResObj);
        }

        public int OnMedia(MediaObj MedObj)
        {
            return m_Input == null ? (int)RES_CODE.ERR_MANNOTINPUT : m_Input.OnMedia(MedObj);
        }
    }
}
