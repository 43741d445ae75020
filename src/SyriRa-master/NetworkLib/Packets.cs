/*
 * Defines the protocol kinds and the receive and send buffers. RecvPacket.Append doubles the
 * buffer when it is full, for example from 4096 to 8192 bytes. SendPacket bundles a socket, data
 * and an optional remote endpoint; its Dispose only drops the buffer reference and leaves the
 * socket open.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NetworkLib
{
    public enum PROTOCOL_TYPE { PTC_TCP, PTC_MULTICAST }

    public class RecvPacket
    {
        public byte[] Buffer = new byte[4096];
        public int RecvLength;
        public int PacketLength;

        public void Append(byte btValue)
        {
            if (RecvLength == Buffer.Length)
                Array.Resize(ref Buffer, Buffer.Length * 2);
            Buffer[RecvLength++] = btValue;
        }
    }

    public class SendPacket : IDisposable
    {
        public Socket Sock;
        public byte[] Buffer;
        public EndPoint RemoteEP;

        public SendPacket(Socket sock, byte[] btBuffer)
        {
            Sock = sock;
            Buffer = btBuffer;
        }

        public SendPacket(Socket sock, byte[] btBuffer, EndPoint ep)
            : this(sock, btBuffer)
        {
            RemoteEP = ep;
        }

        public void Dispose()
        {
            Buffer = null;
        }
    }
}
