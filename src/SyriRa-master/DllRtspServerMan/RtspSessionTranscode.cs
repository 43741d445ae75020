/*
 * Converts an incoming audio frame to G.711 mu-law through native decoder and encoder handles. The
 * handles stay on the session between calls, so consecutive frames reuse them.
 */
using System;
using System.Runtime.InteropServices;
using CommonLib;

namespace DllRtspServerMan
{
    partial class RtspSession
    {
        // decodes an audio frame of any codec to PCM and encodes it to G.711 mu-law in place
        void TranscodeAudio(ref AudioFrame frame)
        {
            // The decoder is rebuilt only when the codec changes, and the old handle is released
            // first; a zero handle after creation means no decoder exists for that codec.
            if (m_pADecID == IntPtr.Zero || m_DecCodecAudio != frame.m_nCodecType)
            {
                if (m_pADecID != IntPtr.Zero)
                    DEC_Release(m_pADecID);
                m_DecCodecAudio = frame.m_nCodecType;
                m_pADecID = DEC_CreateAudio(AudioCodecConv(frame.m_nCodecType));
                if (m_pADecID == IntPtr.Zero)
                    throw new NotSupportedException("no audio decoder for " + frame.m_nCodecType);
            }
            if (m_pAEncID == IntPtr.Zero)
                m_pAEncID = DEC_CreateAudio(AudioCodecConv(CODEC_TYPE.CODEC_G711U));

            m_nBitrate = frame.m_nBitrate;
            // AAC takes its sample rate from the frame; every other codec is decoded as 8000 Hz.
            int nHz = frame.m_nCodecType == CODEC_TYPE.CODEC_AAC ? Get_AAC_SampleFrequency(frame) : 8000;
            // The scratch size is 16 times the input, with a floor of 65536: a 1000-byte frame
            // gets 65536 bytes and an 8000-byte frame gets 128000. Both buffers grow together and
            // never shrink.
            int nMaxLength = Math.Max(frame.m_btFrame.Length * 16, 65536);
            if (m_btTmpDecFrame == null || m_btTmpDecFrame.Length < nMaxLength)
            {
                m_btTmpDecFrame = new byte[nMaxLength];
                m_btTmpEncFrame = new byte[nMaxLength];
            }

            int nDecLength = m_btTmpDecFrame.Length;
            int nEncLength = m_btTmpEncFrame.Length;
            // Pinning gives the native calls stable addresses; the finally block frees the pins
            // even when a call throws.
            GCHandle hIn = GCHandle.Alloc(frame.m_btFrame, GCHandleType.Pinned);
            GCHandle hDec = GCHandle.Alloc(m_btTmpDecFrame, GCHandleType.Pinned);
            GCHandle hEnc = GCHandle.Alloc(m_btTmpEncFrame, GCHandleType.Pinned);
            try
            {
                if (DEC_DecodeAudio(m_pADecID, m_nBitrate, nHz, hIn.AddrOfPinnedObject(), frame.m_btFrame.Length, hDec.AddrOfPinnedObject(), ref nDecLength) != 0)
                    throw new InvalidOperationException("audio decode failed: " + frame.m_nCodecType);
                if (DEC_EncodeAudio(m_pAEncID, hDec.AddrOfPinnedObject(), nDecLength, hEnc.AddrOfPinnedObject(), ref nEncLength) != 0)
                    throw new InvalidOperationException("G.711U encode failed");
            }
            finally
            {
                hIn.Free();
                hDec.Free();
                hEnc.Free();
            }

            // Copying into a new array of exactly nEncLength bytes keeps the frame from sharing
            // the reused scratch buffer.
            byte[] btFrame = new byte[nEncLength];
            Buffer.BlockCopy(m_btTmpEncFrame, 0, btFrame, 0, nEncLength);
            frame.m_btFrame = btFrame;
            frame.m_nCodecType = CODEC_TYPE.CODEC_G711U;
        }
    }
}
