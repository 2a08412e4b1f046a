/*
 * Acts as a set of UDP devices on loopback for the upgrade tests. The constructor binds one
 * UdpClient per reply set and starts a background thread for each. Every thread loops on Receive
 * until Dispose closes its socket, and the caught exceptions then end the loop. Any telegram other
 * than a scan request goes to Upgrade, which checks it and rebuilds the image, and is then
 * answered with the socket's status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JALRATIX.Tests
{
    /// <summary>
    /// Plays IP devices on loopback: socket n is bound to 127.0.0.(n+1):3671. Scan requests reach
    /// socket 0, and each socket answers them with its own replies. Upgrade telegrams are checked
    /// (CRC16, sequence number) and answered with Status[n]; a null status never answers.
    /// </summary>
    sealed class FakeDevices : IDisposable
    {
        public int Scans;
        /// <summary>
        /// There is one entry per socket, all 0 at first; tests set an entry to another byte or to
        /// null before an upgrade.
        /// </summary>
        public readonly byte?[] Status;
        public readonly List<string> Faults = new List<string>();
        public byte[] Image;
        /// <summary>The last start (F1) telegram received.</summary>
        public byte[] Start;
        MemoryStream image = new MemoryStream();
        /// <summary>
        /// Number of the last upgrade telegram, shared by all sockets.
        /// </summary>
        int sequence;
        readonly UdpClient[] sockets;
        readonly byte[][][] replies;

        public FakeDevices(params byte[][][] replies)
        {
            this.replies = replies;
            Status = new byte?[replies.Length];
            for (int n = 0; n < replies.Length; n++) Status[n] = 0;
            sockets = replies.Select((r, n) => new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0." + (n + 1)), 3671))).ToArray();
            foreach (UdpClient socket in sockets) new Thread(() => Serve(socket)) { IsBackground = true }.Start();
        }

        /// <summary>A 27-byte scan reply; its body code is serial*16+0 .. serial*16+11.</summary>
        public static byte[] ScanReply(int appId, byte version, int serial)
        {
            var reply = new byte[27];
            reply[0] = 0x0B;
            reply[1] = 0xC4;
            // Bytes 4 to 11 stay zero, and the APPID is big-endian in bytes 13 and 14. For serial
            // 1 the body code is bytes 10 to 1B, which BodyCode(1) gives as
            // "101112131415161718191A1B".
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
                    // Only this exact four-byte telegram counts as a scan request; anything else
                    // is treated as upgrade traffic.
                    if (telegram.Length == 4 && telegram[0] == 0x0B && telegram[1] == 0xC3 && telegram[2] == 0xFF && telegram[3] == 0xFF)
                    {
                        Interlocked.Increment(ref Scans);
                        // Every socket sends its own replies, so each row arrives from its own
                        // address.
                        for (int n = 0; n < sockets.Length; n++)
                            foreach (byte[] reply in replies[n]) sockets[n].Send(reply, reply.Length, from);
                    }
                    else if (Status[Array.IndexOf(sockets, socket)] is byte status)
                    {
                        Upgrade(telegram);
                        // The answer echoes the sequence bytes and the command byte, declares
                        // length 8 and carries the status.
                        byte[] answer = { 0x0B, 0xC4, telegram[2], telegram[3], 0x00, 0x08, telegram[6], status };
                        socket.Send(answer, answer.Length, from);
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Upgrade(byte[] telegram)
        {
            // The big-endian length in bytes 4 and 5 leaves out the two CRC bytes after it, so a
            // well-formed telegram is length + 2 bytes long.
            int length = telegram[4] * 256 + telegram[5];
            byte[] crc = SerialPortUpgradeTool.CRC16.ConCRC(ref telegram, length);
            if (telegram.Length != length + 2 || telegram[length] != crc[0] || telegram[length + 1] != crc[1])
                Faults.Add("CRC of telegram " + telegram[6].ToString("X2"));
            int number = telegram[2] * 256 + telegram[3];
            // The same number is accepted again, so a resent telegram is not a fault.
            if (number != sequence + 1 && number != sequence) Faults.Add("sequence " + number + " after " + sequence);
            sequence = number;
            if (telegram[6] == 0xF1)
            {
                image = new MemoryStream();
                Start = telegram;
            }
            if (telegram[6] == 0x02)
            {
                // Bytes 9 to 11 hold a 24-bit offset, and the data runs from byte 13 up to the
                // length; a telegram of length 29 writes 16 bytes.
                image.Position = (telegram[9] << 16) + (telegram[10] << 8) + telegram[11];
                image.Write(telegram, 13, length - 13);
            }
            if (telegram[6] == 0xF2) Image = image.ToArray();
        }

        public void Dispose()
        {
            foreach (UdpClient socket in sockets) socket.Close();
        }
    }
}
