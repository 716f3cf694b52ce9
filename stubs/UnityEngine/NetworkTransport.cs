// Stand-in for Unity's UNet networking layer: the transport, plain TCP on loopback. Each message is framed as
// (int length, short type, payload); reading happens on background threads and every received message or link
// event is handed to the frame loop's thread with Engine.Post.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    /// <summary>
    /// One TCP link. Send writes a frame at once (on the caller's thread); a background thread reads frames and
    /// hands them, and the end of the link, to the loop thread.
    /// </summary>
    internal sealed class NetLink
    {
        const int kMaxMessageSize = 64 * 1024 * 1024;

        readonly TcpClient m_Tcp;
        readonly NetworkStream m_Stream;
        readonly object m_SendLock = new object();
        volatile bool m_Closed;
        volatile bool m_ClosedHere;

        /// <summary>
        /// Called on the loop thread for each received message (until Close is called here)
        /// </summary>
        internal Action<short, byte[]> onMessage;
        /// <summary>
        /// Called on the loop thread once when the other end closes or the link fails (not after Close)
        /// </summary>
        internal Action onClosed;
        /// <summary>
        /// Called on the loop thread when a frame cannot be read (then the link is closed without onClosed)
        /// </summary>
        internal Action<NetworkError> onError;

        internal NetLink(TcpClient tcp)
        {
            m_Tcp = tcp;
            m_Tcp.NoDelay = true;
            m_Stream = tcp.GetStream();
        }

        internal bool isClosed { get { return m_Closed; } }

        internal string RemoteAddress
        {
            get
            {
                try { return ((IPEndPoint)m_Tcp.Client.RemoteEndPoint).Address.ToString(); }
                catch (Exception) { return ""; }
            }
        }

        /// <summary>
        /// Starts the reading thread
        /// </summary>
        internal void Start()
        {
            Thread t = new Thread(ReceiveLoop);
            t.IsBackground = true;
            t.Name = "UNet receive";
            t.Start();
        }

        /// <summary>
        /// Writes one frame; false if the link is down
        /// </summary>
        internal bool Send(short msgType, byte[] payload)
        {
            if (m_Closed) return false;
            byte[] frame = new byte[6 + payload.Length];
            BitConverter.GetBytes(2 + payload.Length).CopyTo(frame, 0);
            BitConverter.GetBytes(msgType).CopyTo(frame, 4);
            Buffer.BlockCopy(payload, 0, frame, 6, payload.Length);
            try
            {
                lock (m_SendLock)
                {
                    m_Stream.Write(frame, 0, frame.Length);
                }
                return true;
            }
            catch (Exception)
            {
                // the reading thread reports the end of the link
                return false;
            }
        }

        /// <summary>
        /// Closes the link from this side (no onClosed)
        /// </summary>
        internal void Close()
        {
            m_ClosedHere = true;
            m_Closed = true;
            try { m_Tcp.Close(); } catch (Exception) { }
        }

        static bool ReadExactly(Stream s, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = s.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        void ReceiveLoop()
        {
            byte[] header = new byte[4];
            try
            {
                while (!m_Closed)
                {
                    if (!ReadExactly(m_Stream, header, 4)) break;
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 2 || length > kMaxMessageSize)
                    {
                        Fail(NetworkError.BadMessage);
                        return;
                    }
                    byte[] body = new byte[length];
                    if (!ReadExactly(m_Stream, body, length)) break;
                    short msgType = BitConverter.ToInt16(body, 0);
                    byte[] payload = new byte[length - 2];
                    Buffer.BlockCopy(body, 2, payload, 0, payload.Length);
                    Engine.Post(() =>
                    {
                        if (!m_ClosedHere && onMessage != null) onMessage(msgType, payload);
                    });
                }
            }
            catch (Exception)
            {
                // reset or closed: the link is over
            }
            if (m_ClosedHere) return;
            m_Closed = true;
            try { m_Tcp.Close(); } catch (Exception) { }
            Engine.Post(() =>
            {
                if (!m_ClosedHere && onClosed != null) onClosed();
            });
        }

        void Fail(NetworkError error)
        {
            m_Closed = true;
            try { m_Tcp.Close(); } catch (Exception) { }
            Engine.Post(() =>
            {
                if (!m_ClosedHere && onError != null) onError(error);
            });
        }
    }
}
