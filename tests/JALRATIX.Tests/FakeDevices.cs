using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JALRATIX.Tests
{
    /// <summary>
    /// Plays IP devices on loopback: socket n is bound to 127.0.0.(n+1):3671. Scan requests reach
    /// socket 0, and each socket answers them with its own replies.
    /// </summary>
    sealed class FakeDevices : IDisposable
    {
        public int Scans;
        readonly UdpClient[] sockets;
        readonly byte[][][] replies;

        public FakeDevices(params byte[][][] replies)
        {
            this.replies = replies;
            sockets = replies.Select((r, n) => new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0." + (n + 1)), 3671))).ToArray();
            foreach (UdpClient socket in sockets) new Thread(() => Serve(socket)) { IsBackground = true }.Start();
        }

        /// <summary>A 27-byte scan reply; its body code is serial*16+0 .. serial*16+11.</summary>
        public static byte[] ScanReply(int appId, byte version, int serial)
        {
            var reply = new byte[27];
            reply[0] = 0x0B;
            reply[1] = 0xC4;
            reply[2] = reply[3] = 0xFF;
            reply[12] = version;
            reply[13] = (byte)(appId >> 8);
            reply[14] = (byte)appId;
            for (int i = 0; i < 12; i++) reply[15 + i] = (byte)(serial * 16 + i);
            return reply;
        }

        public static string BodyCode(int serial)
        {
            return string.Concat(Enumerable.Range(0, 12).Select(i => (serial * 16 + i).ToString("X2")));
        }

        void Serve(UdpClient socket)
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] telegram = socket.Receive(ref from);
                    if (telegram.Length == 4 && telegram[0] == 0x0B && telegram[1] == 0xC3 && telegram[2] == 0xFF && telegram[3] == 0xFF)
                    {
                        Interlocked.Increment(ref Scans);
                        for (int n = 0; n < sockets.Length; n++)
                            foreach (byte[] reply in replies[n]) sockets[n].Send(reply, reply.Length, from);
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            foreach (UdpClient socket in sockets) socket.Close();
        }
    }
}
