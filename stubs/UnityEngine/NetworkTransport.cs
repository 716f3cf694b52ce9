// Stand-in for Unity's UNet networking layer: the transport, plain TCP on loopback. Each message is framed as
// (int length, short type, payload), and the messages sent in one frame go out as one packet (int length, frames),
// as UNet flushes its channel buffers; reading happens on background threads and every received packet or link
// event is handed to the frame loop's thread with Engine.Post.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    /// <summary>
    /// One TCP link. Send adds a frame to the link's packet, which Engine.Step writes at the end of the frame; a
    /// background thread reads packets and hands each (its messages handled in one go, as a client of UNet does),
    /// and the end of the link, to the loop thread.
    /// </summary>
    internal sealed class NetLink
    {
        const int kMaxMessageSize = 64 * 1024 * 1024;
        static readonly List<NetLink> s_Sending = new List<NetLink>();

        readonly TcpClient m_Tcp;
        readonly NetworkStream m_Stream;
        readonly object m_SendLock = new object();
        readonly MemoryStream m_Packet = new MemoryStream();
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
        /// Adds one frame to the packet of this frame; false if the link is down
        /// </summary>
        internal bool Send(short msgType, byte[] payload)
        {
            if (m_Closed) return false;
            lock (m_SendLock)
            {
                m_Packet.Write(BitConverter.GetBytes(2 + payload.Length), 0, 4);
                m_Packet.Write(BitConverter.GetBytes(msgType), 0, 2);
                m_Packet.Write(payload, 0, payload.Length);
            }
            lock (s_Sending)
            {
                if (!s_Sending.Contains(this)) s_Sending.Add(this);
            }
            return true;
        }

        /// <summary>
        /// Writes the packet of each link sent to since the last call (Engine.Step, once a frame)
        /// </summary>
        internal static void FlushAll()
        {
            NetLink[] links;
            lock (s_Sending)
            {
                links = s_Sending.ToArray();
                s_Sending.Clear();
            }
            foreach (NetLink link in links) link.Flush();
        }

        void Flush()
        {
            lock (m_SendLock)
            {
                if (m_Packet.Length == 0) return;
                byte[] packet = new byte[4 + m_Packet.Length];
                BitConverter.GetBytes((int)m_Packet.Length).CopyTo(packet, 0);
                Buffer.BlockCopy(m_Packet.GetBuffer(), 0, packet, 4, (int)m_Packet.Length);
                m_Packet.SetLength(0);
                try
                {
                    m_Stream.Write(packet, 0, packet.Length);
                }
                catch (Exception)
                {
                    // the reading thread reports the end of the link
                }
            }
        }

        /// <summary>
        /// Closes the link from this side (no onClosed), after writing what was sent before
        /// </summary>
        internal void Close()
        {
            Flush();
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
                    if (length < 6 || length > kMaxMessageSize)
                    {
                        Fail(NetworkError.BadMessage);
                        return;
                    }
                    byte[] packet = new byte[length];
                    if (!ReadExactly(m_Stream, packet, length)) break;
                    List<KeyValuePair<short, byte[]>> messages = new List<KeyValuePair<short, byte[]>>();
                    for (int at = 0; at < length; )
                    {
                        int size = length - at >= 6 ? BitConverter.ToInt32(packet, at) : -1;
                        if (size < 2 || size > length - at - 4)
                        {
                            Fail(NetworkError.BadMessage);
                            return;
                        }
                        byte[] payload = new byte[size - 2];
                        Buffer.BlockCopy(packet, at + 6, payload, 0, payload.Length);
                        messages.Add(new KeyValuePair<short, byte[]>(BitConverter.ToInt16(packet, at + 4), payload));
                        at += 4 + size;
                    }
                    Engine.Post(() =>
                    {
                        foreach (KeyValuePair<short, byte[]> m in messages)
                            if (!m_ClosedHere && onMessage != null) onMessage(m.Key, m.Value);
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
