// Stand-in for the gateway host program: it creates the RTSP server manager and the DATA manager
// stand-in, links them as the gateway does, starts the service and runs until Ctrl+C or end of input.
using System;
using System.IO;
using System.Threading;
using CommonLib;
using DllRtspServerMan;

namespace GatewayHost
{
    class Program
    {
        static void Main(string[] args)
        {
            DataManStub _DataMan = new DataManStub(Path.Combine(AppContext.BaseDirectory, "gateway.data"));
            RtspServerMan _RtspServerMan = new RtspServerMan();
            _DataMan.AcceptInput(_RtspServerMan.GetInput(MAN_TYPE.DATA));
            _RtspServerMan.StartService();
            Console.WriteLine("RTSP server on port {0}; Ctrl+C or end of input stops it", SystemConfig.GetValue("RtspPort", 4513));

            ManualResetEvent _Stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; _Stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } _Stop.Set(); }) { IsBackground = true }.Start();
            _Stop.WaitOne();

            _RtspServerMan.StopService();
        }
    }
}
